/*
 * Routes plugin logging through one static instance whose Logger is created once. SetLogService
 * attaches the engine's log service to that Logger, and GetLogHandle hands the same Logger to
 * callers that need it directly.
 */
using MelveDex.Core;
using MelveDex.Domain;

namespace MelveDex.Plugin.Transbank.Standard
{
    /// <summary>
    /// Plugin implementation of the logger, giving access to the engine's logging service.
    /// </summary>
    class PluginLogger
    {
        /// <summary>
        /// Created at type initialization and shared by every static member.
        /// </summary>
        private static PluginLogger pluginLogger = new PluginLogger();

        private Logger logger;

        public PluginLogger()
        {
            logger = new Logger();
        }

        public static void SetLogService(ILogService logService)
        {
            pluginLogger.logger.SetLogService(logService);
        }

        public static void Log(LoggingLevel loggingLevel, string message)
        {
            pluginLogger.logger.Log(loggingLevel, message);
        }

        public static Logger GetLogHandle()
        {
            return pluginLogger.logger;
        }
    }
}
