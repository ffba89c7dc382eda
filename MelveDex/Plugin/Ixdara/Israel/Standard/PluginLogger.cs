/*
 * Routes all plugin logging through one static PluginLogger holding a single Core.Logger.
 * SetLogService passes the log service to that logger, Log forwards each message, and GetLogHandle
 * hands the same logger to the response validation calls.
 */
using MelveDex.Domain;

namespace MelveDex.Plugin.Ixdara.Israel.Standard
{
    class PluginLogger
    {
        private static readonly PluginLogger pluginLogger = new PluginLogger();

        readonly MelveDex.Core.Logger logger;

        public PluginLogger()
        {
            logger = new MelveDex.Core.Logger();
        }
        public static void SetLogService(ILogService logService)
        {
            pluginLogger.logger.SetLogService(logService);
        }

        public static void Log(LoggingLevel loggingLevel, string message)
        {
            pluginLogger.logger.Log(loggingLevel, message);
        }
        public static MelveDex.Core.Logger GetLogHandle()
        {
            return pluginLogger.logger;
        }

    }
}
