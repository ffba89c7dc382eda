/*
 * Serves as the UnionPay plugin's accessory entry point. InitAsync checks on a background task
 * that the GMC folder exists, then records CONNECTED or ERROR through OnConnectionStatusChanged,
 * which raises ConnectionStatusChanged only when the stored status differs. Callers read that
 * status with GetConnectionStatusAsync, and get a new EFT over this instance or a new printer
 * service on each request.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using MelveDex.Core;
using MelveDex.Domain;
using MelveDex.Domain.EFT;
using MelveDex.Domain.ExternalAccessoryManagement;

namespace MelveDex.Plugin.UnionPay
{
    public class EAManagement : IEAManagement, IPrinter
    {
        /// <summary>
        /// Holds the last status set by InitAsync; before that it keeps the enum's default value,
        /// which GetConnectionStatusAsync returns unchanged.
        /// </summary>
        private ConnectionStatus connectionStatus;
        private readonly ISettingsService settingsService;

        public EAManagement(string id)
        {
            // The id suffix gives each plugin instance its own settings store, e.g. id "2" uses
            // "MelveDex.Plugin.UnionPay-2".
            settingsService = Settings.CreateSettings(new SettingsService("MelveDex.Plugin.UnionPay-" + id));
        }

        public event ConnectionStatusChanged ConnectionStatusChanged;



        public Task InitAsync()
        {
            PluginLogger.Log(LoggingLevel.Debug, "InitAsync()");
            return Task.Run(() =>
            {
                if (DAL.CheckSetup())
                {
                    OnConnectionStatusChanged(ConnectionStatus.CONNECTED);
                }
                else
                {
                    OnConnectionStatusChanged(ConnectionStatus.ERROR);
                }
            });
        }

        public Task TerminateAsync()
        {
            PluginLogger.Log(LoggingLevel.Debug, "TerminateAsync()");
            return Task.FromResult(0);
        }

        public IEFT GetEFT()
        {
            PluginLogger.Log(LoggingLevel.Debug, "GetEFT()");
            return new EFT(this);
        }

        public async Task<ConnectionStatus> GetConnectionStatusAsync()
        {
            PluginLogger.Log(LoggingLevel.Debug, "GetConnectionStatusAsync()");
            return await Task.Run(() => connectionStatus);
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
            PluginLogger.Log(LoggingLevel.Debug, "SetLogService()");
            PluginLogger.SetLogService(logService);
        }

        private void OnConnectionStatusChanged(ConnectionStatus status)
        {
            // A repeated status raises no event, so a second InitAsync that finds the folder again
            // stays silent.
            if (status == connectionStatus) return;
            PluginLogger.Log(LoggingLevel.Info, "Connection status changed to: " + status);
            connectionStatus = status;
            ConnectionStatusChanged?.Invoke(status);
        }


        public IPrinterService GetPrinterService()
        {
            return new PrinterService();
        }
    }
}
