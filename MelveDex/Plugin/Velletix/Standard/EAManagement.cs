/*
 * Wraps a generated WCF client for a terminal integration service. The client's endpoint is built
 * from per-instance settings, and a cached connection status raises ConnectionStatusChanged
 * whenever it changes. InitAsync creates the client, runs CheckStatus, and then starts
 * stored-transaction submission without waiting for it. UpdateAsync, GetPropertiesAsync and
 * SetPropertyAsync each run CheckStatus first, so a stale client is replaced or a log on is
 * started before their own service calls. The log upload manager id is cached in a field after the
 * first lookup and shared by GetPropertiesAsync and UploadLogs. TerminateAsync drops the client
 * and marks the status Disconnected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Threading.Tasks;
using MelveDex.Core;
using MelveDex.Domain;
using MelveDex.Domain.EFT;
using MelveDex.Domain.ExternalAccessoryManagement;
using Newtonsoft.Json;
using MelveDex.Plugin.Velletix.Standard.VelletixService;
using OptomanyService = MelveDex.Plugin.Velletix.Standard.VelletixService;

namespace MelveDex.Plugin.Velletix.Standard
{
    public class EAManagement : IEAManagement, IExternalConfiguration, IProperties
    {
        /// <summary>
        /// Set once in the constructor and read on every property access below, so changed settings
        /// are seen without rebuilding this object.
        /// </summary>
        public ISettingsService SettingsService;
        /// <summary>
        /// Public and replaceable: CheckStatus may swap in a new client at any call, and
        /// TerminateAsync sets it to null until the next InitAsync or CheckStatus.
        /// </summary>
        public OptomanyService.StandardIntegrationServiceClient Service;

        /// <summary>
        /// Starts as Unknown and is only changed through OnConnectionStatusChanged, so subscribers
        /// hear about every change and never about a repeat.
        /// </summary>
        private ConnectionStatus connectionStatus;
        /// <summary>
        /// Empty until the first log upload manager lookup; after that both GetPropertiesAsync and
        /// UploadLogs fetch that manager by this id.
        /// </summary>
        private string logUploadManagerId;

        public event ConnectionStatusChanged ConnectionStatusChanged;

        private string IPAddress
        {
            // Read from settings on each access, so the host comparison in CheckStatus always uses
            // the current setting.
            get { return SettingsService.GetValueString(SettingType.IPAddress); }
        }

        private string PortNumber
        {
            // The setting is stored as an integer and turned into text only to build the URL.
            get { return SettingsService.GetValueInt(SettingType.PortNumber).ToString(); }
        }

        private string Endpoint
        {
            get { return "http://" + IPAddress + ":" + PortNumber; }
        }

        public EAManagement(string id)
        {
            // The id is appended to the settings name, so each instance reads its own IP address,
            // port and logon values.
            SettingsService = Settings.CreateSettings(new SettingsService("MelveDex.Plugin.Optomany-" + id));
            connectionStatus = ConnectionStatus.Unknown;
        }

        public async Task InitAsync()
        {
            PluginLogger.Log(LoggingLevel.Info, "InitAsync()");
            PluginLogger.Log(LoggingLevel.Info, "Plugin: Optomany");
            try
            {
                // Builds a client only when none exists, so a client assigned from outside or by
                // an earlier call is kept.
                if (Service == null)
                {
                    Service =
                        new OptomanyService.StandardIntegrationServiceClient(
                            OptomanyService.StandardIntegrationServiceClient.EndpointConfiguration
                                .WSHttpBinding_IStandardIntegrationService, Endpoint);
                }

                // CheckStatus catches its own exceptions, so initialisation continues to the
                // stored-transaction step even when the service cannot be reached.
                await CheckStatus();
                // The method is async void and is not awaited, so InitAsync returns while
                // submission may still be running; its errors are logged inside it and never reach
                // the catch below.
                SubmitStoredTransactionsAsync();
                PluginLogger.Log(LoggingLevel.Debug, "Device loaded");
            }
            catch (Exception e)
            {
                PluginLogger.Log(LoggingLevel.Error, "Error in InitAsync: " + e);
            }
        }

        internal async Task CheckStatus()
        {
            try
            {
                // The work runs on the thread pool; awaiting the task lets exceptions from inside
                // the lambda reach the catch below.
                await Task.Run(async () =>
                {
                    // In CommunicationState order, values above Opened are Closing, Closed and
                    // Faulted; a client in any of these is replaced with a fresh one on the
                    // current endpoint.
                    if (Service == null || Service.State > CommunicationState.Opened)
                    {
                        Service =
                            new OptomanyService.StandardIntegrationServiceClient(
                                OptomanyService.StandardIntegrationServiceClient.EndpointConfiguration
                                    .WSHttpBinding_IStandardIntegrationService, Endpoint);

                        PluginLogger.Log(LoggingLevel.Debug,
                            "Service is null, plugin not initialized. Attempting to initialize.");
                    }

                    // Only the host part is compared with the IPAddress setting, so this branch
                    // handles a changed IP address, not a port-only change.
                    if (Service.Endpoint.Address.Uri.Host != IPAddress)
                    {
                        PluginLogger.Log(LoggingLevel.Debug,
                            "IP address change detected, performing re-initialization.");
                        Service =
                            new OptomanyService.StandardIntegrationServiceClient(
                                OptomanyService.StandardIntegrationServiceClient.EndpointConfiguration
                                    .WSHttpBinding_IStandardIntegrationService, Endpoint);
                        // The new client logs off first and then starts a log on with the stored
                        // credentials; LogOn is async void, so the status check below does not
                        // wait for it.
                        await Service.PerformLogOffAsync();
                        LogOn();
                    }

                    PluginLogger.Log(LoggingLevel.Debug, GetCommunicationStatus());
                    // Status code 10 is the value this class treats as logged off, both here and
                    // as the precondition for installing updates in UpdateAsync.
                    if (await Service.RetrieveStatusAsync() == 10)
                    {
                        PluginLogger.Log(LoggingLevel.Trace,
                            "Logged off status detected. Attempting to log on.");
                        LogOn();
                    }
                });
            }
            catch (Exception e)
            {
                // Only an unreachable endpoint marks the status Disconnected; other errors are
                // passed on without changing the cached status.
                if (e is EndpointNotFoundException)
                {
                    OnConnectionStatusChanged(ConnectionStatus.Disconnected);
                }

                ErrorHandler.ProcessException(e, "InitAsync()");
            }
        }

        public async Task UpdateAsync()
        {
            PluginLogger.Log(LoggingLevel.Info, "UpdateAsync()");
            try
            {
                await CheckStatus();
                // Each update manager is handled in turn, and an exception on one stops the loop
                // for the rest.
                var managers = await Service.RetrieveUpdateManagersAsync();

                foreach (var updateManager in managers)
                {
                    // The null-conditional chain turns both a null manager and a missing array
                    // into null; only the first pending update of each manager is used.
                    var pendingUpdateInformation =
                        updateManager?.PendingUpdateInformation?.FirstOrDefault();
                    if (pendingUpdateInformation == null)
                    {
                        PluginLogger.Log(LoggingLevel.Debug, "No pending Updates");
                        // Thrown inside the loop and caught by the outer catch, so it ends the
                        // whole update run rather than skipping this manager.
                        throw new EAException(EAException.EAErrorCode.nopendingupdate,
                            "No pending updates");
                    }

                    var coreStatus = await Service.RetrieveStatusAsync();
                    // Installation needs status 10: the method logs off, then polls up to five
                    // times with one second between polls; if the third poll returns 10, the loop
                    // breaks after two delays.
                    if (coreStatus != 10)
                    {
                        await Service.PerformLogOffAsync();
                        for (var i = 0; i < 5; i++)
                        {
                            coreStatus = await Service.RetrieveStatusAsync();
                            if (coreStatus == 10)
                            {
                                break;
                            }

                            await Task.Delay(1000);
                        }
                    }

                    // Reached after every poll missed 10, that is after about five seconds of
                    // waiting.
                    if (coreStatus != 10)
                    {
                        PluginLogger.Log(LoggingLevel.Error,
                            "Core status needs to be 10, now it is: " + coreStatus);
                        throw new EAException(EAException.EAErrorCode.couldnotupdate,
                            "Could not update the terminal");
                    }

                    // Compared against local time, so an update is refused until its earliest
                    // application date has passed.
                    if (pendingUpdateInformation.EarliestApplicationDate > DateTime.Now)
                    {
                        PluginLogger.Log(LoggingLevel.Error,
                            "Earliest application update date has not passed, EarliestApplicationDate: " +
                            pendingUpdateInformation.EarliestApplicationDate);
                        throw new EAException(EAException.EAErrorCode.updatenotdue,
                            string.Format("Update is not due until {0}",
                                pendingUpdateInformation.EarliestApplicationDate));
                    }

                    if (updateManager != null)
                    {
                        // Copies the pending update's fields into the install request, which is
                        // sent together with the manager id as a string.
                        var installUpdateDetails = new InstallUpdateDetails();
                        installUpdateDetails.DeviceId = pendingUpdateInformation.DeviceId;
                        installUpdateDetails.DeviceTypeId = pendingUpdateInformation.DeviceTypeId;
                        installUpdateDetails.DownloadType = pendingUpdateInformation.DownloadType;
                        installUpdateDetails.EarliestApplicationDate =
                            pendingUpdateInformation.EarliestApplicationDate;
                        installUpdateDetails.LatestApplicationDate =
                            pendingUpdateInformation.LatestApplicationDate;
                        installUpdateDetails.Version = pendingUpdateInformation.Version;

                        await Service.StartInstallUpdateAsync(updateManager.Id.ToString(),
                            installUpdateDetails);
                    }
                }
            }
            catch (Exception e)
            {
                // All exceptions, including the EAExceptions thrown above, end here and do not
                // reach the caller of UpdateAsync.
                ErrorHandler.ProcessException(e, "UpdateAsync()");
            }
        }

        public async Task TerminateAsync()
        {
            PluginLogger.Log(LoggingLevel.Info, "TerminateAsync()");
            await Task.Run(() =>
            {
                try
                {
                    // Clearing the client means the next InitAsync or CheckStatus has to build a
                    // new one from the current settings.
                    Service = null;
                    OnConnectionStatusChanged(ConnectionStatus.Disconnected);
                    PluginLogger.Log(LoggingLevel.Debug, "Device unloaded");
                }
                catch (Exception e)
                {
                    OnConnectionStatusChanged(ConnectionStatus.Disconnected);
                    ErrorHandler.ProcessException(e, "TerminateAsync");
                }
            });
        }

        public IEFT GetEFT()
        {
            PluginLogger.Log(LoggingLevel.Info, "GetEFT()");
            // Each call returns a new object that holds this instance.
            return new EFT(this);
        }

        public Task<ConnectionStatus> GetConnectionStatusAsync()
        {
            PluginLogger.Log(LoggingLevel.Info, "GetConnectionStatusAsync()");
            try
            {
                // Returns only the cached field; no service call is made to refresh it.
                return Task.Run(() => { return connectionStatus; });
            }
            catch (Exception e)
            {
                PluginLogger.Log(LoggingLevel.Warn, "GetConnectionStatusAsync() failed: " + e);
                OnConnectionStatusChanged(ConnectionStatus.Disconnected);
                return Task.Run(() => { return ConnectionStatus.Disconnected; });
            }
        }

        public async Task<List<InterfaceTypes>> GetPluginFeaturesAsync()
        {
            PluginLogger.Log(LoggingLevel.Info, "GetPluginFeaturesAsync()");
            return await InterfaceService.GetTypesAsync(this);
        }

        public ISettingsService GetSettingsService()
        {
            PluginLogger.Log(LoggingLevel.Info, "GetSettings()");
            return SettingsService;
        }

        public void SetLogService(ILogService logService)
        {
            PluginLogger.Log(LoggingLevel.Info, "SetLogService()");
            PluginLogger.SetLogService(logService);
        }

        public void OnConnectionStatusChanged(ConnectionStatus status)
        {
            // Repeated reports of the same status are dropped, so the event only fires on a real
            // change.
            if (status != connectionStatus)
            {
                PluginLogger.Log(LoggingLevel.Trace, "Connection status changed to: " + status.ToString());
                connectionStatus = status;
                // Handlers run synchronously on the thread that reported the change; with no
                // subscribers, nothing is invoked.
                ConnectionStatusChanged?.Invoke(status);
            }
        }

        /// <summary>
        /// Builds display text for pending updates and the log upload state. Each key holds only
        /// one value per call, so a later pending update replaces the text of an earlier one.
        /// </summary>
        public async Task<Dictionary<EAMProperties, string>> GetPropertiesAsync()
        {
            try
            {
                PluginLogger.Log(LoggingLevel.Info, "GetPropertiesAsync()");
                await CheckStatus();
                var properties = new Dictionary<EAMProperties, string>();
                var updateManagers = await Service.RetrieveUpdateManagersAsync();
                foreach (var updateManager in updateManagers)
                {
                    if (updateManager.PendingUpdateInformation != null)
                    {
                        foreach (var pendingUpdateInformation in updateManager.PendingUpdateInformation)
                        {
                            properties[EAMProperties.PendingUpdateAvailable] = "PENDING UPDATE";
                            properties[EAMProperties.DeviceId] =
                                "Device ID: " + pendingUpdateInformation.DeviceId;
                            properties[EAMProperties.DownloadType] =
                                "Download Type: " + pendingUpdateInformation.DownloadType;
                            properties[EAMProperties.EarliestApplicationDate] =
                                pendingUpdateInformation.EarliestApplicationDate.ToString();
                            properties[EAMProperties.LatestApplicationDate] =
                                pendingUpdateInformation.LatestApplicationDate.ToString();
                            properties[EAMProperties.Version] =
                                "Version: " + pendingUpdateInformation.Version;
                        }
                    }

                    // "NO PENDING UPDATES" is only added when no earlier manager set the key; a
                    // later manager with updates overwrites it through the indexer. For example,
                    // managers with none, some and none again end on "PENDING UPDATE".
                    if ((updateManager.PendingUpdateInformation == null || updateManager.PendingUpdateInformation.Length == 0)
                        && !properties.ContainsKey(EAMProperties.PendingUpdateAvailable))
                    {
                        properties.Add(EAMProperties.PendingUpdateAvailable, "NO PENDING UPDATES");
                    }
                }

                // The loop adds nothing when the service returns no managers, so this supplies the
                // default text.
                if (updateManagers.Length == 0)
                {
                    properties.Add(EAMProperties.PendingUpdateAvailable, "NO PENDING UPDATES");
                }

                LogUploadManager logUploadManager;
                // This lookup shares its cache with UploadLogs: the first caller looks up the
                // first manager and stores its id, and later calls fetch that manager by id.
                if (string.IsNullOrEmpty(logUploadManagerId))
                {
                    logUploadManager =
                        (await Service.RetrieveLogUploadManagersAsync()).FirstOrDefault();
                    logUploadManagerId = logUploadManager.Id.ToString();
                }
                else
                {
                    logUploadManager =
                        await Service.RetrieveLogUploadManagerAsync(logUploadManagerId);
                }

                // Combines the numeric status, its message and the upload percentage into a single
                // display string.
                properties.Add(EAMProperties.LogUploadStatus,
                    $"Log upload status: status code {logUploadManager.Status} ({LogUploadManagerStatus.GetStatusMessage(logUploadManager.Status)}), {logUploadManager.ProgressPercentage}% uploaded");

                var logMessage = "Properties:";
                foreach (KeyValuePair<EAMProperties, string> entry in properties)
                {
                    logMessage += $"\n{entry.Key} = {entry.Value}";
                }

                PluginLogger.Log(LoggingLevel.Debug, logMessage);
                return properties;
            }
            catch (Exception e)
            {
                ErrorHandler.ProcessException(e, "InitAsync()");
                // Any failure gives null instead of a dictionary, so callers must handle a null
                // result.
                return null;
            }
        }

        public async Task SetPropertyAsync(EAMProperties property, string value)
        {
            // Only GatherLogs is accepted; other properties throw before any service call, and
            // unlike most methods here this exception reaches the caller.
            if (property != EAMProperties.GatherLogs)
            {
                throw new EAException(EAException.EAErrorCode.propertynotsupported,
                    $"SetProperty {property} is not supported by Optomany");
            }

            // The value is a number of hours; for example, "24" uploads the last 24 hours of logs,
            // and text that is not an integer throws propertymissingvalue.
            var success = int.TryParse(value, out var hours);
            if (success)
            {
                await CheckStatus();
                await UploadLogs(hours);
            }
            else
            {
                throw new EAException(EAException.EAErrorCode.propertymissingvalue, value + " is not a valid number.");
            }
        }

        /// <summary>
        /// Because the method is async void, callers cannot await it; outcomes are reported only
        /// through the status event and ErrorHandler.
        /// </summary>
        private async void LogOn()
        {
            try
            {
                PluginLogger.Log(LoggingLevel.Info, "Performing log on.");
                // The credentials are read from settings at each log on, so changed settings apply
                // to the next attempt.
                var details = new LogOnDetails()
                {
                    LogOnId = SettingsService.GetValueString(SettingType.EdqUserName),
                    LogOnPassword = SettingsService.GetValueString(SettingType.TranQMerchantNumber),
                    MerchantDepartmentId = SettingsService.GetValueInt(SettingType.MerchantDepartmentId)
                };
                await Service.PerformLogOnAsync(details);
                PluginLogger.Log(LoggingLevel.Trace, "Log on successful.");
                OnConnectionStatusChanged(ConnectionStatus.Connected);
            }
            catch (EndpointNotFoundException e)
            {
                // Unlike the general catch below, this branch leaves the cached connection status
                // unchanged.
                PluginLogger.Log(LoggingLevel.Error, "Error in log on: " + e);
                ErrorHandler.ProcessException(new EAException(EAException.EAErrorCode.noconnection,
                    "Could not establish connection with the terminal"), "LogOn()");
            }
            catch (Exception e)
            {
                PluginLogger.Log(LoggingLevel.Error, "Error in log on: " + e);
                try
                {
                    // The status is queried only for the log, and a failure of this query is
                    // swallowed so the original error is still reported.
                    var coreStatus = await Service.RetrieveStatusAsync();
                    PluginLogger.Log(LoggingLevel.Trace, "Axept CoreStatus: " + coreStatus);
                }
                catch (Exception statusError)
                {
                    PluginLogger.Log(LoggingLevel.Trace, "Axept CoreStatus unavailable: " + statusError);
                }
                OnConnectionStatusChanged(ConnectionStatus.Disconnected);
                ErrorHandler.ProcessException(new EAException(EAException.EAErrorCode.noconnection,
                    "Could not establish connection with the terminal", e), "LogOn()");
            }
        }

        private async void SubmitStoredTransactionsAsync()
        {
            try
            {
                PluginLogger.Log(LoggingLevel.Info, "SubmitStoredTransactionsAsync()");
                // Only the first transaction storage manager is checked for outstanding
                // submissions.
                var transactionStorageManagers =
                    await Service.RetrieveTransactionStorageManagersAsync();
                var transactionStorageManager = transactionStorageManagers.FirstOrDefault();
                var transactionSummaries =
                    transactionStorageManager.OutstandingTransactionSummarySubmissions;
                PluginLogger.Log(LoggingLevel.Debug,
                    "Stored transactions on device: " + transactionSummaries);
                // Submission is only attempted when the device reports at least one outstanding
                // summary.
                if (transactionSummaries > 0)
                {
                    PluginLogger.Log(LoggingLevel.Debug,
                        "Submitting stored transactions. TransactionStorageManager status: " +
                        transactionStorageManager.SubmissionStatus);
                    var coreStatus = await Service.RetrieveStatusAsync();
                    // Submission is only started for status code 10 or 12; any other status is
                    // logged as a warning and left for a later InitAsync.
                    if (coreStatus == 10 || coreStatus == 12)
                    {
                        // Requests a full settlement together with the stored transaction
                        // submission.
                        var storedTransactionSubmissionDetails =
                            new StoredTransactionSubmissionDetails()
                            {
                                PerformFullSettlement = true
                            };
                        await Service.StartStoredTransactionSubmissionAsync(
                            storedTransactionSubmissionDetails);
                        PluginLogger.Log(LoggingLevel.Debug,
                            "Stored transaction submission finished. TransactionStorageManager status: " +
                            transactionStorageManager.SubmissionStatus);
                    }
                    else
                    {
                        PluginLogger.Log(LoggingLevel.Warn,
                            $"Currently unable to submit stored transactions. Invalid CoreStatus: {coreStatus}. Try again later.");
                    }
                }
            }
            catch (Exception e)
            {
                PluginLogger.Log(LoggingLevel.Error,
                    "Something went wrong when checking for stored transactions: " + e);
            }
        }

        private async Task UploadLogs(int hours)
        {
            // The whole upload runs on the thread pool; exceptions propagate to SetPropertyAsync
            // and its caller.
            await Task.Run(async () =>
            {
                // The window ends now and starts the given number of hours earlier; for example,
                // hours = 6 gives a range starting six hours before toDate.
                var fromDate = DateTime.Now.AddHours(hours * -1);
                var toDate = DateTime.Now;
                PluginLogger.Log(LoggingLevel.Debug,
                    string.Format("Uploading logs from {0} to {1}", fromDate, toDate));
                LogUploadManager logUploadManager;
                // This uses the same cached id as GetPropertiesAsync, so whichever method runs
                // first fills the cache.
                if (string.IsNullOrEmpty(logUploadManagerId))
                {
                    logUploadManager =
                        (await Service.RetrieveLogUploadManagersAsync()).FirstOrDefault();
                    logUploadManagerId = logUploadManager.Id.ToString();
                }
                else
                {
                    logUploadManager =
                        await Service.RetrieveLogUploadManagerAsync(logUploadManagerId);
                }

                // Both ends of the range are inclusive, as the field names state.
                var logUploadDetails = new LogUploadDetails()
                {
                    InclusiveFromDateTime = fromDate,
                    InclusiveToDateTime = toDate
                };
                // The upload request carries only the date range.
                await Service.StartUploadLogDataAsync(logUploadDetails);
            });

        }

        private string GetCommunicationStatus()
        {
            // Maps the client state to readable text for the debug log in CheckStatus.
            switch (Service.State)
            {
                case CommunicationState.Closed:
                    return "Service is closed";

                case CommunicationState.Closing:
                    return "Service is closing";

                case CommunicationState.Created:
                    return "Service is created";

                case CommunicationState.Faulted:
                    return "Service is faulted";

                case CommunicationState.Opened:
                    return "Service is opened";

                case CommunicationState.Opening:
                    return "Service is opening";

                default:
                    // Values outside the six named states log as an empty string.
                    return string.Empty;
            }
        }
    }
}
