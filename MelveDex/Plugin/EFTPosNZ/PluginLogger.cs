/*
 * Routes all plugin logging through one static PluginLogger that holds one Logger. SetLogService,
 * Log and GetLogHandle all act on that shared Logger, and GetLogHandle hands it to the validation
 * services.
 */
using MelveDex.Core;
using MelveDex.Domain;

namespace MelveDex.Plugin.EFTPosNZ
{
    class PluginLogger
    {
        readonly Logger logger;
        static readonly PluginLogger pluginLogger = new PluginLogger();

        /// <summary>
        /// Instances built with this public constructor get their own Logger, which the static
        /// methods never use.
        /// </summary>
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
