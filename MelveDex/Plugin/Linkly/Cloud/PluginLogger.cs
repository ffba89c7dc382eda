/*
 * Gives every class in this plugin one shared Logger through static methods, backed by a single
 * private instance. The host's log service is attached once via SetLogService, which EAManagement
 * forwards, and GetLogHandle exposes the same Logger to validation code.
 */
using MelveDex.Core;
using MelveDex.Domain;

namespace MelveDex.Plugin.Linkly.Cloud
{
    class PluginLogger
    {
        private readonly Logger logger;

        public PluginLogger()
        {
            logger = new Logger();
        }

        /// <summary>
        /// Created once per process, so all EAManagement instances share this logger and the last
        /// log service set.
        /// </summary>
        static readonly PluginLogger pluginLogger = new PluginLogger();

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
