/*
 * Adapts a payment-terminal plugin to the host's accessory-management, property and reader
 * interfaces, and sends every terminal operation through one DAL object built from per-instance
 * settings and key-value stores. Connection state lives in a single field that only
 * OnConnectionStatusChanged writes, and the event fires only when that value actually changes.
 * InitAsync connects and then probes with Ping, and GetConnectionStatusAsync probes again before
 * it reads the field. Failures are logged and mapped to NotConnected, and some paths wrap
 * non-engine exceptions in EAException for callers.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MelveDex.Core;
using MelveDex.Domain;
using MelveDex.Domain.EFT;
using MelveDex.Domain.ExternalAccessoryManagement;

namespace MelveDex.Plugin.Ixdara.Israel.Standard
{
    public class EAManagement : IEAManagement, IProperties, IReader
    {
        internal DAL dal;

        /// <summary>
        /// Builds the DAL lazily when the field is null, but the constructor already assigns it,
        /// and the methods here use the field directly.
        /// </summary>
        internal DAL Dal
        {
            get
            {
                if (dal == null) dal = new DAL(settingsService, keyValueStoreService);
                return dal;
            }
        }

        internal ISettingsService settingsService;
        internal KeyValueStoreService keyValueStoreService;
        /// <summary>
        /// Starts as Unknown, so a first report of Unknown raises no event.
        /// </summary>
        protected ConnectionStatus connectionStatus;

        public event ConnectionStatusChanged ConnectionStatusChanged;

        public EAManagement(string id)
        {
            // Both stores are keyed by id appended with no separator, e.g. id "2" gives
            // "MelveDex.Plugin.Ixdara.Israel.Standard2", so each instance keeps separate state.
            keyValueStoreService = new KeyValueStoreService($"MelveDex.Plugin.Ixdara.Israel.Standard{id}");
            settingsService = Settings.CreateSettings(new SettingsService($"MelveDex.Plugin.Ixdara.Israel.Standard{id}"));
            dal = new DAL(settingsService, keyValueStoreService);
            connectionStatus = ConnectionStatus.Unknown;
        }

        public async Task InitAsync()
        {
            PluginLogger.Log(LoggingLevel.Info, nameof(InitAsync) + "()");
            PluginLogger.Log(LoggingLevel.Info, $"Plugin: Ixdara Israel");

            try
            {
                // A missing directory leaves the status Unknown and skips Connect and Ping
                // entirely.
                if (!System.IO.Directory.Exists(dal.Filepath))
                {
                    PluginLogger.Log(LoggingLevel.Error, $@"The directory {dal.Filepath} does not exist");
                    OnConnectionStatusChanged(ConnectionStatus.Unknown);
                    return;
                }

                // Connect must run before Ping, which sets Connected or NotConnected from the
                // probe result.
                await dal.Connect();
                await Ping();
            }
            catch (EngineException)
            {
                // Ping rethrows EngineException after it has already set NotConnected, so this
                // catch only keeps the exception from reaching the caller.
                OnConnectionStatusChanged(ConnectionStatus.NotConnected);
            }
            catch (Exception ex)
            {
                PluginLogger.Log(LoggingLevel.Error, ex.ToString());
                OnConnectionStatusChanged(ConnectionStatus.NotConnected);
            }
        }

        public async Task TerminateAsync()
        {
            PluginLogger.Log(LoggingLevel.Info, nameof(TerminateAsync) + "()");

            // Exceptions here are only logged, so a throwing Disconnect leaves the previous status
            // unchanged.
            try
            {
                if (!await dal.Disconnect())
                {
                    OnConnectionStatusChanged(ConnectionStatus.NotConnected);
                    return;
                }

                OnConnectionStatusChanged(ConnectionStatus.Connected);
            }
            catch (EngineException ex)
            {
                PluginLogger.Log(LoggingLevel.Error, ex.ToString());
            }
            catch (Exception ex)
            {
                PluginLogger.Log(LoggingLevel.Error, ex.ToString());
            }
        }

        public async Task<ConnectionStatus> GetConnectionStatusAsync()
        {
            PluginLogger.Log(LoggingLevel.Info, nameof(GetConnectionStatusAsync) + "()");

            try
            {
                // Ping throws on failure, but a false result does not throw. If GetStatus then
                // succeeds, the status still ends as Connected.
                await Ping();
                await dal.GetStatus();
                OnConnectionStatusChanged(ConnectionStatus.Connected);
            }
            catch (EngineException)
            {
                OnConnectionStatusChanged(ConnectionStatus.NotConnected);
            }
            catch (Exception ex)
            {
                PluginLogger.Log(LoggingLevel.Error, ex.ToString());
                OnConnectionStatusChanged(ConnectionStatus.NotConnected);
            }

            // Returns the field after the updates above, so callers get whatever state the last
            // probe set.
            return await Task.Run(() =>
            {
                PluginLogger.Log(LoggingLevel.Debug, "Connection status: " + connectionStatus.ToString());
                return connectionStatus;
            });
        }

        public void OnConnectionStatusChanged(ConnectionStatus status)
        {
            // Suppresses duplicate notifications. For example, two successful pings in a row raise
            // ConnectionStatusChanged once, not twice.
            if (status != connectionStatus)
            {
                PluginLogger.Log(LoggingLevel.Warning, "Connection status changed to: " + status.ToString());
                connectionStatus = status;
                ConnectionStatusChanged?.Invoke(status);
            }
        }

        public IEFT GetEFT()
        {
            PluginLogger.Log(LoggingLevel.Info, nameof(GetEFT) + "()");
            // Each call creates a new EFT bound to this instance, so all EFT objects share this
            // connection state.
            return new EFT(this);
        }

        public async Task<List<InterfaceTypes>> GetPluginFeaturesAsync()
        {
            PluginLogger.Log(LoggingLevel.Info, nameof(GetPluginFeaturesAsync) + "()");

            return await InterfaceService.GetTypesAsync(this);
        }

        public async Task<Dictionary<EAMProperties, string>> GetPropertiesAsync()
        {
            PluginLogger.Log(LoggingLevel.Info, nameof(GetPropertiesAsync) + "()");

            Dictionary<EAMProperties, string> properties = new Dictionary<EAMProperties, string>();
            // GetStatus exceptions are not caught here and propagate directly to the caller.
            var response = await dal.GetStatus();
            // The terminal's SHVA_STATUS string is reported under the SoftwareVersion key, and it
            // is the only entry returned.
            properties.Add(EAMProperties.SoftwareVersion, response.SHVA_STATUS);
            PluginLogger.Log(LoggingLevel.Info, "SHVA_STATUS: " + response.SHVA_STATUS);
            return properties;
        }

        /// <summary>
        /// The method is not async, so the exception is thrown at call time rather than when the
        /// returned task is awaited.
        /// </summary>
        public Task SetPropertyAsync(EAMProperties property, string value)
        {
            PluginLogger.Log(LoggingLevel.Info, "SetProperty is not supported in Ixdara Israel");
            throw new EAException(EAException.EAErrorCode.FailedToSetProperty, "SetProperty is not supported in the Ixdara Israel plugin.");
        }

        public ISettingsService GetSettingsService()
        {
            PluginLogger.Log(LoggingLevel.Info, "GetSettings()");

            return settingsService;
        }

        public void SetLogService(ILogService logService)
        {
            PluginLogger.Log(LoggingLevel.Info, nameof(SetLogService) + "()");

            PluginLogger.SetLogService(logService);
        }

        /// <summary>
        /// Serves as the shared probe for InitAsync and GetConnectionStatusAsync. It returns the
        /// DAL's result and sets the status to match. On failure it sets NotConnected first,
        /// rethrows EngineException unchanged and wraps any other exception as
        /// FailedToOpenConnection.
        /// </summary>
        internal async Task<bool> Ping()
        {
            PluginLogger.Log(LoggingLevel.Info, nameof(Ping) + "()");

            try
            {
                if (await dal.Ping())
                {
                    OnConnectionStatusChanged(ConnectionStatus.Connected);
                    return true;
                }
                else
                {
                    OnConnectionStatusChanged(ConnectionStatus.NotConnected);
                    return false;
                }
            }
            catch (EngineException ex)
            {
                PluginLogger.Log(LoggingLevel.Error, ex.ToString());
                OnConnectionStatusChanged(ConnectionStatus.NotConnected);
                throw;
            }
            catch (Exception ex)
            {
                PluginLogger.Log(LoggingLevel.Error, ex.ToString());
                OnConnectionStatusChanged(ConnectionStatus.NotConnected);
                throw new EAException(EAException.EAErrorCode.FailedToOpenConnection, @"Could not establish connection with the terminal", ex);
            }
        }

        public async Task<ReaderResponse> ReadAsync(ReaderRequest readerRequest)
        {
            try
            {
                PluginLogger.Log(LoggingLevel.Info, nameof(ReadAsync) + "()");
                PluginLogger.Log(LoggingLevel.Debug, "ReaderRequest: " + readerRequest.ToString());
                return await dal.ReadCardDataAsync(readerRequest);
            }
            catch (EngineException)
            {
                // Engine exceptions pass through without logging or a status change. Other
                // failures mark the terminal NotConnected and surface as FailedToReadData with the
                // original exception inside.
                throw;
            }
            catch (Exception ex)
            {
                PluginLogger.Log(LoggingLevel.Error, ex.ToString());
                OnConnectionStatusChanged(ConnectionStatus.NotConnected);
                throw new EAException(EAException.EAErrorCode.FailedToReadData, @"Data reading failed", ex);
            }
        }
    }
}
