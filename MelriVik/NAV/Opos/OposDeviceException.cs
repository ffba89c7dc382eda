/*
 * Carries an OPOS device failure along with the device's identity and error codes, copied from the
 * device when the exception is built.
 */
using System;

namespace MelriVik.NAV.Opos
{
    public class OposDeviceException : Exception
    {
        public string DeviceID = "";
        public string DeviceType = "";
        public string DeviceName = "";
        public int ErrorCode;
        public int ErrorCodeExtended;
        public Exception ExtendedException;

        public OposDeviceException() : base("Opos device exception")
        {}

        public OposDeviceException(string message) : base(message)
        {}

        /// <summary>
        /// The message joins GetLastErrorInfo and GetLastError with no separator, and the fields
        /// are read at construction, so they keep the device's state of that moment.
        /// </summary>
        public OposDeviceException(IOposDevice device) : base(device.GetLastErrorInfo() + device.GetLastError())
        {
            DeviceID = device.GetDeviceID();
            DeviceType = device.GetDeviceType();
            DeviceName = device.GetDeviceName();
            ErrorCode = device.GetLastErrorNo();
            ErrorCodeExtended = device.GetLastErrorExtendedNo();
        }

        /// <summary>
        /// Stores ex in ExtendedException rather than passing it to the base, so InnerException
        /// stays null for this form.
        /// </summary>
        public OposDeviceException(IOposDevice device, Exception ex) : this(device)
        {
            ExtendedException = ex;
        }
    }
}
