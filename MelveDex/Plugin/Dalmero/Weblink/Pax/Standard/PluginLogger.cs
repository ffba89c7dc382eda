using MelveDex.Domain;
using MelveDex.Core;

namespace MelveDex.Plugin.Dalmero.Weblink.Pax.Standard
{
    /// <summary>
    /// Serves as a wrapper for the MelveDex.Core.Logger class for easier interaction when logging.
    /// 
    /// Needed to be a singleton since the Logger class instance was created at each call and
    /// therefore did not maintain it settings between calls..
    /// </summary>
    class PluginLogger
    {
        readonly Logger logger;

        public PluginLogger()
        {
            logger = new Logger();
        }

        //Singelton instantiation
        static readonly PluginLogger pluginLogger = new PluginLogger();

        /// <summary>
        /// Must be called before Log; it configures the one shared Logger that every static call
        /// uses.
        /// </summary>
        public static void SetLogService(ILogService logService)
        {
            pluginLogger.logger.SetLogService(logService);
        }

        public static void Log(LoggingLevel loggingLevel, string message)
        {
            pluginLogger.logger.Log(loggingLevel, message);
        }

        /// <summary>
        /// Returns the shared Logger itself, so changes made through this handle affect all later
        /// plugin logging.
        /// </summary>
        public static Logger GetLogHandle()
        {
            return pluginLogger.logger;
        }

    }
}
