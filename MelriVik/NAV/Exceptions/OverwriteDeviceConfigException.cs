/*
 * Signals a refused attempt to overwrite another device's configuration; callers keep the default
 * text or supply their own message, optionally wrapping an inner exception.
 */
using System;

namespace MelriVik.NAV.Exceptions
{
    public class OverwriteDeviceConfigException : Exception
    {
        public OverwriteDeviceConfigException()
            : base("Overwriting another device config is not allowed.")
        {
        }

        public OverwriteDeviceConfigException(string message)
            : base(message)
        {
        }

        public OverwriteDeviceConfigException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }
}
