/*
 * Wraps a payment terminal connection and exposes it to the host as an accessory with pairing,
 * printer and EFT access. Each operation opens a session through the DAL, works with it and closes
 * it again. Most calls reuse NewConnect, which turns failures into a ConnectionFail EAException.
 * Every outcome goes through UpdateConnectionStatusAndNotifyIfChanged, which keeps the cached
 * connectionStatus and raises ConnectionStatusChanged. Pairing reads the terminal status and, when
 * PollStatus is used, loops on it, sending login, admin confirmation or reconnect requests until
 * the terminal reports Ready.
 */
using MelveDex.Core;
using MelveDex.Domain;
using MelveDex.Domain.EFT;
using MelveDex.Domain.ExternalAccessoryManagement;
using MelveDex.Plugin.Ixdara.UK.Standard.Communication.Constants;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MelveDex.Plugin.Ixdara.UK.Standard
{
    public class EAManagement : IEAManagement, IPairOnTerminal, IPair, IPrinter
    {
        internal DAL dal;
        internal KeyValueStoreService keyValueStoreService;
        internal ISettingsService settingsService;
        /// <summary>
        /// Cached status read by GetConnectionStatusAsync; it changes only through
        /// UpdateConnectionStatusAndNotifyIfChanged in the shown code.
        /// </summary>
        protected ConnectionStatus connectionStatus;

        /// <summary>
        /// Creates the DAL on first use if the field is still null; the methods below use the field
        /// directly, which the constructor already sets.
        /// </summary>
        internal DAL Dal
        {
            get
            {
                if (dal == null)
                    dal = new DAL(settingsService);
                return dal;
            }
        }

        public event ConnectionStatusChanged ConnectionStatusChanged;

        public EAManagement(string id)
        {
            // The id keys both the settings and the key-value store, so each instance keeps
            // separate data. For example, id "1" gives "MelveDex.Plugin.Ixdara.UK-1".
            settingsService = Settings.CreateSettings(new SettingsService($"MelveDex.Plugin.Ixdara.UK-{id}"));
            keyValueStoreService = new KeyValueStoreService($"MelveDex.Plugin.Ixdara.UK-{id}");
            dal = new DAL(settingsService);
            // Stays Unknown until the first connect attempt succeeds or fails with an
            // inactive-terminal error.
            connectionStatus = ConnectionStatus.Unknown;
        }

        /// <summary>
        /// Probes the terminal once by connecting and closing. On success the status is left at
        /// Online, because Close does not change it. Errors from connect or close are logged and
        /// swallowed, so a missing terminal does not stop initialisation.
        /// </summary>
        public async Task InitAsync()
        {
            PluginLogger.Log(LoggingLevel.Debug, "InitAsync()");

            PluginLogger.Log(LoggingLevel.Debug, "Plugin: Ixdara UK");

            try
            {
                await NewConnect();
                await Close();
            }
            catch (EngineException e)
            {
                PluginLogger.Log(LoggingLevel.Error, e.Message);
                // ignore
            }
            catch (Exception e)
            {
                PluginLogger.Log(LoggingLevel.Error, e.Message);
                // ignore
            }
        }

        /// <summary>
        /// The Offline warning is logged before closing. The status is set to Offline only if Close
        /// completes without throwing; otherwise the error is just logged.
        /// </summary>
        public async Task TerminateAsync()
        {
            PluginLogger.Log(LoggingLevel.Debug, "TerminateAsync()");
            
            PluginLogger.Log(LoggingLevel.Warning, string.Format($"Connection status is '{ConnectionStatus.Offline}'")); 

            try
            {
                await Close();
                UpdateConnectionStatusAndNotifyIfChanged(ConnectionStatus.Offline);
            }
            catch (EngineException e)
            {
                PluginLogger.Log(LoggingLevel.Error, e.Message);
                // ignore
            }
            catch (Exception e)
            {
                PluginLogger.Log(LoggingLevel.Error, e.Message);
                // ignore
            }
        }

        /// <summary>
        /// Returns the cached status without contacting the terminal.
        /// </summary>
        public async Task<ConnectionStatus> GetConnectionStatusAsync()
        {
            PluginLogger.Log(LoggingLevel.Debug, "GetConnectionStatusAsync()");
            return await Task.Run(() =>
            {
                PluginLogger.Log(LoggingLevel.Info, "Connection status: " + connectionStatus.ToString());
                return connectionStatus;
            });
        }

        /// <summary>
        /// On success the status becomes Online. On failure it becomes Offline only when
        /// ResponseHandler.IsInactive classifies the exception. Any other failure leaves the status
        /// as it was, and every failure is rethrown as a ConnectionFail EAException wrapping the
        /// cause.
        /// </summary>
        public async Task NewConnect()
        {
            try
            {
                await dal.NewConnect();

                UpdateConnectionStatusAndNotifyIfChanged(ConnectionStatus.Online);
            }
            catch (Exception e)
            {
                if (ResponseHandler.IsInactive(e))
                    UpdateConnectionStatusAndNotifyIfChanged(ConnectionStatus.Offline);

                PluginLogger.Log(LoggingLevel.Error, "Failed to connect: " + e.Message);
                throw new EAException(EAException.EAErrorCode.ConnectionFail, "Could not establish connection with the terminal", e);
            }
        }

        /// <summary>
        /// Same status handling and wrapping as NewConnect, but it calls dal.Connect instead of
        /// dal.NewConnect.
        /// </summary>
        public async Task Connect()
        {
            try
            {
                await dal.Connect();

                UpdateConnectionStatusAndNotifyIfChanged(ConnectionStatus.Online);
            }
            catch (Exception e)
            {
                if (ResponseHandler.IsInactive(e))
                    UpdateConnectionStatusAndNotifyIfChanged(ConnectionStatus.Offline);

                PluginLogger.Log(LoggingLevel.Error, "Failed to connect: " + e.Message);
                throw new EAException(EAException.EAErrorCode.ConnectionFail, "Could not establish connection with the terminal", e);
            }
        }

        public async Task Close()
        {
            await dal.Close();
        }

        /// <summary>
        /// Fails with NotRunning when no session is open, so callers must connect first. Otherwise
        /// it reads and checks the terminal status. Any failure that IsInactive recognises marks
        /// the status Offline, and then the original exception is rethrown unchanged.
        /// </summary>
        internal async Task Ping()
        {
            PluginLogger.Log(LoggingLevel.Debug, "Ping()");

            try
            {
                if (!dal.IsStatusConnected)
                {
                    throw new EFTException(EFTException.EFTErrorCode.NotRunning, "No active session");
                }
                else
                {
                    StatusCodes result = ResponseHandler.ParseStatusCode(await dal.GetStatus(), out string msg);
                    PluginLogger.Log(LoggingLevel.Warning, string.Format($"Ping: {result} - {msg}"));

                    // Throws for status codes that ResponseHandler treats as errors; a non-error
                    // status lets Ping return normally.
                    ResponseHandler.CheckStatusForError(result);
                }
            }
            catch (Exception e)
            {
                if (ResponseHandler.IsInactive(e))
                    UpdateConnectionStatusAndNotifyIfChanged(ConnectionStatus.Offline);

                throw;
            }
        }

        /// <summary>
        /// Raises the event only on a real change, so for example Online followed by Online
        /// notifies once. Handlers run before the log line, so a throwing handler skips the log.
        /// </summary>
        public void UpdateConnectionStatusAndNotifyIfChanged(ConnectionStatus status)
        {
            if (connectionStatus != status)
            {
                connectionStatus = status;
                ConnectionStatusChanged?.Invoke(status);
                PluginLogger.Log(LoggingLevel.Warning, "Connection status updated to:" + status.ToString());
            }
        }

        public ISettingsService GetSettingsService()
        {
            PluginLogger.Log(LoggingLevel.Debug, "GetSettings()");

            return settingsService;
        }

        public void SetLogService(ILogService logService)
        {
            PluginLogger.SetLogService(logService);
        }

        /// <summary>
        /// Each call returns a new EFT bound to this instance, sharing its DAL and status.
        /// </summary>
        public IEFT GetEFT()
        {
            PluginLogger.Log(LoggingLevel.Debug, "GetEFT()");

            return new EFT(this);
        }

        /// <summary>
        /// The accessors discard subscriptions, so no handler is stored and this event never
        /// reaches anyone.
        /// </summary>
        public event PairingEventHandler PairingCodeCreated
        {
            add
            {
            }

            remove
            {
            }
        }

        /// <summary>
        /// Each call returns a new PrinterService bound to this instance.
        /// </summary>
        public IPrinterService GetPrinterService()
        {
            PluginLogger.Log(LoggingLevel.Debug, "GetPrinterService()");
            return new PrinterService(this);
        }

        public async Task<List<InterfaceTypes>> GetPluginFeaturesAsync()
        {
            PluginLogger.Log(LoggingLevel.Debug, "GetPluginFeaturesAsync()");

            return await InterfaceService.GetTypesAsync(this);
        }

        /// <summary>
        /// Returns true without logging in when the terminal does not report LoginRequired, for
        /// example when it is already Ready. EngineExceptions pass through unchanged, and other
        /// errors become PairFailed. The finally block closes the session on every path.
        /// </summary>
        public async Task<bool> PairDeviceAsync()
        {
            PluginLogger.Log(LoggingLevel.Debug, "PairDeviceAsync()");

            try
            {
                await NewConnect();
                // Check if pairing is required
                StatusCodes statusCode = ResponseHandler.ParseStatusCode(await dal.GetStatus(), out _);
                if (statusCode == StatusCodes.LoginRequired)
                {
                    // PollStatus starts from LoginRequired and sends the login. The login response
                    // is read only when the loop ended at Ready.
                    bool isSuccess = await PollStatus(statusCode);
                    if (isSuccess)
                    {
                        ResponseHandler.ProcessLoginResponse(await dal.Receive());
                    }
                    return isSuccess;
                }
                return true;

            }
            catch (EngineException e)
            {
                PluginLogger.Log(LoggingLevel.Error, e.Message);
                throw;
            }
            catch (Exception e)
            {
                PluginLogger.Log(LoggingLevel.Error, e.Message);
                throw new EAException(EAException.EAErrorCode.PairFailed, "Could not pair with the terminal", e);
            }
            finally
            {
                await Close();
            }
        }
        /// <summary>
        /// Returns true only when the terminal ends at LoginRequired. For example, Ready leads to a
        /// logout, the status re-read gives LoginRequired, and the result is true. If the terminal
        /// already reports LoginRequired, nothing is sent and the result is also true.
        /// </summary>
        public async Task<bool> UnpairDeviceAsync()
        {
            PluginLogger.Log(LoggingLevel.Debug, "UnpairDeviceAsync()");

            try
            {
                await NewConnect();
                // Check if unpairing is required
                StatusCodes statusCode = ResponseHandler.ParseStatusCode(await dal.GetStatus(), out _);

                if (statusCode == StatusCodes.Ready)
                {
                    PluginLogger.Log(LoggingLevel.Debug, "Performing Logout");
                    await dal.Send(RequestHandler.CreateUnPairRequest());

                    statusCode = ResponseHandler.ParseStatusCode(await dal.GetStatus(), out _);
                    ResponseHandler.ProcessLoginResponse(await dal.Receive());
                }
                // Runs both when the first read reports ServerConnectionFailed and when the status
                // read after logout does. The status after the reconnect request decides the
                // result.
                if (statusCode == StatusCodes.ServerConnectionFailed)
                {
                    PluginLogger.Log(LoggingLevel.Debug, "Server connection failed, trying to reconnect to server");

                    await dal.Send(RequestHandler.CreateContinueTransactionRequest(ActionIds.ReconnectToServer));

                    statusCode = ResponseHandler.ParseStatusCode(await dal.GetStatus(), out _);
                    ResponseHandler.ProcessLoginResponse(await dal.Receive());
                }
                
                return statusCode == StatusCodes.LoginRequired;

            }
            catch (EngineException e)
            {
                PluginLogger.Log(LoggingLevel.Error, e.Message);
                throw;
            }
            catch (Exception e)
            {
                PluginLogger.Log(LoggingLevel.Error, e.Message);
                throw new EAException(EAException.EAErrorCode.PairFailed, "Could not unpair the terminal", e);
            }
            finally
            {
                await Close();
            }
        }

        /// <summary>
        /// Never returns false. Success means both connect and ping passed, and any failure is
        /// thrown: EngineExceptions as they are, others wrapped as PairFailed.
        /// </summary>
        public async Task<bool> IsPairedAsync()
        {
            PluginLogger.Log(LoggingLevel.Debug, "IsPaired()");

            try
            {
                await NewConnect();
                await Ping();
                return true;
            }
            catch (EngineException e)
            {
                PluginLogger.Log(LoggingLevel.Error, e.Message);
                throw;
            }
            catch (Exception e)
            {
                PluginLogger.Log(LoggingLevel.Error, e.Message);
                throw new EAException(EAException.EAErrorCode.PairFailed, "Could not get pair status", e);
            }
            finally
            {
                await Close();
            }
            
        }

        /// <summary>
        /// Drives the login handshake until the terminal reports Ready, then returns true. Returns
        /// false when a login leaves the status at LoginRequired or admin confirmation leaves it
        /// at UnexpectedLogin. Every request
        /// is followed by a fresh status read, and the next pass acts on that status.
        /// </summary>
        private async Task<bool> PollStatus(StatusCodes statusCode)
        {
            // Only Ready, one of the two false returns, or an exception from the DAL ends the
            // loop; it has no pass limit. Trace: LoginRequired leads to a login, the re-read gives
            // UnexpectedLogin, admin confirmation follows, the re-read gives Ready, and the result
            // is true.
            PluginLogger.Log(LoggingLevel.Debug, "PollStatus");
            string msg = string.Empty;

            do
            {
                switch (statusCode)
                {
                    case StatusCodes.LoginRequired:
                        // The stored settings IxdaraUk_UserInput and IxdaraUk_TranRef are sent as
                        // user name and password; they are read again on every login pass.
                        string userName = settingsService.GetValueString(SettingType.IxdaraUk_UserInput);
                        string password = settingsService.GetValueString(SettingType.IxdaraUk_TranRef);
                        PluginLogger.Log(LoggingLevel.Debug, "Performing Login for user " + userName);
                        await dal.Send(RequestHandler.CreatePairRequest(userName, password));
                        statusCode = ResponseHandler.ParseStatusCode(await dal.GetStatus(), out msg);
                        // A second LoginRequired right after a login ends polling instead of
                        // retrying with the same credentials.
                        if (statusCode == StatusCodes.LoginRequired)
                        {
                            return false;
                        }
                        break;

                    case StatusCodes.UnexpectedLogin:
                        PluginLogger.Log(LoggingLevel.Debug, "Unexpected login, request administration confirmation");
                        // Sends the ReplaceAccount action with the stored IxdaraUk_AdminPass
                        // setting for the terminal to confirm.
                        await dal.Send(RequestHandler.CreateAdminConfirmationRequest(ActionIds.ReplaceAccount, settingsService.GetValueString(SettingType.IxdaraUk_AdminPass)));
                        statusCode = ResponseHandler.ParseStatusCode(await dal.GetStatus(), out msg);

                        // Still reporting UnexpectedLogin means confirmation did not take effect,
                        // so polling stops with false.
                        if (statusCode == StatusCodes.UnexpectedLogin)
                        {
                            return false;
                        }
                        break;

                    // Unlike the two cases above, this one has no early exit; the loop keeps
                    // requesting reconnects for as long as the terminal reports
                    // ServerConnectionFailed.
                    case StatusCodes.ServerConnectionFailed:
                        PluginLogger.Log(LoggingLevel.Debug, "Server connection failed, request sent to reconnect to server");

                        await dal.Send(RequestHandler.CreateContinueTransactionRequest(ActionIds.ReconnectToServer));

                        statusCode = ResponseHandler.ParseStatusCode(await dal.GetStatus(), out msg);
                        break;
                    // Any other status, such as a busy state, sends nothing and just reads the
                    // status again, which the loop condition then checks.
                    default:
                        statusCode = ResponseHandler.ParseStatusCode(await dal.GetStatus(), out msg);
                        break;
                }

            } while (statusCode != StatusCodes.Ready);

            // Reached only when the last read status was Ready.
            return true;
        }
    }
}
