using MelveDex.Domain;

namespace MelveDex.Core
{
    /// <summary>
    /// A plug-in's logger: it hands each message to the log service that the host set, and drops messages while none
    /// is set (plug-ins log from their constructors, before the host hands one in).
    /// </summary>
    public class Logger
    {
        private ILogService _logService;

        public void SetLogService(ILogService logService) => _logService = logService;

        public void Log(LoggingLevel level, string message) => _logService?.Log(level, message);
    }
}
