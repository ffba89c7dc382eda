/*
 * Signals a busy process; only a caller-supplied message constructor exists.
 */
using System;

namespace MelriVik.NAV.Exceptions
{
    public class ProcessOccupiedException : Exception
    {
        public ProcessOccupiedException(string message)
            : base(message)
        {
        }
    }
}
