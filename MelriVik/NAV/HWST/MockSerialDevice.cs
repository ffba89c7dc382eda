using System;
using System.IO.Ports;
using System.Net.Sockets;
using MelriVik.NAV.Opos;

namespace MelriVik.NAV.HWST
{
    public class MockSerialDevice : MockDevice, ISerialDevice
    {
        public event EventHandler<SerialDeviceEventArgs> OnDataEvent;
        public string PortName { get; set; }

        public int BaudRate { get; set; }

        /// <summary>
        /// A plain int rather than the System.IO.Ports Parity enum, so any integer is accepted and
        /// stored without a check against the enum's values.
        /// </summary>
        public int Parity { get; set; }

        public int DataBits { get; set; }
        // One = 1, OnePointFive = 3, Two = 2
        public StopBits StopBits { get; set; }

        /// <summary>
        /// Also a plain int, unlike StopBits, so handshake values are not checked against the
        /// Handshake enum.
        /// </summary>
        public int Handshake { get; set; }

        public bool RTSEnable { get; set; }

        public bool DTREnable { get; set; }

        public bool SetProperty(string key, object value)
        {
            throw new NotImplementedException();
        }

        public object GetProperty(string key)
        {
            throw new NotImplementedException();
        }

        public bool Open()
        {
            throw new NotImplementedException();
        }

        public void Close()
        {
            throw new NotImplementedException();
        }

        public void Write(string text)
        {
            throw new NotImplementedException();
        }

        public void Write(byte[] buffer, int offset, int count)
        {
            throw new NotImplementedException();
        }

        public void Write(char[] buffer, int offset, int count)
        {
            throw new NotImplementedException();
        }

        public void WriteInt(int value)
        {
            throw new NotImplementedException();
        }

        public int GetLastBufferAsInt(int idx)
        {
            throw new NotImplementedException();
        }

        public int GetLastBufferLength()
        {
            throw new NotImplementedException();
        }

        public string Read()
        {
            throw new NotImplementedException();
        }

        public string LastError()
        {
            throw new NotImplementedException();
        }

        public int GetState()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Get-only with no initialiser, so both always read false.
        /// </summary>
        public bool IsOpen { get; }
        public bool IsErrorState { get; }
        /// <summary>
        /// The options from here on are stored exactly as assigned; none of them changes how any
        /// member of this class behaves.
        /// </summary>
        public int ReadSleeper { get; set; }
        public bool EncodeAsBase64 { get; set; }
        public int CodePage { get; set; }
        public string PrefixText { get; set; }
        public string PostfixText { get; set; }
        public double TimeToTrigger { get; set; }
        public int PrefixAscii { get; set; }
        public int PostfixAscii { get; set; }
        public int AutoWaitEtx { get; set; }
        public int AutoWaitEtxMaxTime { get; set; }

        public bool ClearInput()
        {
            throw new NotImplementedException();
        }
    }
}
