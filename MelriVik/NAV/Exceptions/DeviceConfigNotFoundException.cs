/*
 * Signals that no configuration exists for a device; the one-string constructor takes a device ID,
 * not a message, and builds the text around it.
 */
using System;

namespace MelriVik.NAV.Exceptions
{
    public class DeviceConfigNotFoundException : Exception
    {
        public DeviceConfigNotFoundException() : base("Device config was not found")
        {
        }

        public DeviceConfigNotFoundException(string deviceID)
            : base("Config for " + deviceID + " was not found.")
        {
        }

        public DeviceConfigNotFoundException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }
}
