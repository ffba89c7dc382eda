using MelveDex.Core;
using MelveDex.Domain;
using MelveDex.Domain.EFT;
using MelveDex.Domain.ExternalAccessoryManagement;
using MelveDex.Plugin.NetworkInternational;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MelveDex.Plugin.NetworkInternational
{
    /// <summary>
    /// The engine's entry point for this plugin. It owns a single DAL connection, the settings and
    /// the local store, and raises connection status changes. Each operation connects on demand and
    /// closes the connection afterwards.
    /// </summary>
    public class EAManagement : IEAManagement, IExternalConfiguration
    {
        private ConnectionStatus connectionStatus;

        private readonly ISettingsService settingsService;


        internal DAL DAL;
        public LocalStore LocalStore;

        /// <summary>
        /// Read from settings on every access, so a change takes effect without recreating the
        /// instance.
        /// </summary>
        internal bool scanPED => settingsService.GetValueBool(SettingType.ScanChargeCard);

        public event ConnectionStatusChanged ConnectionStatusChanged;

        public EAManagement(string id)
        {
            // The settings service and the local store share this id, so each plugin instance
            // keeps its own settings and store.
            string logId = "MelveDex.Plugin.NetworkInternational-" + id;

            this.settingsService = Settings.CreateSettings(new SettingsService(logId));
            this.DAL = new DAL();
            this.LocalStore = new LocalStore(logId);
        }

        public async Task InitAsync()
        {
            PluginLogger.Log(LoggingLevel.Debug, "InitAsync()");
            PluginLogger.Log(LoggingLevel.Debug, "Plugin: Network International");

            try
            {
                // Opens a connection only to check the configured address, then closes it.
                // ConnectAsync has already raised the status event.
                await ConnectAsync();
                await this.DAL.CloseAsync();
            }
            catch (EngineException)
            {
                // do nothing, MyPOS will handle the expception
            }
        }

        /// <summary>
        /// Connects to the server
        /// </summary>
        /// <returns></returns>
        /// <exception cref="EAException"></exception>
        internal async Task ConnectAsync()
        {
            try
            {
                await DAL.ConnectAsync(
                    settingsService.GetValueString(SettingType.IP),
                    settingsService.GetValueInt(SettingType.Port)
                    );
                OnConnectionStatusChanged(ConnectionStatus.Connected);
            }
            catch (EngineException e)
            {
                PluginLogger.Log(LoggingLevel.Error, $"{EAException.EAErrorCode.ConnectionError}: {e.Message} - Check connection to NGPAS");
                // Engine exceptions are rethrown unchanged and leave the connection status as it
                // was.
                throw;
            }
            catch (System.Exception e)
            {
                // Any other failure marks the status FailedToConnect before being wrapped as a
                // ConnectionError.
                OnConnectionStatusChanged(ConnectionStatus.FailedToConnect);
                PluginLogger.Log(LoggingLevel.Error, $"{EAException.EAErrorCode.ConnectionError}: {e.Message} - Check connection to NGPAS");

                throw new EAException(EAException.EAErrorCode.ConnectionError, "Could not establish connection with the terminal", e);
            }
        }

        /// <summary>
        /// Updates the FW of the PED
        /// </summary>
        /// <returns></returns>
        /// <exception cref="EAException"></exception>
        public async Task UpdateAsync()
        {
            PluginLogger.Log(LoggingLevel.Debug, $"UpdateAsync()");

            try
            {
                await ConnectAsync();
                string req = RequestHandler.CreateUpdatePedRequest();

                // The reply is only logged. It is not checked for an error header.
                string res = await DAL.SendAndReceive(req);

                PluginLogger.Log(LoggingLevel.Default, res);
            }
            catch (EngineException e)
            {
                // Engine errors are logged and not rethrown. Only other exceptions reach the
                // caller, as UpdateError.
                PluginLogger.Log(LoggingLevel.Error, $"Error in UpdateAsync: {e}");
            }
            catch (System.Exception e)
            {
                PluginLogger.Log(LoggingLevel.Error, $"Error in UpdateAsync: {e}");
                throw new EAException(EAException.EAErrorCode.UpdateError, "Something whent wrong when updating the terminal", e);
            }
            finally
            {
                // Regardless of the outcome, we want to close the connection to the POS.
                await DAL.CloseAsync();
            }
            
        }

        /// <summary>
        /// Terminates any ongoing process trying to establish connection with the server. Closes eventual open sockets.
        /// </summary>
        /// <returns></returns>
        public async Task TerminateAsync()
        {
            PluginLogger.Log(LoggingLevel.Debug, $"TerminateAsync()");
            // Close connection or nothing here
            await DAL.CloseAsync();
            // Even an orderly close is reported as FailedToConnect.
            OnConnectionStatusChanged(ConnectionStatus.FailedToConnect);
        }

        /// <summary>
        /// Gets the payment processing communication with the terminal.
        /// </summary>
        /// <returns></returns>
        public IEFT GetEFT()
        {
            PluginLogger.Log(LoggingLevel.Debug, $"GetEFT()");
            // Every call returns a new EFT bound to this instance.
            return new EFT(this);
        }

        /// <summary>
        /// Gets the configured state of the terminal.
        /// </summary>
        /// <returns></returns>
        public async Task<ConnectionStatus> GetConnectionStatusAsync()
        {
            PluginLogger.Log(LoggingLevel.Debug, $"GetConnectionStatusAsync()");

            try
            {
                await ConnectAsync();
                // The reply is parsed only so that error replies throw. Any exception sets the
                // status to FailedToConnect.
                ResponseHandler.ProcessStatusResponse(await DAL.SendAndReceive(RequestHandler.CreateGetStatusRequest()));
                OnConnectionStatusChanged(ConnectionStatus.Connected);
            }
            catch (EngineException)
            {
                OnConnectionStatusChanged(ConnectionStatus.FailedToConnect);
            }
            catch (System.Exception)
            {
                OnConnectionStatusChanged(ConnectionStatus.FailedToConnect);
            }
            finally
            {
                await DAL.CloseAsync();
            }
            // Returns the status last set through OnConnectionStatusChanged, after the connection
            // has been closed.
            return connectionStatus;
        }

        /// <summary>
        /// Gets the LP Link interface implementations implemented by the plugin.
        /// </summary>
        /// <returns></returns>
        public async Task<List<InterfaceTypes>> GetPluginFeaturesAsync()
        {
            PluginLogger.Log(LoggingLevel.Debug, $"GetPluginFeaturesAsync()");

            // This will reflect over the plugin and return the InterfaceTypes enum values
            // for each interface that this plugin implements.
            return await InterfaceService.GetTypesAsync(this);
        }

        /// <summary>
        /// Fetches the SettingsService (memory) for this plugin.
        /// </summary>
        /// <returns></returns>
        public ISettingsService GetSettingsService()
        {
            PluginLogger.Log(LoggingLevel.Debug, $"GetSettings()");

            return settingsService;
        }

        /// <summary>
        /// Sets up a standard log service provided by LPLink for this plugin.
        /// </summary>
        /// <param name="logService"></param>
        public void SetLogService(ILogService logService)
        {
            PluginLogger.Log(LoggingLevel.Debug, $"SetLogService()");

            PluginLogger.SetLogService(logService);
        }

        /// <summary>
        /// Sets and sends the connection status to the POS
        /// </summary>
        /// <param name="status"></param>
        public void OnConnectionStatusChanged(ConnectionStatus status)
        {
            // The event fires only on a real change, so repeated reports of the same status raise
            // nothing.
            if (status != connectionStatus)
            {
                PluginLogger.Log(LoggingLevel.Detail, $"Connection status changed to: {status}");
                connectionStatus = status;
                ConnectionStatusChanged?.Invoke(status);
            }                        
        }
    }
}
