/*
 * Plugin entry point for one payment terminal. It holds that terminal's settings, a DAL connection
 * shared with the services it creates, and the last known connection status. ConnectAsync opens a
 * socket to the address and main port from settings and reports the outcome only through
 * OnConnectionStatusChanged. That method raises ConnectionStatusChanged only when the status
 * really changes. InitAsync uses a connect as a reachability probe and closes it straight away.
 * PrinterService opens and closes the connection around each reprint.
 */
using MelveDex.Domain;
using MelveDex.Domain.ExternalAccessoryManagement;
using MelveDex.Domain.EFT;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MelveDex.Core;

namespace MelveDex.Plugin.LanleNia.Standard
{
    public class EAManagement : IEAManagement, IPrinter
    {
        private readonly ISettingsService settingsService;

        internal DAL DAL;
        public event ConnectionStatusChanged ConnectionStatusChanged;

        /// <summary>
        /// Starts as Unknown, so the first status reported after construction raises the event,
        /// whether the connect succeeded or failed.
        /// </summary>
        protected ConnectionStatus connectionStatus = ConnectionStatus.Unknown;

        public EAManagement(string id)
        {
            // Each id gets its own settings store, prefixed "lanlenia-".
            settingsService = Settings.CreateSettings(new SettingsService("lanlenia-" + id));
            DAL = new DAL();
        }

        public async Task InitAsync()
        {
            PluginLogger.Log(LoggingLevel.Info, "InitAsync()");
            await ConnectAsync();               // Try connecting to see if terminal is on line
            // The socket is not kept open. Later operations, such as PrinterService.PrintAsync,
            // reconnect through ConnectAsync when they need it.
            await DAL.CloseAsync();
        }

        internal async Task ConnectAsync()
        {
            // A failed connect does not throw. The caller learns of it only through the change to
            // Disconnected.
            if (await DAL.ConnectAsync(settingsService.GetValueString(SettingType.Address), settingsService.GetValueInt(SettingType.MainPort)))
            {
                OnConnectionStatusChanged(ConnectionStatus.Connected);
                return;
            }
            OnConnectionStatusChanged(ConnectionStatus.Disconnected);
        }

        internal async Task CloseConnection()
        {
            await DAL.CloseAsync();
        }

        /// <summary>
        /// Returns the status cached from the last connect attempt and does not contact the
        /// terminal.
        /// </summary>
        public async Task<ConnectionStatus> GetConnectionStatusAsync()
        {
            PluginLogger.Log(LoggingLevel.Info, "GetConnectionStatusAsync()");
            return await Task.Run(() =>
            {
                return connectionStatus;
            });
        }

        public IEFT GetEFT()
        {
            return new EFT(this);
        }

        public async Task<List<InterfaceTypes>> GetPluginFeaturesAsync()
        {
            PluginLogger.Log(LoggingLevel.Info, "GetPluginFeaturesAsync()");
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

        public async Task TerminateAsync()
        {
            PluginLogger.Log(LoggingLevel.Info, "TerminateAsync()");
            await DAL.CloseAsync();
        }

        /// <summary>
        /// Repeated reports of the same status are dropped, so subscribers see only transitions.
        /// </summary>
        public void OnConnectionStatusChanged(ConnectionStatus status)
        {
            if (status != connectionStatus)
            {
                PluginLogger.Log(LoggingLevel.Debug, "Connection status changed to: " + status.ToString());
                connectionStatus = status;
                ConnectionStatusChanged?.Invoke(status);
            }
        }

        /// <summary>
        /// Each call builds a new PrinterService that uses this instance's DAL, so its connects
        /// replace the socket that DAL holds.
        /// </summary>
        public IPrinterService GetPrinterService()
        {
            return new PrinterService(DAL, this);
        }
    }
}
