/*
 * Signals that a device name has no entry in the manifest; the one-string constructor embeds its
 * argument as the device name, while the two-argument form takes a full message and inner
 * exception.
 */
using System;

namespace MelriVik.NAV.Exceptions
{
    public class DeviceNotFoundInManifestException : Exception
    {
        public DeviceNotFoundInManifestException() : base("Device was not found in the Manifest.")
        {
        }

        public DeviceNotFoundInManifestException(string deviceName)
            : base("Device named " + deviceName + " was not found in the manifest.")
        {
        }

        public DeviceNotFoundInManifestException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }
}
