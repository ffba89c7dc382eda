/*
 * Manages the connection to the external accessory for one plugin instance. The constructor builds
 * a settings store named from the given id. InitAsync creates and opens a DAL from those settings,
 * and TerminateAsync closes and drops it. The connection state sits in one field that only
 * OnConnectionStatusChanged writes, and that method raises ConnectionStatusChanged only when the
 * value actually differs. GetEFT hands each caller an EFT wrapper bound to this instance, through
 * which the internal DAL field is reachable.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MelveDex.Domain;
using MelveDex.Domain.EFT;
using MelveDex.Domain.ExternalAccessoryManagement;
using MelveDex.Core;

namespace MelveDex.Plugin.Transbank.Standard
{
    public class EAManagement : IEAManagement
    {
        /// <summary>
        /// Starts as NOT_CONNECTED and is what GetConnectionStatusAsync reports.
        /// </summary>
        private ConnectionStatus connectionStatus;
        private ISettingsService settingsService;

        /// <summary>
        /// Null means not initialized yet, terminated, or cleared after an exception in InitAsync.
        /// </summary>
        internal DAL DAL;

        public event ConnectionStatusChanged ConnectionStatusChanged;

        public EAManagement(string id)
        {
            connectionStatus = ConnectionStatus.NOT_CONNECTED;
            // The store name includes the id, so instances built with different ids get separate
            // settings.
            settingsService = Settings.CreateSettings(new SettingsService(" MelveDex.Plugin.Transbank.Standard-" + id));
        }

        #region public methods
        public Task InitAsync()
        {
            PluginLogger.Log(LoggingLevel.INFO, "InitAsync()");
            PluginLogger.Log(LoggingLevel.INFO, "Plugin: MelveDex.Plugin.Transbank.Standard");
            try
            {
                // A second InitAsync while a DAL exists only logs, and leaves both the DAL and the
                // status unchanged.
                if (DAL == null)
                {
                    PluginLogger.Log(LoggingLevel.DEBUG, "Initializing plugin");

                    DAL = new DAL(settingsService);

                    // The DAL is kept even when Open returns false, so later InitAsync calls skip
                    // setup until TerminateAsync clears it; status becomes ERROR in that case.
                    if (DAL.Open())
                    {
                        OnConnectionStatusChanged(ConnectionStatus.CONNECTED);
                    }
                    else
                    {
                        OnConnectionStatusChanged(ConnectionStatus.ERROR);
                    }
                }
                else
                {
                    PluginLogger.Log(LoggingLevel.DEBUG, "Plugin already initialized");
                }

                return Task.CompletedTask;
            }
            catch (Exception e)
            {
                PluginLogger.Log(LoggingLevel.ERROR, "Something failed in Init: " + e);
                // Clearing the DAL here lets the next InitAsync build a fresh one.
                DAL = null;
                OnConnectionStatusChanged(ConnectionStatus.ERROR);
                // Exceptions are not rethrown, so the returned task always completes; callers see
                // failure only through the status and event.
                return Task.CompletedTask;
            }
        }

        public Task TerminateAsync()
        {
            PluginLogger.Log(LoggingLevel.INFO, "TerminateAsync()");
            try
            {
                DAL?.Close();
                DAL = null;

                // Reached only after a successful Close, leaving DAL null and the status
                // NOT_CONNECTED.
                OnConnectionStatusChanged(ConnectionStatus.NOT_CONNECTED);
                return Task.CompletedTask;
            }
            catch (Exception e)
            {
                OnConnectionStatusChanged(ConnectionStatus.NOT_CONNECTED);
                PluginLogger.Log(LoggingLevel.ERROR, "Something failed in Terminate: " + e);
                return Task.CompletedTask;
            }
        }

        public IEFT GetEFT()
        {
            PluginLogger.Log(LoggingLevel.INFO, "GetEFT()");

            // Each call creates a new wrapper; none is cached.
            return new EFT(this);
        }

        public Task<ConnectionStatus> GetConnectionStatusAsync()
        {
            PluginLogger.Log(LoggingLevel.INFO, "GetConnectionStatusAsync()");
            try
            {
                // Returns the field's value as read when the task runs.
                return Task.Run(() =>
                {
                    return connectionStatus;
                });
            }
            catch (Exception e)
            {
                PluginLogger.Log(LoggingLevel.ERROR, "GetConnectionStatusAsync() failed: " + e);
                OnConnectionStatusChanged(ConnectionStatus.ERROR);
                return Task.Run(() => { return ConnectionStatus.ERROR; });
            }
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

        /// <summary>
        /// For example, CONNECTED followed by CONNECTED does nothing, while CONNECTED followed by
        /// ERROR stores ERROR and then notifies subscribers.
        /// </summary>
        public void OnConnectionStatusChanged(ConnectionStatus status)
        {
            if (status != connectionStatus)
            {
                PluginLogger.Log(LoggingLevel.TRACE, "Connection status changed to: " + status.ToString());

                connectionStatus = status;
                ConnectionStatusChanged?.Invoke(status);
            }
        }
        #endregion
    }
}
