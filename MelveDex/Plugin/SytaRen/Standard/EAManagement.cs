/*
 * Builds the plug-in's accessory object: settings for this accessory's id, one vendor payAPI
 * object, and a connection status reported through an event. InitAsync marks it connected and
 * TerminateAsync marks it disconnected, without opening or closing any link. GetEFT returns a new
 * EFT wrapping this instance on each call, so every EFT shares the same payAPI and settings. Every
 * status change goes through OnConnectionStatusChanged, which raises the event only when the value
 * differs.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using MelveDex.Core;
using MelveDex.Domain;
using MelveDex.Domain.EFT;
using MelveDex.Domain.ExternalAccessoryManagement;

namespace MelveDex.Plugin.SytaRen.Standard
{
    /// <summary>
    /// The accessory of the SytaRen plug-in: its settings, the vendor payAPI object that EFT calls, and the
    /// accessory's lifecycle. (Missing from the plug-in's folder; written from EFT's calls and its siblings'.)
    /// </summary>
    public class EAManagement : IEAManagement
    {
        /// <summary>
        /// Holds the enum's default until InitAsync or TerminateAsync changes it;
        /// GetConnectionStatusAsync returns it as it is.
        /// </summary>
        private ConnectionStatus connectionStatus;
        private readonly ISettingsService settingsService;

        /// <summary>
        /// Internal so EFT can call the vendor API through this instance.
        /// </summary>
        internal PayAPILib.PayAPI payAPI = new PayAPILib.PayAPI();

        public EAManagement(string id)
        {
            // The settings name joins a fixed prefix with id, so accessories with different ids
            // keep separate settings.
            settingsService = Settings.CreateSettings(new SettingsService("MelveDex.Plugin.SytaRen.Standard-" + id));
        }

        public event ConnectionStatusChanged ConnectionStatusChanged;

        public Task InitAsync()
        {
            PluginLogger.Log(LoggingLevel.Debug, "InitAsync()");
            // payAPI holds no link of its own: each call of EFT reaches the terminal itself.
            OnConnectionStatusChanged(ConnectionStatus.CONNECTED);
            return Task.FromResult(0);
        }

        public Task TerminateAsync()
        {
            PluginLogger.Log(LoggingLevel.Debug, "TerminateAsync()");
            OnConnectionStatusChanged(ConnectionStatus.DISCONNECTED);
            return Task.FromResult(0);
        }

        public IEFT GetEFT()
        {
            PluginLogger.Log(LoggingLevel.Debug, "GetEFT()");
            return new EFT(this);
        }

        public Task<ConnectionStatus> GetConnectionStatusAsync()
        {
            PluginLogger.Log(LoggingLevel.Debug, "GetConnectionStatusAsync()");
            return Task.FromResult(connectionStatus);
        }

        public async Task<List<InterfaceTypes>> GetPluginFeaturesAsync()
        {
            PluginLogger.Log(LoggingLevel.Debug, "GetPluginFeaturesAsync()");
            return await InterfaceService.GetTypesAsync(this);
        }

        public ISettingsService GetSettingsService()
        {
            return settingsService;
        }

        public void SetLogService(ILogService logService)
        {
            PluginLogger.SetLogService(logService);
        }

        private void OnConnectionStatusChanged(ConnectionStatus status)
        {
            // A repeated status neither logs nor raises the event; a second InitAsync call, for
            // example, stays silent.
            if (status == connectionStatus) return;
            PluginLogger.Log(LoggingLevel.Info, "Connection status changed to: " + status);
            connectionStatus = status;
            ConnectionStatusChanged?.Invoke(status);
        }
    }
}
