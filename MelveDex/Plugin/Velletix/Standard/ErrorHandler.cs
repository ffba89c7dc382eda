using System;
using MelveDex.Domain;

namespace MelveDex.Plugin.Velletix.Standard
{
    /// <summary>
    /// Logs an error that a management call does not pass on to its caller.
    /// </summary>
    internal static class ErrorHandler
    {
        internal static void ProcessException(Exception e, string method)
        {
            PluginLogger.Log(LoggingLevel.Error, $"Error in {method}: {e}");
        }
    }
}
