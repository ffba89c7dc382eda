/*
 * Reports that a device stayed busy past a wait timeout; the two-string constructor puts type and
 * ID into both the message and the public fields, which stay empty strings with the parameterless
 * constructor.
 */
using System;

namespace MelriVik.NAV.Exceptions
{
    public class LockTimeoutException : Exception
    {
        public string DeviceID = "";
        public string DeviceType = "";
        public LockTimeoutException() : base("The device is busy and could not be used within the given timeout. Please try again.")
        {}

        public LockTimeoutException(string deviceType, string deviceID)
            : base("The " + deviceType + " [" + deviceID + "] is busy and could not be used within the given timeout. Please try again.")
        {
            DeviceType = deviceType;
            DeviceID = deviceID;
        }
    }
}
