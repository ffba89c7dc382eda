namespace MelveDex.Domain
{
    /// <summary>
    /// Where the framework's and the plug-ins' log messages go; the program that hosts the plug-ins hands it in.
    /// </summary>
    public interface ILogService
    {
        void Log(LoggingLevel level, string message);
    }
}
