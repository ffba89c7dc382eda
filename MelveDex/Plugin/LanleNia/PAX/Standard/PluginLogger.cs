/*
 * Sends all plugin logging through one static Logger, so EFT code and the validation service (via
 * GetLogHandle) write to the same log; SetLogService attaches the host's log service to it.
 */
using MelveDex.Domain;
using MelveDex.Core;

namespace MelveDex.Plugin.LanleNia.PAX.Standard
{
    internal class PluginLogger
    {
        // Singleton instance of this class
        private static readonly PluginLogger pluginLogger = new PluginLogger();

        private readonly Logger logger;

        /// <summary>
        /// An instance made with this constructor gets its own Logger, which the static methods
        /// never use.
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
