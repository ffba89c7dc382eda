/*
 * Serves as the plugin entry point: it creates the settings for the given id and the DAL, and
 * tracks the terminal's connection status. InitAsync builds the DAL's ports.
 * GetConnectionStatusAsync connects, sends a ping request with transaction type 24 and
 * disconnects; the terminal's status reply updates connectionStatus through the DAL event, and
 * that field is returned. Status changes reach subscribers only when the value differs. InitAsync
 * and TerminateAsync log exceptions and swallow them, while GetConnectionStatusAsync sets the
 * status to Error and rethrows.
 */
namespace MelveDex.Plugin.Worldpay.Standard
{
    using MelveDex.Core;

    using MelveDex.Domain;
    using MelveDex.Domain.EFT;
    using MelveDex.Domain.ExternalAccessoryManagement;

    using System;
    using System.Collections.Generic;
    using System.Threading.Tasks;

    public class EAManagement : IEAManagement
    {
        private readonly ISettingsService settingsService;

        internal DAL dal;

        public event ConnectionStatusChanged ConnectionStatusChanged;

        /// <summary>
        /// Starts as Error until a status reply or TerminateAsync changes it.
        /// </summary>
        internal ConnectionStatus connectionStatus = ConnectionStatus.Error;

        public EAManagement(string id)
        {
            // The settings name includes the id, so each id reads its own settings.
            settingsService = Settings.CreateSettings(new SettingsService("MelveDex.Plugin.Worldpay-" + id));
            dal = new DAL(settingsService);
            dal.ConnectionStatusChanged += OnConnectionStatusChanged;
        }

        public IEFT GetEFT()
        {
            return new EFT(this);
        }

        public async Task InitAsync()
        {
            try
            {
                PluginLogger.Log(LoggingLevel.Debug, "InitAsync()");
                PluginLogger.Log(LoggingLevel.Debug, "Plugin: Worldpay");

                await dal.Init();
            }
            catch (Exception e)
            {
                // The exception is swallowed, so the caller cannot tell that initialization
                // failed.
                PluginLogger.Log(LoggingLevel.Error, "Failed to initialize plugin: " + e);
            }            
        }

        public async Task TerminateAsync()
        {
            try
            {
                PluginLogger.Log(LoggingLevel.Debug, "TerminateAsync()");

                // The status becomes NotPaired before the ports are closed.
                UpdateConnectionStatusAndNotifyIfChanged(ConnectionStatus.NotPaired);

                await Task.Run(() => dal.CloseConnection());
            }
            catch (Exception e)
            {
                PluginLogger.Log(LoggingLevel.Error, "Failed to terminate plugin: " + e);
            }
        }

        public void SetLogService(ILogService logService)
        {
            PluginLogger.SetLogService(logService);
        }

        public ISettingsService GetSettingsService()
        {
            PluginLogger.Log(LoggingLevel.Debug, "GetSettings()");

            return settingsService;
        }

        public async Task<List<InterfaceTypes>> GetPluginFeaturesAsync()
        {
            PluginLogger.Log(LoggingLevel.Debug, "GetPluginFeaturesAsync()");
            return await InterfaceService.GetTypesAsync(this);
        }

        public async Task<ConnectionStatus> GetConnectionStatusAsync()
        {
            PluginLogger.Log(LoggingLevel.Debug, "GetConnectionStatusAsync()");

            try
            {
                await dal.OpenConnection();

                var requestMessage = new WorldpayRequest.WorldpayPingDeviceRequest
                {
                    TransactionType = "24"
                };

                // The returned response is ignored; the status reply changes connectionStatus
                // through the event during this call. If no reply arrives within 120 seconds, the
                // earlier status is returned.
                await dal.HandleMessageAsync(requestMessage.ToString(), false);

                await dal.CloseConnection();

                PluginLogger.Log(LoggingLevel.Verbose, "Connection status: " + connectionStatus.ToString());
                return connectionStatus;
            }
            catch (EngineException ex)
            {
                UpdateConnectionStatusAndNotifyIfChanged(ConnectionStatus.Error);
                PluginLogger.Log(LoggingLevel.Error, "Exception in GetConnectionStatusAsync (" + ex.Message + ")");
                throw;
            }
            catch (Exception ex)
            {
                UpdateConnectionStatusAndNotifyIfChanged(ConnectionStatus.Error);
                PluginLogger.Log(LoggingLevel.Error, "Exception in GetConnectionStatusAsync (" + ex.Message + ")");
                throw new EFTException(EFTException.EFTErrorCode.VirtualDevice, "Could not get connection status", ex);
            }
        }

        private void OnConnectionStatusChanged(ConnectionStatus status)
        {
            // Raises the event only when the status actually changes, so repeated identical
            // replies do not notify subscribers again.
            if (!connectionStatus.Equals(status))
            {
                PluginLogger.Log(LoggingLevel.Verbose, "Connection status updated to: " + status.ToString());
                connectionStatus = status;
                ConnectionStatusChanged?.Invoke(status);
            }
        }

        private void UpdateConnectionStatusAndNotifyIfChanged(ConnectionStatus status)
        {
            // OnConnectionStatusChanged performs the same comparison, so this check only skips the
            // call.
            if (connectionStatus != status)
            {
                OnConnectionStatusChanged(status);
            }
        }
    }
}
