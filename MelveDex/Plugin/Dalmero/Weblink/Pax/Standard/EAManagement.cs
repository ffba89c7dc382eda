/*
 * Represents one terminal to the host. Each instance is tied to an id that names both its settings
 * service and its key-value store, and it owns the DAL that sends its REST requests. Pairing sends
 * a code, stores the returned auth token and sets the status to Connected. Unpairing overwrites
 * the token with an empty string and sets Disconnected. Pair state is read only from that token,
 * where an empty string means unpaired. The EFT objects from GetEFT reach back into this instance
 * for settings, store and DAL, so all payments share its token and transport.
 */
#region
using MelveDex;
using MelveDex.Core;
using MelveDex.Domain;
using MelveDex.Domain.EFT;
using System.Collections.Generic;
using MelveDex.Plugin.Dalmero.Weblink.Pax.Standard.Com;
using RestSharp;
using System.Threading.Tasks;
using System;
using MelveDex.Domain.ExternalAccessoryManagement;
using System.Net;
#endregion

namespace MelveDex.Plugin.Dalmero.Weblink.Pax.Standard
{
    /// <summary>
    ///     Handles input/output between Host/Core and Plugin
    /// </summary>
    public class EAManagement : IEAManagement, IPair, IPairOnPOS 
    {
        #region events

        /// <summary>
        /// Raised from OnConnectionStatusChanged only when the status really changes, with the new
        /// status as argument.
        /// </summary>
        public event ConnectionStatusChanged ConnectionStatusChanged;

        #endregion events

        /// <summary>
        /// Last status set through OnConnectionStatusChanged. It holds the default value of
        /// ConnectionStatus until pairing, unpairing or another status change sets it.
        /// </summary>
        private ConnectionStatus connectionStatus;

        private readonly ISettingsService settingsService;
        /// <summary>
        /// Holds the auth token under the DalmeroAuthToken key and, once a transaction starts, its
        /// id under the TransactionId key. EFT reads and writes it directly, hence internal.
        /// </summary>
        internal KeyValueStoreService keyValueStoreService;        
        /// <summary>
        /// Sends every REST request of this instance and of the EFT objects made from it.
        /// </summary>
        internal Com.DAL dal;

        /// <summary>
        /// Constructor creating a plugin object for each pax terminal that can be added
        /// by the point of sale system for handling all interaction between it and the pos desktop app. Creating the necessary settings found
        /// in Settings.cs for using the point of sale.
        /// <param name="id">Used as an identifier to find the correct plugin instance to connect to.
        ///     Should match the Id attached to the POS in Po_POSTerminal</param>
        /// </summary>
        public EAManagement(string id)
        {
            // Both stores get the same name built from the id, so instances with different ids
            // keep separate settings and tokens.
            settingsService = Settings.CreateSettings(new SettingsService("dalmero-weblink-" + id));
            keyValueStoreService = new KeyValueStoreService("dalmero-weblink-" + id);
            dal = new DAL();
        }

        /// <summary>
        /// Logs a warning if no Auth Token has been stored yet
        /// </summary>
        /// <returns></returns>
        public async Task InitAsync()
        {
            PluginLogger.Log(LoggingLevel.Verbose, "InitAsync()");
            PluginLogger.Log(LoggingLevel.Verbose, "Plugin: " + "Dalmero Weblink");

            try
            {
                await Task.Run(() =>
                {
                    // A missing key reads as the default "", so a never-paired terminal and an
                    // unpaired one both take this branch. Initialization still completes; only a
                    // warning is logged.
                    if (keyValueStoreService.GetString(SettingType.DalmeroAuthToken.ToString(), "") == String.Empty)
                    {
                        PluginLogger.Log(LoggingLevel.Warning, "Initialization finished, pair with device to get Auth Token. Cloud connected devices only need one pair to be active.");
                    }

                    return;
                });
            }
            //Allow EngineExceptions to pass through
            catch (EngineException)
            {
                throw;
            }
        }

        public async Task TerminateAsync()
        {
            PluginLogger.Log(LoggingLevel.Verbose, "TerminateAsync()");

            try
            {
                await Task.Run(() =>
                {
                    return;
                });
            }
            catch (Exception e)
            {
                // Any failure during termination reaches the host as an EAException with the
                // PluginTerminación code, with the original kept as inner exception.
                throw new EAException(EAException.EAErrorCode.PluginTerminación, e.Message, e);
            }
        }

        /// <summary>
        /// Returns EFT object when called. Returned object is used by host to call methods of that object.
        /// </summary>
        public IEFT GetEFT()
        {
            PluginLogger.Log(LoggingLevel.Verbose, "GetEFT()");
            // A new EFT is made on every call. All of them share this instance and so its
            // settings, token store and DAL.
            return new EFT(this);
        }

        public Task<ConnectionStatus> GetConnectionStatusAsync()
        {
            PluginLogger.Log(LoggingLevel.Verbose, "GetConnectionStatusAsync()");

            try
            {
                return Task.Run(() =>
                {
                    // Returns the cached status; no request is sent to the terminal.
                    return connectionStatus;
                });
            }
            catch (Exception e)
            {
                PluginLogger.Log(LoggingLevel.Critical, "GetConnectionStatusAsync() failed: " + e.Message);
                OnConnectionStatusChanged(ConnectionStatus.Disconnected);

                return Task.Run(() =>
                {
                    return ConnectionStatus.Disconnected;
                });
            }
        }

        public async Task<List<InterfaceTypes>> GetPluginFeaturesAsync()
        {
            PluginLogger.Log(LoggingLevel.Verbose, "GetPluginFeaturesAsync()");;

            // The feature list is worked out by InterfaceService from this instance.
            return await InterfaceService.GetTypesAsync(this);
        }

        public async Task<Dictionary<EAMProperties, String>> GetPropertiesAsync()
        {
            PluginLogger.Log(LoggingLevel.Verbose, "GetPropertiesAsync()");;

            return await Task.Run(() =>
            {
                // No properties are reported; the host always gets an empty dictionary.
                return new Dictionary<EAMProperties, String>();
            });
        }

        /// <summary>
        /// Returns ISettingsService when called.
        /// </summary>
        public ISettingsService GetSettingsService()
        {
            PluginLogger.Log(LoggingLevel.Verbose, "GetSettings()");;
            return settingsService;
        }

        public void SetLogService(ILogService logService){
            PluginLogger.Log(LoggingLevel.Verbose, "SetLogService()");;
            // Hands the host's log service to PluginLogger, which the log calls in these files go
            // through.
            PluginLogger.SetLogService(logService);
        }

        public void OnConnectionStatusChanged(ConnectionStatus status){
            // Repeating the current status does nothing, so listeners see only real transitions.
            // For example, two Connected calls in a row raise the event once.
            if(status != connectionStatus){
                PluginLogger.Log(LoggingLevel.Information, "Connection status changed to: " + status.ToString());
                connectionStatus = status;
                ConnectionStatusChanged?.Invoke(status);
            }
        }

        /// <summary>
        /// Pairing is done by calling /Authenticate/Pair endpoint.
        /// </summary>
        public async Task<bool> PairDeviceAsync(string pairingCode)
        {
            PluginLogger.Log(LoggingLevel.Verbose, "PairDeviceAsync()");;
            try
            {
                // The pair request is built from the code and the settings, then sent through the
                // shared DAL.
                IRestRequest request = RequestHandler.CreatePairRequest(pairingCode, settingsService);
                IRestResponse response = await dal.Send(settingsService, request);
                
                // Any status other than 200 OK is a refused pairing: false is returned, no token
                // is stored and the connection status is left unchanged.
                if(response.StatusCode != HttpStatusCode.OK){
                    return false;
                }

                // The token is read from the response and stored, overwriting any earlier token,
                // before the status is set to Connected.
                string authToken = ResponseHandler.ProcessPairResponse(response);
                PluginLogger.Log(LoggingLevel.Verbose, "AuthToken received");

                 keyValueStoreService.AddOrUpdateString(SettingType.DalmeroAuthToken.ToString(), authToken);

                PluginLogger.Log(LoggingLevel.Information, String.Format("Terminal paired successfully"));
                OnConnectionStatusChanged(ConnectionStatus.Connected);

                return true;
            }
            //Allow EngineExceptions to pass through
            catch (EngineException)
            {
                throw;
            }
            catch (Exception e)
            {
                PluginLogger.Log(LoggingLevel.Error, "Error in PairDevice: " + e.Message);
                // Other failures, including ones from reading or storing the token, are logged and
                // wrapped in an EFTException with OtherError.
                throw new EFTException(EFTException.EFTErrorCode.OtherError, "Could not pair with the terminal", e);
            }
        }

        /// <summary>
        /// Get AuthToken from kvStore. Returns false if not found. Returns true otherwise.
        /// </summary>
        /// <returns></returns>
        public Task<bool> IsPairedAsync()
        {
            PluginLogger.Log(LoggingLevel.Verbose, "IsPaired()");;

            try
            {                        
                // Pair state depends only on whether a non-empty token is stored, not on reaching
                // the terminal.
                if (keyValueStoreService.GetString(SettingType.DalmeroAuthToken.ToString(), "") == String.Empty)
                {
                    PluginLogger.Log(LoggingLevel.Verbose, "No Auth Token present, please perform pair");
                    return Task.Run(() =>
                    {                
                        return false;
                    });
                }

                PluginLogger.Log(LoggingLevel.Verbose, "Terminal is paired");
                return Task.Run(() =>
                {
                    return true;
                });

            }
            //Allow EngineExceptions to pass through
            catch (EngineException)
            {
                throw;
            }
            catch (Exception e)
            {
                PluginLogger.Log(LoggingLevel.Error, "Error in IsPairedAsync: " + e.Message);
                throw new EFTException(EFTException.EFTErrorCode.OtherError, "Could not get pair status", e);
            }
        }

        /// <summary>
        /// Unpairs by removing the AuthToken from kvStore.
        /// </summary>
        /// <returns></returns>
        public Task<bool> UnpairDeviceAsync()
        {
            PluginLogger.Log(LoggingLevel.Verbose, "UnpairDeviceAsync()");;

            try
            {
                // Unpairing writes an empty string rather than removing the key; IsPairedAsync and
                // InitAsync read that as unpaired. The bool returned by AddOrUpdateString decides
                // which branch runs.
                if (keyValueStoreService.AddOrUpdateString(SettingType.DalmeroAuthToken.ToString(), String.Empty))
                {
                    PluginLogger.Log(LoggingLevel.Verbose, "Auth Token has been cleard, terminal no longer paired");
                    OnConnectionStatusChanged(ConnectionStatus.Disconnected);
                    return Task.Run(() =>
                    {
                        return true;
                    });
                }
                // If the store reports that the write failed, false is returned and the connection
                // status is left as it was.
                PluginLogger.Log(LoggingLevel.Verbose, "Something went wrong clearing the auth token");
                return Task.Run(() =>
                {
                    return false;
                });
            }
            //Allow EngineExceptions to pass through
            catch (EngineException)
            {
                throw;
            }
            catch (Exception e)
            {
                PluginLogger.Log(LoggingLevel.Error, "Error in UnpairDeviceAync: " + e.Message);
                throw new EFTException(EFTException.EFTErrorCode.OtherError, "Could not unpair the terminal", e);
            }
        }
    }
}
