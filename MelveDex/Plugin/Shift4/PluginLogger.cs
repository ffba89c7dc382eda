using MelveDex.Core;
using MelveDex.Domain;

namespace MelveDex.Plugin.Shift4
{
    /// <summary>
    /// Single process-wide logger, so static request and response code can log without being passed
    /// a logger instance.
    /// </summary>
    class PluginLogger
    {
        // Temporarily using a static logger so that we can have logging
        // in all the static response and request classes
        private static readonly PluginLogger pluginLogger = new PluginLogger();
        private readonly Logger logger;


        public PluginLogger()
        {
            logger = new Logger();
        }

        /// <summary>
        /// Until this is called, messages go to a Logger with no log service set. What happens to
        /// them then depends on Logger.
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
        /// Returns the shared Logger so validation services can write to the same log service.
        /// </summary>
        public static Logger GetLogHandle()
        {
            return pluginLogger.logger;
        }
    }
}
