/*
 * Routes all plugin logging through one Logger held by a static instance. Static Log calls
 * therefore write to whichever service SetLogService last installed.
 */
using MelveDex.Core;
using MelveDex.Domain;

namespace MelveDex.Plugin.Ixdara.UK.Standard
{
    internal class PluginLogger
    {
        private readonly Logger logger;

        private static readonly PluginLogger pluginLogger = new PluginLogger();

        public PluginLogger()
        {
            this.logger = new Logger();
        }

        public static void SetLogService(ILogService logService)
        {
            PluginLogger.pluginLogger.logger.SetLogService(logService);
        }

        public static void Log(LoggingLevel loggingLevel, string message)
        {
            PluginLogger.pluginLogger.logger.Log(loggingLevel, message);
        }

        /// <summary>
        /// EFT passes this shared Logger to transaction-response validation.
        /// </summary>
        public static Logger GetLogHandle()
        {
            return PluginLogger.pluginLogger.logger;
        }
    }
}
