/*
 * Connects the host's accessory-management calls to a payment terminal through a DAL object built
 * from per-instance settings. The connection state is kept in one field, and every path that
 * learns a state passes it through OnConnectionStatusChanged. That method updates the field and
 * raises the event only when the value differs. InitAsync opens the connection and starts a
 * background re-check when the terminal is not Linked. GetConnectionStatusAsync probes the link on
 * demand, and TerminateAsync closes it.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MelveDex.Core;
using MelveDex.Domain;
using MelveDex.Domain.EFT;
using MelveDex.Domain.ExternalAccessoryManagement;

namespace MelveDex.Plugin.Nets.Standard
{
    public class EAManagement : IEAManagement, IProperties
    {
        /// <summary>
        ///  Event will be triggered when the connection state has changed.
        /// </summary>
        public event ConnectionStatusChanged ConnectionStatusChanged;
        /// <summary>
        /// Because it starts at ReadyToConnect, the first Linked or Unlinked report differs from it
        /// and raises the event.
        /// </summary>
        protected ConnectionStatus connectionStatus = ConnectionStatus.ReadyToConnect;
        public ISettingsService settingsService;
        public DAL dal;

        /// <summary>
        /// Each instance keeps its own settings store keyed by id, so id "1" reads from
        /// "MelveDex.Plugin.Nets-1".
        /// </summary>
        public EAManagement(string id)
        {
            settingsService = Settings.CreateSettings(new SettingsService($"MelveDex.Plugin.Nets-{id}"));
            try
            {
                // A failure here is logged and swallowed, leaving dal null; InitAsync tries to
                // build it again before connecting.
                dal = new DAL(settingsService);
            }
            catch (Exception e)
            {
                PluginLogger.Log(LoggingLevel.Error, "Exception when initationg the DAL");
                PluginLogger.Log(LoggingLevel.Trace, e.Message);
            }
        }


        public async Task<ConnectionStatus> GetConnectionStatusAsync()
        {
            try
            {
                PluginLogger.Log(LoggingLevel.Debug, "GetConnectionStatusAsync()");

                // Whether the link is open is mapped to Linked or Unlinked, and the method returns
                // the shared field. The event fires only if that value changed since the last
                // report.
                if (await dal.IsOpenAsync())
                {
                    OnConnectionStatusChanged(ConnectionStatus.Linked);
                }
                else
                {
                    OnConnectionStatusChanged(ConnectionStatus.Unlinked);
                }
                return connectionStatus;

            }
            catch (Exception e)
            {
                // Any exception, including the NullReferenceException from a null dal, is reported
                // as Unlinked instead of being thrown to the caller.
                PluginLogger.Log(LoggingLevel.Error, "Exception when getting connection status e: " + e);
                OnConnectionStatusChanged(ConnectionStatus.Unlinked);
                return ConnectionStatus.Unlinked;

            }
        }

        public IEFT GetEFT()
        {
            PluginLogger.Log(LoggingLevel.Debug, "GetEFT()");

            // A new EFT object is built on every call, each bound to this instance and its dal.
            return new EFT(this);
        }

        public async Task<List<InterfaceTypes>> GetPluginFeaturesAsync()
        {
            PluginLogger.Log(LoggingLevel.Debug, "GetPluginFeaturesAsync()");

            return await Core.InterfaceService.GetTypesAsync(this);
        }

        public ISettingsService GetSettingsService()
        {
            PluginLogger.Log(LoggingLevel.Debug, "GetSettings()");

            return settingsService;
        }

        public async Task InitAsync()
        {
            PluginLogger.Log(LoggingLevel.Debug, "InitAsync()");
            PluginLogger.Log(LoggingLevel.Debug, "Plugin: Nets");



            try
            {
                var port = settingsService.GetValueInt(SettingType.ComPort);

                if (dal == null)
                {
                    try
                    {
                        dal = new DAL(settingsService);
                    }
                    catch
                    {
                        PluginLogger.Log(LoggingLevel.Error, "Exception when initationg the DAL");
                        // The rethrow is caught by the outer handler, which logs it; InitAsync
                        // then completes without changing the status.
                        throw;
                    }
                }
                await dal.InitializeConnection();

                // After initialization the state comes from the DAL's own terminal status rather
                // than from a fresh open check.
                OnConnectionStatusChanged(dal.GetTerminalStatus());

                if (!connectionStatus.Equals(ConnectionStatus.Linked))
                {
                    // This is not awaited, so InitAsync returns while the re-check is still
                    // running.
                    ReconnectToTerminal();
                }               
            }
            catch (System.Exception ex)
            {
                PluginLogger.Log(LoggingLevel.Error, "Unable to Initalize connection: " + ex);
            }
        }

        public void SetLogService(ILogService logService)
        {
            PluginLogger.Log(LoggingLevel.Debug, "SetLogService()");

            PluginLogger.SetLogService(logService);
        }

        public async Task TerminateAsync()
        {
            PluginLogger.Log(LoggingLevel.Debug, "TerminateAsync()");



            await Task.Run(async () =>
            {
                bool success = false;

                if (dal != null)
                {
                    // With a null dal there is nothing to close, and the task finishes at once.
                    await dal.CloseConnectionAsync();
                }

                if (success)
                {
                    OnConnectionStatusChanged(dal.GetTerminalStatus());
                }

            });

            return;

        }

        public Task<Dictionary<EAMProperties, string>> GetPropertiesAsync()
        {
            PluginLogger.Log(LoggingLevel.Info, "GetPropertiesAsync()");
            PluginLogger.Log(LoggingLevel.Warning, "GetProperties is not supported in Nets PSAM");

            // This always throws, so callers must handle EAException for this interface member.
            throw new EAException(EAException.EAErrorCode.EAMFunctionNotSupported, "GetProperties is not supported in Nets PSAM");
        }

        public async Task SetPropertyAsync(EAMProperties property, string value)
        {
            PluginLogger.Log(LoggingLevel.Debug, "SetPropertyAsync()");
            PluginLogger.Log(LoggingLevel.Info, $"Property:{property}");


            // Only DateTime is acted on; it asks the DAL to synchronise the terminal clock.
            if (property.Equals(EAMProperties.DateTime))
            {
                await dal.ClockSync();
            }
            else
            {
                // Other properties are only logged and return normally, unlike GetPropertiesAsync,
                // which throws.
                PluginLogger.Log(LoggingLevel.Warning, $"Nets PSAM does not support this property '{property}'");
            }
        }

        public void OnConnectionStatusChanged(ConnectionStatus status)
        {
            PluginLogger.Log(LoggingLevel.Debug, "OnConnectionStatusChanged()");
            // Repeated reports of the same status are ignored, so subscribers see each change
            // once.
            if (connectionStatus != status)
            {
                connectionStatus = status;
                PluginLogger.Log(LoggingLevel.Info, $"Connection status changed to {status} ");
                // Handlers run on the caller's thread, which may be a thread-pool thread when
                // called from ReconnectToTerminal.
                ConnectionStatusChanged?.Invoke(status);
            }
        }

        private void ReconnectToTerminal()
        {
            // The task is discarded, so the caller does not wait, and any exception stays inside
            // the task.
            _ = Task.Run(async () =>
              {
                  if (dal != null)
                  {
                      // The open check is awaited for its effect on the DAL; the status reported
                      // next comes from GetTerminalStatus.
                      await dal.IsOpenAsync();

                      OnConnectionStatusChanged(dal.GetTerminalStatus());
                  }

              });

        }

    }

}
