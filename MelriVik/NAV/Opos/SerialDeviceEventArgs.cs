/*
 * Base event data for serial input that pairs the device ID with the received text. Both stay
 * settable, and the key lock and Dallas key event types build on it.
 */
using System;

namespace MelriVik.NAV.Opos
{
    public class SerialDeviceEventArgs : EventArgs
    {
        public SerialDeviceEventArgs(string deviceID, string inputData)
        {
            Data = inputData;
            DeviceID = deviceID;
        }

        public string Data { get; set; }
        public string DeviceID { get; set; }
    }
}
