namespace MelveDex.Plugin.Moneris.Standard
{
    /// <summary>
    /// Process-wide static facade: every static method forwards to one shared instance, so all
    /// plugin code logs through a single logger.
    /// </summary>
    class PluginLogger
    {
        private readonly MelveDex.Core.Logger logger;

        private static readonly PluginLogger pluginLogger = new PluginLogger();

        public PluginLogger()
        {
            this.logger = new MelveDex.Core.Logger();
        }

        public static void SetLogService(MelveDex.Domain.ILogService logService)
        {
            // Until a log service is set here, Log calls go to whatever the fresh logger does by
            // default.
            pluginLogger.logger.SetLogService(logService);
        }

        /// <summary>
        /// Logs the specified text
        /// </summary>
        /// <param name="loggingLevel">Logging level</param>
        /// <param name="message">Message to log</param>
        public static void Log(MelveDex.Domain.LoggingLevel loggingLevel, string message)
        {
            pluginLogger.logger.Log(loggingLevel, message);
        }

        /// <summary>
        /// Retrieves the underlying logger
        /// </summary>
        /// <returns>Logger</returns>
        public static MelveDex.Core.Logger GetLogHandle()
        {
            return pluginLogger.logger;
        }
    }
}
