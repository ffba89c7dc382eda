/*
 * Runs the hardware station as a Windows service. OnStart calls Start, which registers an event
 * log source, loads or creates the server configuration, sets up file logging and loads device
 * configs. It then creates the HardwareStation singleton, starts two web apps on ports taken from
 * the config, and starts the station. OnStop and OnShutdown stop both web apps and then the
 * station, and report any failure to both the file log and the event log without rethrowing. The
 * event log object is created in InitializeComponent, so that must run before Start.
 */
using System;
using System.Linq;
using System.ServiceProcess;
using System.ComponentModel;
using System.Diagnostics;
using System.Reflection;

namespace MelriVik.NAV.HWST
{
    internal class HardwareStationService : ServiceBase
    {
        private const string EVENT_SOURCE_NAME = "LS Hardware Station";
        private const string EVENT_LOG_NAME = "Application";
        private IContainer components;
        private EventLog eventLog;
        private readonly HardwareStationWebApp _hwstWebApp = new HardwareStationWebApp();
        private readonly ManagementPortalWebApp _mgmtPortalWebApp = new ManagementPortalWebApp();

        public HardwareStationService() : base()
        {
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            Start();
            eventLog.WriteEntry("LS Hardware Station Service started.");
        }

        public void Start()
        {
            // Create Event viewer log to log events to.
            if (!EventLog.SourceExists(EVENT_SOURCE_NAME))
            {
                // The source is registered once per machine, so later starts skip this step.
                EventLog.CreateEventSource(EVENT_SOURCE_NAME, EVENT_LOG_NAME);
            }
            eventLog.Source = EVENT_SOURCE_NAME;
            eventLog.Log = EVENT_LOG_NAME;

            // Init service and log.
            ServerConfig serverConfig;
            bool firstStart = false;
            ConfigFileIO configFileIO = new ConfigFileIO(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\MelriVik\\LS Hardware Station");
            // Any exception from reading, not only a missing file, falls back to a default
            // configuration that is then saved.
            try
            {
                serverConfig = configFileIO.GetServerConfig();      // Try to read configuration from file.
            }
            catch (Exception)
            {
                firstStart = true;
                serverConfig = new ServerConfig();                  // No config file found, creating new file with default configuration.
                configFileIO.SetServerConfig(serverConfig);
            }

            // Logging can only be configured once the config is known, so the first-start message
            // is written below rather than inside the catch.
            Log.SetLogger(serverConfig.LogPath);
            Log.SetLogHeader(serverConfig, GetType().Assembly.GetName().Version.ToString(), DateTime.Now);
            Log.SetLogLevel(serverConfig.LogLevel);
            Log.SetMaxFiles(serverConfig.MaxLogFilesToKeep);
            Log.Instance.Debug("Starting LS Hardware Station.");
            configFileIO.LoadDeviceConfigs();

            if (firstStart)
            {
                Log.Instance.Debug("Could not load server config, creating new config with default values.");
            }

            // On any failure the error is logged, ExitCode is set to a nonzero value and the
            // exception is rethrown, so the service start fails.
            try
            {
                HardwareStation.SetInstance(configFileIO, false);
                StartWebApps(serverConfig);      // Start web hosts.
                HardwareStation.Instance.Start(serverConfig.LoadVirtualStation);
            }
            catch (Exception ex)
            {
                Log.Instance.Error(ex);
                ExitCode = 1064;
                throw;
            }
        }

        protected override void OnStop()
        {
            try
            {
                Log.Instance.Debug("Stopping LS Hardware Station.");
                _hwstWebApp.Stop();
                _mgmtPortalWebApp.Stop();
                HardwareStation.Instance.Stop();
                eventLog.WriteEntry("LS Hardware Station Service stopped.");
            }
            catch (Exception ex)
            {
                Log.Instance.Error(ex);
                eventLog.WriteEntry(ex.Message, EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// Runs the same steps as OnStop when the machine shuts down.
        /// </summary>
        protected override void OnShutdown()
        {
            try
            {
                Log.Instance.Debug("Stopping LS Hardware Station.");
                _hwstWebApp.Stop();
                _mgmtPortalWebApp.Stop();
                HardwareStation.Instance.Stop();
                eventLog.WriteEntry("LS Hardware Station Service stopped.");
            }
            catch (Exception ex)
            {
                Log.Instance.Error(ex);
                eventLog.WriteEntry(ex.Message, EventLogEntryType.Error);
            }
        }

        public void StartWebApps(ServerConfig config)
        {
            Log.Instance.Debug("");
            string baseUri = "http" + (config.HTTPS ? "s" : "") + "://" + config.Hostname + ":";
            _hwstWebApp.Start(baseUri + config.HardwareStationPort, config.IPBlacklist, config.IPWhitelist, config.Language);
            _mgmtPortalWebApp.Start(baseUri + config.ManagementPortalPort, config.IPBlacklist, config.IPWhitelist, config.Language);
        } 

        protected override void Dispose(bool disposing)
        {
            // components is only disposed when called from Dispose() rather than from a finalizer.
            if (disposing && components != null) { components.Dispose(); }
            base.Dispose(disposing);
        }

        /// <summary>
        /// ServiceName must match the name the service is installed under.
        /// </summary>
        private void InitializeComponent()
        {
            eventLog = new EventLog();
            components = new Container();
            ServiceName = "LSHardwareStationService";
        }
    }
}
