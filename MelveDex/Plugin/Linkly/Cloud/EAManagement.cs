/*
 * Connects the plugin to a cloud-paired card terminal: it pairs the device, keeps the pairing
 * secret and a short-lived connection token, and reports connection status. Each instance keeps
 * its own settings and key-value store, named from the id passed to the constructor. Pairing
 * stores a secret as the authorization token. GetTokenAsync then uses that secret to fetch and
 * cache connection tokens for the EFT and PrinterService objects this class hands out, and both
 * reach back into its internal fields. Both pairing and token fetch go through the shared DAL and
 * RequestConstructor.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MelveDex.Core;
using MelveDex.Domain;
using MelveDex.Domain.EFT;
using MelveDex.Domain.ExternalAccessoryManagement;
using MelveDex.Plugin.Linkly.Cloud.Model.Request;
using MelveDex.Plugin.Linkly.Cloud.Model.Response;
using Newtonsoft.Json;

namespace MelveDex.Plugin.Linkly.Cloud
{
    public class EAManagement : IEAManagement, IPair, IPrinter, IPairOnPOS
    {
        /// <summary>
        /// Holds configuration read when building requests. The key-value store below holds the
        /// authorization token, connection token and receipt id that change at run time.
        /// </summary>
        internal ISettingsService settingsService;
        internal KeyValueStoreService keyValueStoreService;

        /// <summary>
        /// Only OnConnectionStatusChanged writes this, so changes are always logged and raised as
        /// events.
        /// </summary>
        private ConnectionStatus connectionStatus;
        internal Dal.DAL dal;
        private readonly RequestConstructor requestConstructor;
        /// <summary>
        /// Kept only in memory, unlike the connection token in the store. After a new instance
        /// starts or InitAsync runs, a stored connection token counts as expired and a fresh one is
        /// fetched.
        /// </summary>
        private DateTime tokenValidDatetime;

        public event ConnectionStatusChanged ConnectionStatusChanged;

        public EAManagement(string id)
        {
            // Both stores share the same id-based name, so two instances created with different
            // ids keep separate pairings and tokens.
            settingsService = Settings.CreateSettings(new SettingsService($"MelveDex.Plugin.Linkly-{id}"));
            keyValueStoreService = new KeyValueStoreService($"MelveDex.Plugin.Linkly-{id}");
            dal = new Dal.DAL(this);
            requestConstructor = new RequestConstructor();
        }

        public void OnConnectionStatusChanged(ConnectionStatus status)
        {
            // Repeated reports of the same status are dropped, so subscribers see each change only
            // once.
            if (status != connectionStatus)
            {
                PluginLogger.Log(LoggingLevel.Messages, "Connection status changed to: " + status.ToString());
                connectionStatus = status;
                ConnectionStatusChanged?.Invoke(status);
            }
        }

        public async Task InitAsync()
        {
            PluginLogger.Log(LoggingLevel.Verbose,"InitAsync()");
            await Task.Run(() =>
            {
                PluginLogger.Log(LoggingLevel.Debug, $"Initialization finished, pair with device if needed. Cloud connected devices only need one pair to be active.");
                // Resetting to MinValue makes the first GetTokenAsync call fetch a new connection
                // token even if one is still stored.
                tokenValidDatetime = DateTime.MinValue;
            });
        }

        public async Task TerminateAsync()
        {
            PluginLogger.Log(LoggingLevel.Verbose, "TerminateAsync()");
            await Task.Run(() =>
            {
            });
        }

        public async Task<ConnectionStatus> GetConnectionStatusAsync()
        {
            PluginLogger.Log(LoggingLevel.Verbose, "GetConnectionStatusAsync()");
            return await Task.Run(() =>
            {
                PluginLogger.Log(LoggingLevel.Debug, $"Connection status: {connectionStatus.ToString()}" );
                return connectionStatus;
            });
        }

        public IEFT GetEFT()
        {
            return new EFT(this);
        }

        public ISettingsService GetSettingsService()
        {
            return settingsService;
        }

        public void SetLogService(ILogService logService)
        {
            PluginLogger.SetLogService(logService);
        }

        public async Task<List<InterfaceTypes>> GetPluginFeaturesAsync()
        {
            PluginLogger.Log(LoggingLevel.Verbose, "GetPluginFeaturesAsync()");
            return await InterfaceService.GetTypesAsync(this);
        }

        public async Task<bool> IsPairedAsync()
        {
            PluginLogger.Log(LoggingLevel.Verbose, "IsPaired()");
            return await Task.Run(() =>
            {
                // Paired means only that a non-empty authorization token is stored. The terminal
                // is not contacted.
                return !string.IsNullOrEmpty(keyValueStoreService.GetString(SettingType.AuthorizationToken.ToString(), ""));
            });
        }

        public async Task<bool> PairDeviceAsync(string pairingCode)
        {
            PluginLogger.Log(LoggingLevel.Verbose, "PairDeviceAsync()");
            string pairRequest = requestConstructor.CreatePairRequest(settingsService, pairingCode);
            try
            {
                string rawResponse = await dal.ProcessPairRequestAsync(pairRequest);
                PairResponse response = JsonConvert.DeserializeObject<PairResponse>(rawResponse);
                // A missing or blank secret falls through to return false, without an exception
                // and without changing the stored tokens or status.
                if (!string.IsNullOrWhiteSpace(response.Secret))
                {
                    keyValueStoreService.AddOrUpdateString(SettingType.AuthorizationToken.ToString(), response.Secret);
                    // Clearing the old connection token forces the next GetTokenAsync to fetch one
                    // signed by the new secret.
                    keyValueStoreService.AddOrUpdateString(SettingType.ConnectionToken.ToString(), string.Empty);
                    PluginLogger.Log(LoggingLevel.Messages, string.Format("Device paired successfully"));
                    OnConnectionStatusChanged(ConnectionStatus.Connected);
                    return true;
                }
            }
            catch (EngineException)
            {
                // Engine exceptions pass through unchanged. Any other failure, including a JSON
                // parse error, is logged and wrapped as a retryable EA error.
                throw;
            }
            catch (Exception ex)
            {
                PluginLogger.Log(LoggingLevel.Error, $"PairDeviceAsync exception: {ex}");
                throw new EAException( EAException.EAErrorCode.FailWithRetry, "Could not pair with the terminal", ex);
            }
            return false;
        }

        public Task<bool> UnpairDeviceAsync()
        {
            PluginLogger.Log(LoggingLevel.Error, "UnpairDeviceAsync is not supported by Linkly");
            throw new EAException(EAException.EAErrorCode.NotSupported, "UnpairDeviceAsync is not supported by Linkly");
        }

        public IPrinterService GetPrinterService()
        {
            return new PrinterService(this);
        }

        internal async Task<string> GetTokenAsync()
        {
            try
            {
                PluginLogger.Log(LoggingLevel.Verbose, "GetTokenAsync()");
                // Without a pairing secret no token can be requested, so every EFT and printer
                // call fails here with AccessDenied until PairDeviceAsync succeeds.
                if (string.IsNullOrEmpty(keyValueStoreService.GetString(SettingType.AuthorizationToken.ToString(), "")))
                {
                    PluginLogger.Log(LoggingLevel.Error, "Terminal pairing is required");
                    throw new EAException(EAException.EAErrorCode.AccessDenied, "Terminal pairing is required");
                }

                if (!string.IsNullOrEmpty(keyValueStoreService.GetString(SettingType.ConnectionToken.ToString(), "")))
                {
                    // The cached token is reused only while at least five minutes of its life
                    // remain. For example, if it expires at 10:20, calls until 10:15 reuse it and
                    // later calls fetch a new one.
                    if ((tokenValidDatetime - DateTime.Now).TotalMinutes >= 5.00)
                    {
                        PluginLogger.Log(LoggingLevel.Debug, string.Format("Get new token successful, valid until {0}", tokenValidDatetime));
                        return keyValueStoreService.GetString(SettingType.ConnectionToken.ToString(), "");
                    }
                }

                PluginLogger.Log(LoggingLevel.Debug, "No existing valid token found. Retrieving new token.");
                string tokenRequest = requestConstructor.CreateTokenRequest(settingsService, keyValueStoreService.GetString(SettingType.AuthorizationToken.ToString(), ""));
                var rawResponse = await dal.ProcessTokenRequestAsync(tokenRequest);
                TokenResponse response = JsonConvert.DeserializeObject<TokenResponse>(rawResponse);

                int expirySeconds;
                // If ExpirySeconds is missing or not an integer, TryParse leaves 0. The token is
                // then stored as valid until now and is fetched again on the next call.
                int.TryParse(response.ExpirySeconds, out expirySeconds);

                keyValueStoreService.AddOrUpdateString(SettingType.ConnectionToken.ToString(), response.Token);

                // A 600-second expiry gives a validity of now plus 10 minutes. Because of the
                // five-minute margin above, this token is reused for about the first five of those
                // minutes.
                tokenValidDatetime = DateTime.Now.AddSeconds(expirySeconds);
                PluginLogger.Log(LoggingLevel.Debug, string.Format("Get new token successful, valid until {0}", tokenValidDatetime));
                // The value is read back from the store, so callers get the same string that later
                // cached reads will return.
                return keyValueStoreService.GetString(SettingType.ConnectionToken.ToString(), "");
            }
            catch (EngineException)
            {
                throw;
            }
            catch (Exception ex)
            {
                PluginLogger.Log(LoggingLevel.Error, $"GetTokenAsync exception: {ex}");
                // Failures in the pairing check above are also caught and rewrapped here with code
                // Fail, unless they derive from EngineException.
                throw new EAException(EAException.EAErrorCode.Fail, "Could not get token", ex);
            }
        }
    }
}
