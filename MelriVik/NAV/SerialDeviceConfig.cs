/*
 * Serializable configuration for a serial-port device. Public fields hold the port settings, and
 * Clear resets them to 9600 baud, 8 data bits, no parity, no handshake, and RTS and DTR off.
 * Equals compares every serial field before deferring to the base comparison.
 */
using System;
using System.IO.Ports;
using MelriVik.NAV.Opos;

namespace MelriVik.NAV
{
    [Serializable]
    public class SerialDeviceConfig : DeviceConfig, IEquatable<SerialDeviceConfig>
    {
        public string SerialPortName;
        public int SerialBaudRate;
        public Parity SerialParity;
        public int SerialDataBits;
        public StopBits SerialStopBits;
        public Handshake SerialHandshake;
        public bool SerialRTS;
        public bool SerialDTR;

        /// <summary>
        /// Builds a fixed DLL path under the 32-bit Program Files folder and returns it as the
        /// default implementation DLL.
        /// </summary>
        protected override string DefaultImplDLL
        {
            get { return Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) + "\\MelriVik\\BrateNo\\Devices\\OPOS\\FenneRoSerialDevice.dll"; }
        }
        protected override string DefaultImplType
        {
            get { return "MelriVik.NAV.Opos.SweFiscalSerialDevice"; }
        }

        /// <summary>
        /// Calls Clear so a new instance starts from the same values a reset gives.
        /// </summary>
        public SerialDeviceConfig()
        {
            Clear();
        }

        override public void Clear()
        {
            // base.Clear runs first so that the DeviceType and serial defaults set below override
            // anything the base reset assigns.
            base.Clear();

            DeviceType = DeviceTypes.SerialDevice;

            SerialPortName = "";
            SerialBaudRate = 9600;
            SerialParity = Parity.None;
            SerialDataBits = 8;
            SerialStopBits = StopBits.None;
            SerialHandshake = Handshake.None;
            SerialRTS = false;
            SerialDTR = false;
        }

        #region IEquatable<SerialDeviceConfig> Members

        public bool Equals(SerialDeviceConfig other)
        {
            // A null other is never equal. The field checks short-circuit, so base.Equals runs
            // only when every serial field matches.
            if (other == null)
                return false;

            return SerialPortName == other.SerialPortName &&
                   SerialBaudRate == other.SerialBaudRate &&
                   SerialParity == other.SerialParity &&
                   SerialDataBits == other.SerialDataBits &&
                   SerialStopBits == other.SerialStopBits &&
                   SerialHandshake == other.SerialHandshake &&
                   SerialRTS == other.SerialRTS &&
                   SerialDTR == other.SerialDTR &&
                   base.Equals(other);
        }

        #endregion
    }
}
