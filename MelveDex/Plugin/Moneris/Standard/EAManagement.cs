/*
 * Manages a cloud-connected Moneris terminal for the host. Pairing, unpairing and initialization
 * follow one sequence: build a request with RequestConstructor, send it through MonerisDAL, check
 * the immediate reply, then repeatedly fetch the returned receipt URL until the receipt reports
 * completion or an error. The settings service, DAL and constructors are created once in the
 * constructor and shared by all three operations. The only state these operations change is the
 * connection status field. A successful pair sets it to EmvAwaitingCommands and a successful
 * unpair sets it to NotConnected, and ConnectionStatusChanged fires only on an actual change.
 */
using MelveDex.Core;
using MelveDex.Domain;
using MelveDex.Domain.EFT;
using MelveDex.Domain.ExternalAccessoryManagement;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MelveDex.Plugin.Moneris.Standard.Dal;
using MelveDex.Plugin.Moneris.Standard.Model.Request;
using MelveDex.Plugin.Moneris.Standard.Model.Response;

namespace MelveDex.Plugin.Moneris.Standard
{
    public class EAManagement : IEAManagement, IExternalConfiguration, IPairOnPOS, IPair
    {
        /// <summary>
        /// Status update event
        /// </summary>
        public event ConnectionStatusChanged ConnectionStatusChanged;


        /// <summary>
        /// These settings are passed to every request builder and DAL call, and GetSettingsService
        /// returns the same instance.
        /// </summary>
        internal ISettingsService settingsService;
        /// <summary>
        /// Holds the enum's default value until a pair or unpair completes, and only
        /// OnConnectionStatusChanged writes to it.
        /// </summary>
        private ConnectionStatus connectionStatus;
        internal MonerisDAL dal;
        internal RequestConstructor requestConstructor;
        internal ResponseConstructor responseConstructor;


        public EAManagement(string id)
        {
            // The store name joins a fixed prefix with the id, so instances created with different
            // ids keep separate settings.
            this.settingsService = Settings.CreateSettings(new SettingsService("MelveDex.Plugin.Moneris-" + id));

            this.dal = new MonerisDAL();
            this.requestConstructor = new RequestConstructor();
            this.responseConstructor = new ResponseConstructor(this.settingsService);
        }

        /// <summary>
        /// The status is compared with the stored one first, so reporting the same status again
        /// neither logs nor raises the event. The field is updated before the event fires, so a
        /// handler that reads the status sees the new value.
        /// </summary>
        public void OnConnectionStatusChanged(ConnectionStatus status)
        {
            if (status != connectionStatus)
            {
                PluginLogger.Log(LoggingLevel.Warning, "Connection status changed to: " + status.ToString());
                connectionStatus = status;
                ConnectionStatusChanged?.Invoke(status);
            }
        }

        public async Task<bool> IsPairedAsync()
        {
            PluginLogger.Log(LoggingLevel.Debug, "IsPaired()");
            // No request goes to the terminal here. The answer reflects only the last pair or
            // unpair recorded by this instance.
            return await Task.Run(() => connectionStatus.Equals(ConnectionStatus.EmvAwaitingCommands));
        }
        public async Task InitAsync()
        {
            PluginLogger.Log(LoggingLevel.Debug, "InitAsync()");
            // Nothing is sent to the terminal during initialization; the task only writes a log
            // line.
            await Task.Run(() =>
            {
                PluginLogger.Log(LoggingLevel.Information, "Initialization finished, pair with device if needed. Cloud connected devices only need one pair to be active.");
            });
        }
        public async Task TerminateAsync()
        {
            PluginLogger.Log(LoggingLevel.Debug, "TerminateAsync()");
            // The task body is empty, so terminating only logs the call.
            await Task.Run(() =>
            {
            });
        }
        public async Task<bool> PairDeviceAsync(String pairingCode)
        {
            PluginLogger.Log(LoggingLevel.Debug, "PairDeviceAsync()");

            String requestPair = this.requestConstructor.CreatePairRequest(this.settingsService, pairingCode);

            try
            {
                // The first reply only acknowledges the request. ValidateReponse decides whether
                // it was accepted, and an accepted reply carries the receipt URL where the outcome
                // is read.
                String responsePair = await this.dal.ProcessRequestAsync(this.settingsService, requestPair);
                ValidateResponse responseValidate = JsonConvert.DeserializeObject<ValidateResponse>(responsePair);
                if (this.dal.ValidateReponse(responseValidate))
                {
                    PluginLogger.Log(LoggingLevel.Information, String.Format("Moneris GET request: \r\n {0}", responseValidate.Receipt.ReceiptUrl));

                    Boolean isCompleted = false;
                    // The receipt is fetched again on each pass with no delay in between. The loop
                    // exits once isCompleted becomes true or an exception leaves it.
                    while (!isCompleted)
                    {
                        String responseReceipt = await this.dal.GetReceiptAsync(this.settingsService, responseValidate.Receipt.ReceiptUrl);
                        PairResponse responsePairValidateReceipt = JsonConvert.DeserializeObject<PairResponse>(responseReceipt);
                        // Receipt flags arrive as strings. TryParse accepts "true" in any letter
                        // case, while the Error and Paired checks below compare against lowercase
                        // "true" exactly.
                        if (Boolean.TryParse(responsePairValidateReceipt.Receipt.Completed, out isCompleted) && isCompleted)
                        {
                            if (responsePairValidateReceipt.Receipt.Error == "true")
                            {
                                this.dal.ThrowTransactionException(responsePairValidateReceipt.Receipt.ErrorCode);
                            }
                            else if (responsePairValidateReceipt.Receipt.Paired == "true")
                            {
                                PluginLogger.Log(LoggingLevel.Warning, String.Format("Device paired successfully"));
                                this.OnConnectionStatusChanged(ConnectionStatus.EmvAwaitingCommands);
                                return true;
                            }
                        }
                        else if (Boolean.TryParse(responsePairValidateReceipt.Receipt.Error, out isCompleted) && isCompleted)
                        {
                            dal.ThrowTransactionException(responsePairValidateReceipt.Receipt.ErrorCode);
                        }
                    }
                }
                else
                {
                    this.dal.ThrowValidationException(responseValidate.Receipt.ResponseCode, responseValidate.Receipt.Message);
                }
            }
            catch (EngineException ex)
            {
                PluginLogger.Log(LoggingLevel.Error, String.Format("PairDeviceAsync: {0}", ex.Message));
                throw;
            }
            catch (Exception ex)
            {
                PluginLogger.Log(LoggingLevel.Error, String.Format("PairDeviceAsync: {0}", ex.Message));
                throw new EAException(EAException.EAErrorCode.CouldNotConnect, "Could not pair with the terminal");
            }
            // Reached when a completed receipt has no error flag but Paired is not exactly "true".
            // The status is then left unchanged.
            return false;
        }
        /// <summary>
        /// Uses the same request, validate and poll sequence as pairing. Here success requires
        /// Paired to be exactly "false", and it sets the status to NotConnected.
        /// </summary>
        public async Task<bool> UnpairDeviceAsync()
        {
            PluginLogger.Log(LoggingLevel.Debug, "UnpairDeviceAsync()");

            String requestUnpair = this.requestConstructor.CreateUnpairRequest(this.settingsService);

            try
            {
                String responseUnpair = await this.dal.ProcessRequestAsync(this.settingsService, requestUnpair);
                ValidateResponse responseValidate = JsonConvert.DeserializeObject<ValidateResponse>(responseUnpair);
                if (this.dal.ValidateReponse(responseValidate))
                {
                    PluginLogger.Log(LoggingLevel.Information, String.Format("Moneris GET request: \r\n {0}", responseValidate.Receipt.ReceiptUrl));

                    Boolean isCompleted = false;
                    while (!isCompleted)
                    {
                        String responseReceipt = await this.dal.GetReceiptAsync(this.settingsService, responseValidate.Receipt.ReceiptUrl);
                        UnpairResponse responseUnpairValidateReceipt = JsonConvert.DeserializeObject<UnpairResponse>(responseReceipt);
                        // Completed is parsed leniently, as in pairing, while Error and Paired
                        // below must match lowercase strings exactly.
                        if (Boolean.TryParse(responseUnpairValidateReceipt.Receipt.Completed, out isCompleted) && isCompleted)
                        {
                            if (responseUnpairValidateReceipt.Receipt.Error == "true")
                            {
                                this.dal.ThrowTransactionException(responseUnpairValidateReceipt.Receipt.ErrorCode);
                            }
                            else if (responseUnpairValidateReceipt.Receipt.Paired == "false")
                            {
                                PluginLogger.Log(LoggingLevel.Warning, String.Format("Device unpaired successfully"));
                                this.OnConnectionStatusChanged(ConnectionStatus.NotConnected);
                                return true;
                            }
                        }
                        else if (Boolean.TryParse(responseUnpairValidateReceipt.Receipt.Error, out isCompleted) && isCompleted)
                        {
                            this.dal.ThrowTransactionException(responseUnpairValidateReceipt.Receipt.ErrorCode);
                        }
                    }
                }
                else
                {
                    this.dal.ThrowValidationException(responseValidate.Receipt.ResponseCode, responseValidate.Receipt.Message);
                }
            }
            catch (EngineException ex)
            {
                PluginLogger.Log(LoggingLevel.Error, String.Format("UnpairDeviceAsync: {0}", ex.Message));
                throw;
            }
            catch (Exception ex)
            {
                PluginLogger.Log(LoggingLevel.Error, String.Format("UnpairDeviceAsync: {0}", ex.Message));
                throw new EAException(EAException.EAErrorCode.CouldNotConnect, "Could not unpair the terminal");
            }
            // Returned when a completed, error-free receipt still reports Paired as something
            // other than exactly "false".
            return false;
        }

        public async Task<ConnectionStatus> GetConnectionStatusAsync()
        {
            PluginLogger.Log(LoggingLevel.Debug, "GetConnectionStatusAsync()");

            // This returns the cached field from a background task without querying the terminal.
            return await Task.Run(() =>
            {
                PluginLogger.Log(LoggingLevel.Information, "Connection status: " + connectionStatus.ToString());
                return connectionStatus;
            });
        }
        public async Task<List<InterfaceTypes>> GetPluginFeaturesAsync()
        {
            PluginLogger.Log(LoggingLevel.Debug, "GetPluginFeaturesAsync()");

            // InterfaceService decides from this object which interface types are reported.
            return await InterfaceService.GetTypesAsync(this);
        }
        /// <summary>
        /// Sends an init request and polls its receipt in the same way as pairing. A completed,
        /// error-free receipt neither throws nor changes the connection status. An InitRequired of
        /// exactly "false" is logged as success and any other value as failure, and the method
        /// returns normally either way.
        /// </summary>
        public async Task UpdateAsync()
        {
            PluginLogger.Log(LoggingLevel.Debug, "UpdateSetting()");

            String requestInit = this.requestConstructor.CreateInitRequest(this.settingsService);

            try
            {
                String responseInit = await this.dal.ProcessRequestAsync(this.settingsService, requestInit);
                ValidateResponse responseValidate = JsonConvert.DeserializeObject<ValidateResponse>(responseInit);
                if (this.dal.ValidateReponse(responseValidate))
                {
                    PluginLogger.Log(LoggingLevel.Information, String.Format("Moneris GET request: \r\n {0}", responseValidate.Receipt.ReceiptUrl));

                    Boolean isCompleted = false;
                    while (!isCompleted)
                    {
                        String responseReceipt = await this.dal.GetReceiptAsync(this.settingsService, responseValidate.Receipt.ReceiptUrl);
                        InitResponse responseInitValidateReceipt = JsonConvert.DeserializeObject<InitResponse>(responseReceipt);

                        if (Boolean.TryParse(responseInitValidateReceipt.Receipt.Completed, out isCompleted) && isCompleted)
                        {
                            if (responseInitValidateReceipt.Receipt.Error == "true")
                            {
                                dal.ThrowTransactionException(responseInitValidateReceipt.Receipt.ErrorCode);
                            }
                            else
                            {
                                PluginLogger.Log(LoggingLevel.Warning, String.Format("Device initialization {0}", responseInitValidateReceipt.Receipt.InitRequired == "false" ? "succeed" : "failed"));
                            }
                        }
                        else if (Boolean.TryParse(responseInitValidateReceipt.Receipt.Error, out isCompleted) && isCompleted)
                        {
                            dal.ThrowTransactionException(responseInitValidateReceipt.Receipt.ErrorCode);
                        }
                    }
                }
                else
                {
                    dal.ThrowValidationException(responseValidate.Receipt.ResponseCode, responseValidate.Receipt.Message);
                }
            }
            catch (EngineException ex)
            {
                PluginLogger.Log(LoggingLevel.Error, String.Format("UpdateAsync: {0}", ex.Message));
                throw;
            }
            catch (Exception ex)
            {
                PluginLogger.Log(LoggingLevel.Error, String.Format("UpdateAsync: {0}", ex.Message));
                throw new EAException(EAException.EAErrorCode.CouldNotUpdate, "Could not update the terminal");
            }
        }

        public IEFT GetEFT()
        {
            // Each call returns a new EFT built around this instance.
            return new EFT(this);
        }
        public ISettingsService GetSettingsService()
        {
            return settingsService;
        }
        public void SetLogService(ILogService logService)
        {
            // The log service is passed to the static PluginLogger rather than stored on this
            // instance.
            PluginLogger.SetLogService(logService);
        }
    }
}
