namespace MelriVik.NAV
{
    using System;
    using System.IO.Ports;
    using Opos;
    using Opos.Properties;
    using Opos.Objects;

    /// <summary>
    /// Provides access to an individually port-attached device called a Dallas Key.
    /// </summary>
    [Serializable]
    public class DallasKeyConfig : DeviceConfig, IEquatable<DallasKeyConfig>
    {
        /// <summary>
        /// Defaults point under the 32-bit Program Files folder. On a 32-bit OS this is the plain
        /// Program Files folder.
        /// </summary>
        protected override string DefaultImplDLL       { get { return Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) + @"\MelriVik\LSHardwareStation\Devices\OPOS\LSOposDallasKey.dll"; } }
        protected override string DefaultImplType      { get { return "MelriVik.NAV.Opos.DallasKey"; } }

        /// <summary>
        /// The port that the device has been placed on.
        /// (Com1, Com2 etc.)
        /// </summary>
        public string PortName;
        /// <summary>
        /// The baudrate that the devices is configured to use.
        /// (usually 9600)
        /// </summary>
        public int BaudRate;

        /// <summary>
        /// How the parity bit is set on the communication line
        /// (0: none)
        /// </summary>
        public Parity Parity;

        /// <summary>
        /// How many bits that are used to represent one value
        /// </summary>
        public int DataBits;

        /// <summary>
        /// What type of stop bits that are used to mark the end
        /// og a sent data byte
        /// </summary>
        public StopBits StopBits;

        /// <summary>
        /// Handshake protocol to use
        /// </summary>
        public Handshake Handshake;

        public DallasKeyConfig()
        {
            Clear();
        }

        public override void Clear()
        {
            base.Clear();
            // Defaults for a serial port: 9600 baud, 8 data bits, no parity, no handshake.
            DeviceType = DeviceTypes.DallasKey;
            PortName = "";
            BaudRate = 9600;
            Parity = Parity.None;
            DataBits = 8;
            // StopBits.None is not accepted by System.IO.Ports.SerialPort, so this value must be
            // changed before it is applied to a port.
            StopBits = StopBits.None;
            Handshake = Handshake.None;
        }

        #region Implementation of IEquatable<DallasKeyConfig>
        public bool Equals(DallasKeyConfig other)
        {
            if(other == null)
            {
                return false;
            }
            // Handshake is not compared, so two configs that differ only in handshake are equal.
            return
                PortName == other.PortName &&
                BaudRate == other.BaudRate &&
                Parity == other.Parity &&
                DataBits == other.DataBits &&
                StopBits == other.StopBits &&
                base.Equals(other);
        }
        #endregion
    }
}
