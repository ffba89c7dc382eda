using MelveDex.Core;
using MelveDex.Domain;

namespace MelveDex.Plugin.LorsaDex.PAX
{
    /// <summary>
    /// One static logger for the plug-in; with no log service set, messages are dropped.
    /// </summary>
    class PluginLogger
    {
        static readonly Logger logger = new Logger();

        public static void Log(LoggingLevel loggingLevel, string message)
        {
            logger.Log(loggingLevel, message);
        }
    }
}
