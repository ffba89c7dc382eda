using MelveDex.Domain;
using NLog;

namespace MelriVik.Pay
{
    /// <summary>
    /// Hands the payment framework's log messages to the EFT device's NLog logger, at the level of the same rank
    /// (trace, debug, info, warning, error, critical).
    /// </summary>
    public class EFTLogService : ILogService
    {
        private readonly Logger _logger;

        public EFTLogService(Logger logger)
        {
            _logger = logger;
        }

        public void Log(LoggingLevel level, string message) => _logger.Log(LogLevel.FromOrdinal((int)level), message);
    }
}
