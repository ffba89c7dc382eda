/*
 * Sets up the plugin instance that the host talks to. The constructor builds a name from the given
 * id, creates a settings service filled with defaults by Settings.CreateSettings, and creates a
 * LocalStore. InitAsync then builds the DAL from those settings and that id. GetEFT hands out EFT
 * objects that reach back into this instance for DAL, LocalStore and settings, so InitAsync must
 * succeed before any EFT call that uses the DAL. Connection status lives in one field and changes
 * only through OnConnectionStatusChanged, which raises the event only on a real change.
 */
using MelveDex.Core;
using MelveDex.Plugin.Sybeno.Turkey.IDP.COM;
using MelveDex.Domain;
using MelveDex.Domain.EFT;
using MelveDex.Domain.ExternalAccessoryManagement;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MelveDex.Plugin.Sybeno.Turkey.IDP
{
    public class EAManagement : IEAManagement
    {
        /// <summary>
        /// Holds the enum's default value until the first status is reported through
        /// OnConnectionStatusChanged.
        /// </summary>
        private ConnectionStatus connectionStatus;
        private readonly ISettingsService settingsService;

        private string id;

        /// <summary>
        /// Null until InitAsync creates it; EFT dereferences it directly.
        /// </summary>
        internal DAL DAL;
        public LocalStore LocalStore;

        public event ConnectionStatusChanged ConnectionStatusChanged;

        public EAManagement(string id)
        {
            // The id is appended with no separator, so id "2" gives
            // "MelveDex.Plugin.Sybeno.Turkey.IDP2". This one name is passed to both the settings
            // service and the local store.
            string baseName = "MelveDex.Plugin.Sybeno.Turkey.IDP" + id;
            settingsService = Settings.CreateSettings(new SettingsService(baseName));
            this.id = id;
            LocalStore = new LocalStore(baseName);
        }

        #region IEAManagement

        public Task InitAsync()
        {
            PluginLogger.Log(LoggingLevel.Debug, "InitAsync()");
            PluginLogger.Log(LoggingLevel.Debug, "Plugin: Sybeno.Turkey.IDP");

            try
            {
                // If the DAL constructor throws, the field keeps its previous value and the status
                // becomes Failed. The error is only logged, so the returned task still completes
                // normally.
                DAL = new DAL(settingsService, id);
                OnConnectionStatusChanged(ConnectionStatus.Connected);

                // Task.Run(() => 0) yields a Task<int> that is returned as a plain Task, so
                // callers only await completion.
                return Task.Run(() => 0);
            }
            catch (Exception e)
            {
                PluginLogger.Log(LoggingLevel.Error, "Something failed in Init: " + e);
                OnConnectionStatusChanged(ConnectionStatus.Failed);
                return Task.Run(() => 0);
            }
        }

        public Task TerminateAsync()
        {
            PluginLogger.Log(LoggingLevel.Debug, "TerminateAsync()");

            try
            {
                // Termination only reports Disconnected. The DAL is left in place.
                OnConnectionStatusChanged(ConnectionStatus.Disconnected);
                return Task.Run(() => 0);
            }
            catch (Exception e)
            {
                OnConnectionStatusChanged(ConnectionStatus.Disconnected);
                PluginLogger.Log(LoggingLevel.Error, "Something failed in Terminate: " + e.Message);
                return Task.Run(() => 0);
            }
        }

        public IEFT GetEFT()
        {
            PluginLogger.Log(LoggingLevel.Debug, "GetEFT()");
            return new EFT(this);
        }

        public Task<ConnectionStatus> GetConnectionStatusAsync()
        {
            PluginLogger.Log(LoggingLevel.Debug, "GetConnectionStatusAsync()");

            try
            {
                // The field is read when the pool task runs, not at call time. The catch covers
                // only a failure to start that task.
                return Task.Run(() => connectionStatus);
            }
            catch (Exception e)
            {
                PluginLogger.Log(LoggingLevel.Error, "GetConnectionStatusAsync() failed: " + e.Message);
                OnConnectionStatusChanged(ConnectionStatus.Failed);
                return Task.Run(() => ConnectionStatus.Failed);
            }
        }

        public async Task<List<InterfaceTypes>> GetPluginFeaturesAsync()
        {
            PluginLogger.Log(LoggingLevel.Debug, "GetPluginFeaturesAsync()");
            return await InterfaceService.GetTypesAsync(this);
        }

        public async Task<Dictionary<EAMProperties, string>> GetPropertiesAsync()
        {
            PluginLogger.Log(LoggingLevel.Debug, "GetPropertiesAsync()");
            // Always returns an empty dictionary.
            return await Task.Run(() => new Dictionary<EAMProperties, string>());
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

        public void OnConnectionStatusChanged(ConnectionStatus status)
        {
            // Repeated reports of the same status are dropped, so reporting Connected twice raises
            // the event once.
            if (status != connectionStatus)
            {
                PluginLogger.Log(LoggingLevel.Info, "Connection status changed to: " + status.ToString());
                connectionStatus = status;
                ConnectionStatusChanged?.Invoke(status);
            }
        }
        #endregion
    }
}
