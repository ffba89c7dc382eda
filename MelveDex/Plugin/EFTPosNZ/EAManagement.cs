/*
 * Runs one terminal connection per id. The constructor builds settings, the DAL and a local store
 * under a shared key. InitAsync checks reachability by connecting, sending a ping request, reading
 * the poll reply and closing. The outcome is kept in connectionStatus, and every change goes
 * through OnConnectionStatusChanged, so subscribers hear of each change once. GetEFT and
 * GetPrinterService hand this instance to the objects they create.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MelveDex.Core;
using MelveDex.Domain;
using MelveDex.Domain.EFT;
using MelveDex.Domain.ExternalAccessoryManagement;

namespace MelveDex.Plugin.EFTPosNZ
{
    /// <summary>
    /// Settings and local store are keyed by "MelveDex.Plugin.EFTPosNZ-" plus the id, so instances
    /// with different ids keep separate settings.
    /// </summary>
    public class EAManagement : IEAManagement, IPrinter
    {
        public event ConnectionStatusChanged ConnectionStatusChanged;
        
        public LocalStore LocalStore;

        private ConnectionStatus connectionStatus;
        private readonly ISettingsService settingsService;
        /// <summary>
        /// Internal, so other classes in this assembly can reach the connection helper; it is built
        /// once with this instance's settings.
        /// </summary>
        internal DAL DAL;

        public EAManagement(string id)
        {
            var uuid = "MelveDex.Plugin.EFTPosNZ-" + id;
            settingsService = Settings.CreateSettings(new SettingsService(uuid));
            DAL = new DAL(settingsService);
            LocalStore = new LocalStore(uuid);
        }

        public async Task InitAsync()
        {
            PluginLogger.Log(LoggingLevel.Trace, $"{nameof(InitAsync)}()");
            PluginLogger.Log(LoggingLevel.Trace, "Plugin: MelveDex.Plugin.EFTPosNZ");

            try
            {
                await DAL.ConnectAsync();
                string request = RequestHandler.CreatePingRequest(GetSettingsService());
                await DAL.SendAsync(request);
                var terminalAvailable = await DAL.ReceivePollAsync();
                // A busy answer only adds a warning; the status becomes Online either way.
                if (!terminalAvailable)
                {
                    PluginLogger.Log(LoggingLevel.Warning, "Terminal is busy");
                }
                
                OnConnectionStatusChanged(ConnectionStatus.Online);
            }
            catch (Exception e)
            {
                // Any exception while connecting, sending or reading sets Failed instead of
                // Online.
                OnConnectionStatusChanged(ConnectionStatus.Failed);
                PluginLogger.Log(LoggingLevel.Error, "Something failed in Init, e:\n" + e);
            }
            finally
            {
                // Runs on both paths, so InitAsync always leaves the connection closed and any
                // later exchange must connect again.
                await DAL.CloseAsync();
            }
        }

        public Task TerminateAsync()
        {
            PluginLogger.Log(LoggingLevel.Trace, $"{nameof(TerminateAsync)}()");

            try
            {
                // Only the status changes here; no connection is closed, and InitAsync has already
                // closed its own.
                OnConnectionStatusChanged(ConnectionStatus.Offline);
                return Task.CompletedTask;
            }
            catch (Exception e)
            {
                OnConnectionStatusChanged(ConnectionStatus.Offline);
                PluginLogger.Log(LoggingLevel.Warning, "Something failed in Terminate: " + e.Message);
                return Task.CompletedTask;
            }
        }

        public IEFT GetEFT()
        {
            PluginLogger.Log(LoggingLevel.Trace, $"{nameof(GetEFT)}()");

            return new EFT(this);
        }

        public Task<ConnectionStatus> GetConnectionStatusAsync()
        {
            PluginLogger.Log(LoggingLevel.Trace, $"{nameof(GetConnectionStatusAsync)}()");

            // Hands back the field's current value on a thread-pool task.
            return Task.Run(() => 
            {
                return connectionStatus;
            });
        }

        public async Task<List<InterfaceTypes>> GetPluginFeaturesAsync()
        {
            PluginLogger.Log(LoggingLevel.Trace, $"{nameof(GetPluginFeaturesAsync)}()");

            return await InterfaceService.GetTypesAsync(this);
        }

        public ISettingsService GetSettingsService()
        {
            PluginLogger.Log(LoggingLevel.Trace, "GetSettings()");

            return settingsService;
        }
        
        public void SetLogService(ILogService logService)
        {
            PluginLogger.Log(LoggingLevel.Trace, $"{nameof(SetLogService)}()");

            PluginLogger.SetLogService(logService);
        }
        
        public IPrinterService GetPrinterService()
        {
            return new PrinterService(this);
        }

        public void OnConnectionStatusChanged(ConnectionStatus status)
        {
            // Repeating the current status does nothing, so two failed InitAsync calls in a row
            // raise ConnectionStatusChanged once.
            if (status != connectionStatus)
            {
                PluginLogger.Log(LoggingLevel.Information, $"Connection status changed to: {status}");
                connectionStatus = status;
                ConnectionStatusChanged?.Invoke(status);
            }
        }
    }
}
