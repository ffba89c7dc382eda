/*
 * Event data for a Dallas key read, carrying the serial device ID and input string unchanged.
 */
using System.Net.Sockets;
using System.IO.Ports;
using System.ServiceModel;

using MelriVik.NAV.Opos;

namespace MelriVik.NAV.Opos
{
    public class DallasKeyEventArgs : SerialDeviceEventArgs
    {
        public DallasKeyEventArgs(string deviceID, string inputData) : base(deviceID, inputData)
        {
        }

    }
}
