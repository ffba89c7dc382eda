using System;
using System.Linq;
using NLog;
using NLog.Config;
using NLog.Layouts;
using NLog.Targets;

namespace MelriVik.NAV
{
    public static class Log
    {
        static Logger _logger;
        /// <summary>
        /// Created on first use, under the common application data folder.
        /// </summary>
        public static Logger Instance //This is the way where any class can get the logger instance to do logging. 
        {
            get
            {
                if (_logger == null)
                {
                    var commonAppDataPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                    SetLogger(commonAppDataPath + @"\MelriVik\LS Hardware Station\hwstlog");
                }
                return _logger;
            }
            set { _logger = value; }
        }

        /// <summary>
        /// Throws if NLog has no configuration loaded. It sets the logDir layout variable after the
        /// logger is created.
        /// </summary>
        public static void SetLogger(string path)
        {
            if (LogManager.Configuration == null) // Check settings
                throw new Exception("Device Manager logging configuration is missing. Unable to continue."); ;

            _logger = LogManager.GetLogger("hwst"); // Make the logger, with the name from the rule

            if (_logger == null) // Verify that it works
                throw new Exception("Failed to create Device Manager logger. Unable to continue."); ;

            LogManager.Configuration.Variables["logDir"] = path;
        }

        /// <summary>
        /// Switches to the "test" logger. logDir is not changed.
        /// </summary>
        public static void SetTestMode()
        {
            if (LogManager.Configuration == null) // Check settings
                throw new Exception("Device Manager logging configuration is missing. Unable to continue."); ;

            _logger = LogManager.GetLogger("test"); // Make the logger, with the name from the rule

            if (_logger == null) // Verify that it works
                throw new Exception("Failed to create Device Manager logger. Unable to continue."); ;
        }
    }
}
