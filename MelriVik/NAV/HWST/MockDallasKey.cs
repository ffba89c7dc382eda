/*
 * Dallas key test double with the open, close, enable and claim behaviour of MockDevice. The
 * serial-port settings are only stored, and no port is opened. Both property accessors throw
 * NotImplementedException.
 */
using System;
using System.IO.Ports;
using MelriVik.NAV.Opos;

namespace MelriVik.NAV.HWST
{
    public class MockDallasKey : MockDevice, IDallasKey
    {
        public string PortName { get; set; }

        public int BaudRate { get; set; }

        public Parity Parity { get; set; }

        public int DataBits { get; set; }

        public Handshake Handshake { get; set; }

        public StopBits StopBits { get; set; }

        public event EventHandler<DallasKeyEventArgs> OnDataEvent;

        public object GetProperty(string key)
        {
            throw new NotImplementedException();
        }

        public bool SetProperty(string key, object value)
        {
            throw new NotImplementedException();
        }
    }
}
