/*
 * Gives the plugin one process-wide Logger through static methods, so SetLogService configures the
 * same instance that Log writes to and that GetLogHandle hands to the validation service.
 */
using MelveDex.Core;
using MelveDex.Domain;

namespace MelveDex.Plugin.SytaRen.Standard
{
    class PluginLogger 
    {
        static readonly PluginLogger pluginLogger = new PluginLogger();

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
    }
}
