/*
 * Routes all plugin logging through one static Logger created when the class is first used.
 * SetLogService changes where every later Log call writes, and GetLogHandle exposes that same
 * Logger.
 */
using MelveDex.Core;
using MelveDex.Domain;
namespace MelveDex.Plugin.Sybeno.Turkey.IDP
{
    class PluginLogger
    {
        private static readonly PluginLogger pluginLogger = new PluginLogger();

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
