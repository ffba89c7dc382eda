/*
 * Gives the Baxi plug-in one shared Logger behind static methods. SetLogService routes it to the
 * host's log service, and GetLogHandle hands that same Logger to code that needs it directly.
 */
using MelveDex.Core;
using MelveDex.Domain;

namespace MelveDex.Plugin.Nets.Baxi
{
    internal class PluginLogger
    {
        #region Fields

        /// <summary>
        /// Built when the type loads, so every static call uses this one instance.
        /// </summary>
        private static readonly PluginLogger pluginLogger = new PluginLogger();
        private readonly Logger logger;

        #endregion

        #region Constructors

        public PluginLogger()
        {
            this.logger = new Logger();
        }

        #endregion

        #region Public methods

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
		#endregion
	}
}
