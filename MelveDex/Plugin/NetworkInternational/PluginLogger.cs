/*
 * Routes all logging of the plug-in through one Logger: a single static PluginLogger instance
 * holds it, and every static method forwards to that instance's logger.
 */
using MelveDex.Core;
using MelveDex.Domain;

namespace MelveDex.Plugin.NetworkInternational
{
    class PluginLogger
    {
        private readonly Logger logger;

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

        /// <summary>
        /// Created when the class is first used, before any static method runs.
        /// </summary>
        private static readonly PluginLogger pluginLogger = new PluginLogger();
    }
}
