/*
 * Connects one terminal instance to the host's accessory-management interface and turns its calls
 * into tasks that run data-access work on the thread pool. The constructor builds an id-specific
 * settings service, an event handler carrying a TaskHandler, and a BaxiDataAccess that shares
 * both. The current connection status is cached in a field and changes only through
 * OnConnectionStatusChanged, which both this class and the event handler call. InitAsync loads the
 * terminal and TerminateAsync unloads it, each reporting the status that results.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MelveDex.Core;
using MelveDex.Domain;
using MelveDex.Domain.EFT;
using MelveDex.Domain.ExternalAccessoryManagement;

namespace MelveDex.Plugin.Nets.Baxi
{
    public class EAManagement : IEAManagement, IProperties
    {
        public EAManagement(String id)
        {
            // The id suffix gives each instance its own settings key; the value returned by
            // Settings.CreateSettings then replaces this first service.
            settingsService = new SettingsService("MelveDex.Plugin.Nets.Baxi-" + id);
            settingsService = Settings.CreateSettings(settingsService);
            connectionStatus = ConnectionStatus.NotConnected;
            eventHandler = new EventHandler(settingsService);
            // The handler is subscribed before the data access exists, so status changes it
            // reports during loading reach this instance.
            eventHandler.ConnectionStatusChanged += OnConnectionStatusChanged;
            // The task handler is attached before BaxiDataAccess receives the event handler, so it
            // is already set when the data access gets it.
            eventHandler.taskHandler = new TaskHandler();
            dal = new BaxiDataAccess(settingsService, eventHandler);
        }

        public async Task InitAsync()
        {
            PluginLogger.Log(LoggingLevel.Debug, "InitAsync()");
            try
            {
                await Task.Run(() =>
                {
                    // Resetting to NotConnected first means a load that returns, say, Connected
                    // raises the event again even if Connected was held before.
                    connectionStatus = ConnectionStatus.NotConnected;
                    ConnectionStatus status = dal.LoadBaxi();
                    OnConnectionStatusChanged(status);
                });
            }
            catch (Exception e)
            {
                PluginLogger.Log(LoggingLevel.Error, e.Message);
                // Any failure from LoadBaxi or from an event subscriber becomes the same
                // BaxiNotFound error; the original message survives only in the log.
                throw new EAException(EAException.EAErrorCode.BaxiNotFound, "Could not establish connection with the terminal");
            }
        }

        public Task<ConnectionStatus> GetConnectionStatusAsync()
        {
            PluginLogger.Log(LoggingLevel.Debug, "GetConnectionStatusAsync()");
            // Returns the cached field and does not query the terminal.
            return Task.Run(() => connectionStatus);
        }
        
        public IEFT GetEFT()
        {
            PluginLogger.Log(LoggingLevel.Debug, "GetEFT()");
            // Each call builds a new EFT wrapper over this same instance.
            return new EFT(this);
        }

        public async Task<List<InterfaceTypes>> GetPluginFeaturesAsync()
        {
            PluginLogger.Log(LoggingLevel.Debug, "GetPluginFeaturesAsync()");
            return await InterfaceService.GetTypesAsync(this);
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

        public Task TerminateAsync()
        {
            PluginLogger.Log(LoggingLevel.Debug, "TerminateAsync()");
            return Task.Run(() =>
            {
                dal.UnloadBaxi();
                OnConnectionStatusChanged(ConnectionStatus.Terminated);
            });
        }

        public Task<Dictionary<EAMProperties, string>> GetPropertiesAsync()
        {
            return Task.Run(() =>
            {
                try
                {
                    return dal.GetProperties();
                }
                catch (Exception e)
                {
                    PluginLogger.Log(LoggingLevel.Error, e.Message);
                    // Only the message is carried over; the original exception type and stack are
                    // not kept.
                    throw new EAException(e.Message);
                }
            });
        }

        public Task SetPropertyAsync(EAMProperties property, string value)
        {
            // The exception is thrown directly by the call rather than stored in a returned task.
            throw new EAException(EAException.EAErrorCode.UnsupportedFeature, "SetProperyAsync is not supported in Nets.Baxi");
        }

        /// <summary>
        /// Subscribers run on the calling thread, which may be a thread-pool thread from one of the
        /// Task.Run calls.
        /// </summary>
        private void OnConnectionStatusChanged(ConnectionStatus status)
        {
            if (!connectionStatus.Equals(status))
            {
                connectionStatus = status;
                ConnectionStatusChanged?.Invoke(status);
                PluginLogger.Log(LoggingLevel.Error, "OnConnectionStatusChanged() Connection status updated to: " + status.ToString());
            }
        }

        public event ConnectionStatusChanged ConnectionStatusChanged;
        internal EventHandler eventHandler;
        internal BaxiDataAccess dal;
        private readonly ISettingsService settingsService;
        private ConnectionStatus connectionStatus;
    }
}
