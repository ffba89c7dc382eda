/*
 * Manages one network payment terminal plugin instance. It keeps per-id settings and a DAL
 * connection, and connects using the IP address, port and timeout read from those settings. It
 * also caches a connection status and reports changes to it through ConnectionStatusChanged.
 * InitAsync connects and then closes again as a reachability check, and it logs failures instead
 * of rethrowing them. The EFT and printer services are created fresh on each call, each with a
 * reference back to this instance.
 */
using MelveDex.Core;
using MelveDex.Domain;
using MelveDex.Domain.EFT;
using MelveDex.Domain.ExternalAccessoryManagement;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using EAManagementDomain = MelveDex.Domain.ExternalAccessoryManagement;
using LanleNia.PAX.Standard.COM;

namespace MelveDex.Plugin.LanleNia.PAX.Standard
{
    public class EAManagement : IEAManagement, IPrinter
    {
        /// <summary>
        /// Starts as Unknown, so the first Connected or Disconnected report always counts as a
        /// change and raises the event.
        /// </summary>
        private ConnectionStatus connectionStatus = EAManagementDomain.ConnectionStatus.Unknown;
        private readonly ISettingsService settingsService;
        internal DAL DAL;

        public event ConnectionStatusChanged ConnectionStatusChanged;

        public EAManagement(string id)
        {
            // Each id gets its own settings store, for example id "1" uses "lanleniaPAX-1".
            settingsService = Settings.CreateSettings(new SettingsService("lanleniaPAX-" + id));
            DAL = new DAL();            
        }

        public async Task InitAsync()
        {
            PluginLogger.Log(LoggingLevel.INFO, "InitAsync()");
            PluginLogger.Log(LoggingLevel.INFO, "Plugin: [Lanlenia PAX]");

            try
            {
                await ConnectAsync();
                // The connection is closed right after it succeeds, yet the cached status stays
                // Connected because CloseAsync does not report a status.
                await DAL.CloseAsync();
            }
            catch (Exception e)
            {
                PluginLogger.Log(LoggingLevel.ERROR, e.Message);
                // ConnectAsync has usually set Disconnected already, so the guard in
                // OnConnectionStatusChanged normally suppresses a second event here.
                OnConnectionStatusChanged(EAManagementDomain.ConnectionStatus.Disconnected);
            }
        }

        internal async Task ConnectAsync()
        {
            try
            {
                await DAL.ConnectAsync(
                    settingsService.GetValueString(SettingType.IpAddress),
                    settingsService.GetValueInt(SettingType.PortNumber),
                    settingsService.GetValueInt(SettingType.Timeout));
                OnConnectionStatusChanged(EAManagementDomain.ConnectionStatus.Connected);
            }
            catch (Exception e)
            {
                // Status is updated before the rethrow, so listeners see Disconnected while the
                // caller gets an EAException with the original error as its inner exception.
                OnConnectionStatusChanged(EAManagementDomain.ConnectionStatus.Disconnected);
                PluginLogger.Log(LoggingLevel.ERROR, $"{EAException.EAErrorCode.TERMINAL_CONNECTION_ERROR}: {e.Message}");
                throw new EAException(EAException.EAErrorCode.TERMINAL_CONNECTION_ERROR, "Could not establish connection with the terminal", e);
            }
        }

        public async Task TerminateAsync()
        {
            PluginLogger.Log(LoggingLevel.INFO, "TerminateAsync()");
            // Disconnected is reported only after CloseAsync completes; if closing throws, the
            // status is left unchanged and the exception propagates.
            await DAL.CloseAsync(); 
            OnConnectionStatusChanged(EAManagementDomain.ConnectionStatus.Disconnected);
        }

        public IEFT GetEFT()
        {
            PluginLogger.Log(LoggingLevel.INFO, "GetEFT()");
            return new EFT(this);
        }

        public Task<ConnectionStatus> GetConnectionStatusAsync()
        {
            PluginLogger.Log(LoggingLevel.INFO, "GetConnectionStatusAsync()");
            // Returns the cached field only; the terminal is not queried.
            try { return Task.Run(() => (connectionStatus)); }
            catch (Exception e) { PluginLogger.Log(LoggingLevel.WARNING, "GetConnectionStatusAsync() failed: " + e.Message); OnConnectionStatusChanged(EAManagementDomain.ConnectionStatus.Disconnected); return Task.Run(() => (EAManagementDomain.ConnectionStatus.Disconnected)); }
        }

        public async Task<List<InterfaceTypes>> GetPluginFeaturesAsync()
        {
            PluginLogger.Log(LoggingLevel.INFO, "GetPluginFeaturesAsync()");
            return await InterfaceService.GetTypesAsync(this);
        }

        public ISettingsService GetSettingsService()
        {
            PluginLogger.Log(LoggingLevel.INFO, "GetSettings()");
            return settingsService;
        }

        public void SetLogService(ILogService logService)
        {
            PluginLogger.Log(LoggingLevel.INFO, "SetLogService()");
            PluginLogger.SetLogService(logService);
        }

        public IPrinterService GetPrinterService()
        {
            // A new PrinterService is built on every call, so callers should not expect one shared
            // instance.
            return new PrinterService(this);
        }

        public void OnConnectionStatusChanged(ConnectionStatus status)
        {
            // Reporting the same status twice does nothing, which prevents duplicate log lines and
            // events.
            if (status != connectionStatus)
            {
                PluginLogger.Log(LoggingLevel.DEBUG, "Connection status changed to: " + status.ToString());
                connectionStatus = status;
                ConnectionStatusChanged?.Invoke(status);
            }
        }
    }
}
