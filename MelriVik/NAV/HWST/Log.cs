/*
 * Holds the process-wide NLog logger and adjusts the loaded NLog configuration at runtime: the
 * minimum level of matching rules, the archive count of two file targets, and a startup header.
 * SetLogger, SetTestMode or the Instance setter has to run first, because the Instance getter and
 * the other setters use the stored logger. The setters throw if LogManager.Configuration is not
 * loaded. SetLogHeader publishes its text through the global diagnostics context and a separate
 * "header" logger. GetCurrentLog reads back the file that the "logfilehwst" target would write to
 * now.
 */
using System;
using System.IO;
using System.Text;
using NLog;
using MelriVik.NAV.Opos;
using NLog.Targets;
using NLog.Config;

namespace MelriVik.NAV.HWST
{
    public static class Log
    {
        private static Logger _logger;
        public static readonly object PrintLock = new object();

        /// <summary>
        /// Stays at the enum's default value until SetLogLevel runs.
        /// </summary>
        public static ServerConfig.ServerLogLevel MinLogLevel { get; private set; }

        public static Logger Instance
        {
            // Throws until a logger has been stored, rather than returning null to callers.
            get { if (_logger == null) { throw new Exception("Logger is not set. Unable to continue."); } return _logger; }
            set { _logger = value; }
        }

        public static void SetLogger(string path)
        {
            if (LogManager.Configuration == null) { throw new Exception("Logging configuration is missing. Unable to continue."); }
            _logger = LogManager.GetLogger("hwst");
            if (_logger == null) { throw new Exception("Failed to create logger. Unable to continue."); }
            // Set directory for logger and create logger handle.
            GlobalDiagnosticsContext.Set("logDir", path);
            _logger.Debug("Logger successfully initialized.");
        }

        public static void SetLogLevel(ServerConfig.ServerLogLevel logLevel)
        {
            if (LogManager.Configuration == null) { throw new Exception("Logging configuration is missing. Unable to continue."); }
            // Find all target rules associated with LSHWST.
            foreach (LoggingRule rule in LogManager.Configuration.LoggingRules)
            {
                // Update logging level on all loggers.
                if (rule.LoggerNamePattern == "hwst" || rule.LoggerNamePattern == "*")
                {
                    // Clear logging levels already set.
                    rule.SetLoggingLevels(LogLevel.FromOrdinal((int)logLevel), LogLevel.Fatal);
                }
            }
            // Apply settings.
            LogManager.ReconfigExistingLoggers();
            // Already obtained loggers keep their old filters until ReconfigExistingLoggers runs.
            MinLogLevel = logLevel;
            // Logged at the new minimum level, so this message always passes the new filter.
            _logger.Log(LogLevel.FromOrdinal((int)logLevel), String.Format("Minimum log level set to {0}", logLevel));
        }

        public static void SetMaxFiles(int files)
        {
            if (LogManager.Configuration == null) { throw new Exception("Logging configuration is missing. Unable to continue."); }
            if (files < 1) { throw new Exception("Max log files to keep can not be less than 1"); }
            FileTarget hwstTarget = LogManager.Configuration.FindTargetByName<FileTarget>("logfilehwst");
            FileTarget eftTarget = LogManager.Configuration.FindTargetByName<FileTarget>("logfileeft");
            // Both targets are checked before either is changed, so a missing target leaves both
            // archive counts as they were.
            if (hwstTarget == null) { throw new Exception("HWST target not found. Unable to continue"); }
            if (eftTarget == null) { throw new Exception("EFT target not found. Unable to continue"); }
            hwstTarget.MaxArchiveFiles = files;
            eftTarget.MaxArchiveFiles = files;
            _logger.Info(String.Format("Max log files to keep set to {0}", files));
        }

        public static void SetLogHeader(ServerConfig serverConfig, string version, DateTime startTime)
        {
            // A null or empty version keeps the value from an earlier call, so later calls to the
            // one-argument overload still show it.
            _version = !String.IsNullOrEmpty(version) ? version : _version;
            _startTime = startTime;
            SetLogHeader(serverConfig);
        }

        public static void SetLogHeader(ServerConfig serverConfig)
        {
            if (LogManager.Configuration == null) { throw new Exception("Logging configuration is missing. Unable to continue."); }

            StringBuilder header = new StringBuilder();
            header.Append(_hashString);
            // If the three-argument overload never ran, this shows DateTime.MinValue, and the
            // version shows as empty.
            header.Append(String.Format(" LS Hardware Station start time: {0}\n", _startTime));
            header.Append(" Version:                        " + _version + "\n");
            header.Append(" Log path:                       " + serverConfig.LogPath + "\n");
            header.Append(String.Format(" Log level:                      {0}\n", serverConfig.LogLevel));
            header.Append(String.Format(" Max log files to keep:          {0}\n", serverConfig.MaxLogFilesToKeep));
            header.Append(" Language:                       " + serverConfig.Language + "\n");
            header.Append(" HTTPS enabled:                  " + (serverConfig.HTTPS ? "Yes" : "No") + "\n");
            header.Append(" Virtual devices enabled:        " + (serverConfig.LoadVirtualStation ? "Yes" : "No") + "\n");
            header.Append(" Blacklisted IP addresses:       " + (string.IsNullOrEmpty(serverConfig.IPBlacklist) ? "None" : serverConfig.IPBlacklist) + "\n");
            header.Append(" Whitelisted IP addresses:       " + (string.IsNullOrEmpty(serverConfig.IPWhitelist) ? "None" : serverConfig.IPWhitelist) + "\n");
            header.Append(String.Format(" LS Hardware Station url:        http{0}://{1}:{2}\n", serverConfig.HTTPS ? "s" : "", serverConfig.Hostname, serverConfig.HardwareStationPort));
            header.Append(String.Format(" LS Management Portal url:       http{0}://{1}:{2}\n\n", serverConfig.HTTPS ? "s" : "", serverConfig.Hostname, serverConfig.ManagementPortalPort));
            header.Append(" The values displayed here reflect the settings when LS Hardware Station was last started.\n");
            header.Append(_hashString);
            // Stored under "header" for layouts to read, in addition to being written once below.
            GlobalDiagnosticsContext.Set("header", header.ToString());
            // In test mode the header is only stored, not written.
            if (_logger.Name != "test")
            {
                LogManager.GetLogger("header").Info(header);
            }
        }

        public static void SetTestMode()
        {
            if (LogManager.Configuration == null) { throw new Exception("Logging configuration is missing. Unable to continue."); }

            // The name "test" is what SetLogHeader checks to skip writing the header.
            _logger = LogManager.GetLogger("test");
            if (_logger == null) { throw new Exception("Failed to create logger. Unable to continue."); }
        }

        public static string GetCurrentLog()
        {
            FileTarget target = (FileTarget)LogManager.Configuration.FindTargetByName("logfilehwst");
            // Rendering with the current time resolves a date-based file name to the file being
            // written now.
            var logFilePath = target.FileName.Render(new LogEventInfo { TimeStamp = DateTime.Now });

            if (!File.Exists(logFilePath)) { throw new Exception("Log file does not exist."); }

            // Returns the whole file as one string.
            return File.ReadAllText(logFilePath);
        }

        // Variables and constants.
        private static string _version;
        private static DateTime _startTime;
        /// <summary>
        /// Separator line written before and after the header.
        /// </summary>
        private static string _hashString = "===========================================================================================\n";
    }
}
