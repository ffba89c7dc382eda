using System;

namespace MelveDex.Domain
{
    /// <summary>
    /// The base of the errors that the framework and the plug-ins raise on purpose.
    /// </summary>
    public class EngineException : Exception
    {
        public EngineException(string message) : base(message) { }

        public EngineException(string message, Exception innerException) : base(message, innerException) { }
    }
}
