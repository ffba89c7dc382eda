using MelveDex.Core;
using MelveDex.Domain;

namespace MelveDex.Plugin.PayWorks.Standard
{
    /// <summary>
    /// One shared logger for the whole plug-in. (Missing from the plug-in's folder; written from EAManagement's calls.)
    /// </summary>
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
    }
}
