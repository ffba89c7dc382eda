using MelveDex.Core;
using MelveDex.Domain;

namespace MelveDex.Plugin.Nets.Standard
{
    /// <summary>
    /// Singleton class, handling all logging in the plugin
    /// </summary>
    internal class PluginLogger
    {
        private readonly Logger logger;
        private static readonly PluginLogger pluginLogger = new PluginLogger();

        /// <summary>
        /// Constructor
        /// </summary>
        public PluginLogger()
        {
            this.logger = new Logger();
        }

        /// <summary>
        /// Setting ILogService in the logging handle inside this plugin
        /// Since nothing can be written until this method is called, you should call this one of the first things you do
        /// </summary>
        public static void SetLogService(ILogService logService)
        {
            pluginLogger.logger.SetLogService(logService);
        }

        /// <summary>
        /// Writing log
        /// </summary>
        /// <param name="loggingLevel">Enum LoggingLevel</param>
        /// <param name="message">Log message</param>
        public static void Log(LoggingLevel loggingLevel, string message)
        {
            pluginLogger.logger.Log(loggingLevel, message);
        }

        /// <summary>
        /// Getting the main log handle from the plugin
        /// </summary>
        /// <returns>(Plugin) logger</returns>
        public static Logger GetLogHandle()
        {
            return pluginLogger.logger;
        }
    }
}
