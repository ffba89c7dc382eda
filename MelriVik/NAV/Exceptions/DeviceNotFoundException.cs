/*
 * Signals a missing device; the one-string constructor takes a device ID, not a message, and
 * embeds it in the text "Device with ID … was not found".
 */
using System;

namespace MelriVik.NAV.Exceptions
{
    public class DeviceNotFoundException : Exception
    {
        public DeviceNotFoundException() : base("Device was not found.")
        {
        }

        public DeviceNotFoundException(string id)
            : base("Device with ID " + id + " was not found")
        {
        }

        public DeviceNotFoundException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }
}
