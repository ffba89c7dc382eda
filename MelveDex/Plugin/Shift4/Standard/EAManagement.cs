using System.Collections.Generic;
using System.Threading.Tasks;
using MelveDex.Domain;
using MelveDex.Domain.EFT;
using MelveDex.Domain.ExternalAccessoryManagement;
using MelveDex.Core;

namespace MelveDex.Plugin.Shift4.Standard
{
    // Provides access to the device. Contains abstraction of external access to the device and plugin features.
    public class EAManagement : IEAManagement
    {
        /// <summary>
        /// Starts at the enum default. OnConnectionStatusChanged raises the event only when the
        /// value actually changes.
        /// </summary>
        private ConnectionStatus connectionStatus;
        private readonly ISettingsService settingsService;

        public KeyValueStoreService Store;

        public event ConnectionStatusChanged ConnectionStatusChanged;

        /// <summary>
        /// Settings and the key-value store share a name built from id, so each instance keeps its
        /// own settings and stored values.
        /// </summary>
        public EAManagement(string id)
        {
           settingsService = Settings.CreateSettings(new SettingsService($"MelveDex.Plugin.Shift4{id}"));
           Store = new KeyValueStoreService($"MelveDex.Plugin.Shift4{id}");
        }

        // Callback method which is called once the plugin is loaded and instantiated.
        public Task InitAsync()
        {
            PluginLogger.Log(LoggingLevel.Trace, "InitAsync()");
            PluginLogger.Log(LoggingLevel.Trace, "Plugin: Shift4");
            
            try
            {
                // Event handlers run synchronously here. An exception from one is logged and
                // rethrown to the loader, and no task is returned.
                OnConnectionStatusChanged(ConnectionStatus.Initializing);
                    
                return Task.Run(() =>
                {
                    return 0;
                });
            }
            catch (System.Exception e)
            {
                PluginLogger.Log(LoggingLevel.Warning, "Something failed in Init: " + e.Message);
                throw;
            }
        }

        // Callback method which is called before its destructed
        public Task TerminateAsync()
        {
            PluginLogger.Log(LoggingLevel.Trace, "TerminateAsync()");

            try
            {
                OnConnectionStatusChanged(ConnectionStatus.Off);
                return Task.Run(() =>
                {
                    return 0;
                });
            }
            catch (System.Exception e)
            {
                OnConnectionStatusChanged(ConnectionStatus.Off);
                PluginLogger.Log(LoggingLevel.Warning, "Something failed in Terminate: " + e.Message);
                throw;
            }
        }

        // fetches EFT subsystem
        /// <returns> See <see cref="IEFT"/>.</returns>
        public IEFT GetEFT()
        {
            PluginLogger.Log(LoggingLevel.Trace, "GetEFT()");
            // A new EFT object is created on every call; none is cached.
            return new EFT(this);
        }

        //fetches the ConnectionStatus
        public Task<ConnectionStatus> GetConnectionStatusAsync()
        {
            PluginLogger.Log(LoggingLevel.Trace, "GetConnectionStatusAsync()");
            PluginLogger.Log(LoggingLevel.Debug, $"ConnectionStatus: {connectionStatus.ToString()}");
            return Task.Run(() => connectionStatus);
        }

        // Lists plugin features. A plugin may have more than one feature.
        // For example, Sybeno Move5000 has a card reader and a receipt printer,
        // so GetPluginFeaturesAsync() will return PaymentGateway and ReceiptPrinter.
        public async Task<List<InterfaceTypes>> GetPluginFeaturesAsync()
        {
            PluginLogger.Log(LoggingLevel.Trace, "GetPluginFeaturesAsync()");
            return await InterfaceService.GetTypesAsync(this);
        }

        // Lists all properties in EAR.
        public async Task<Dictionary<EAMProperties, string>> GetPropertiesAsync()
        {
            PluginLogger.Log(LoggingLevel.Trace, "GetPropertiesAsync()");

            return await Task.Run(() =>
            {
                Dictionary<EAMProperties, string> properties = new Dictionary<EAMProperties, string>();

                return properties;
            });
        }

        // returns the plugin setting service
        public ISettingsService GetSettingsService()
        {
            PluginLogger.Log(LoggingLevel.Trace, "GetSettings()");
            return settingsService;
        }

        // Assigns log service provided by the plugin loader to the plugin.
        public void SetLogService(ILogService logService)
        {
            PluginLogger.Log(LoggingLevel.Trace, "SetLogService()");
            PluginLogger.SetLogService(logService);
        }

        /// <summary>
        /// The status is stored before handlers are invoked, so a handler calling
        /// GetConnectionStatusAsync sees the new value. Repeating the current status does nothing.
        /// </summary>
        public void OnConnectionStatusChanged(ConnectionStatus status)
        {
            if (status != this.connectionStatus)
            {
                PluginLogger.Log(LoggingLevel.Info,$"Connection status changed to: {status.ToString()}");
                this.connectionStatus = status;
                ConnectionStatusChanged?.Invoke(status);
            }
        }
    }
}
