/*
 * Buffers bytes from a serial port and raises OnDataEvent with each completed message, encoded as
 * Base64 or as decimal text through the base class helpers. A message ends when a configured
 * postfix matches, when STX/ETX framing (selected by AutoWaitEtx) completes, or when the idle
 * timer fires after reads stop. OpenDevice must run before any read or write, because it creates
 * m_serialPort from the configuration properties, which are set by name through SetProperty or
 * take the defaults from Clear. DirectIO takes a separate path: it parses an XML settings document
 * and either posts a request over HTTPS or drives a fiscal unit through its own ComPort, returning
 * the reply in its ref parameters.
 */
using OposState = MelriVik.NAV.Opos.OposConstants;

namespace MelriVik.NAV.Opos
{
    using System;
    using System.IO.Ports;
    using System.Runtime.InteropServices;
    using System.Collections.Generic;
    using System.Reflection;
    using System.Linq;
    using System.Timers;
    using System.Text;
    using System.Runtime.Serialization;
    using System.Net;
    using System.IO;
    using System.Net.Security;
    using System.Security.Cryptography.X509Certificates;
    using System.Xml;

    /// <summary>
    /// Exposed to COM with no generated class interface, so callers reach it only through the
    /// listed interfaces, and ComSourceInterfaces exposes OnDataEvent to COM clients through
    /// ISerialDeviceEvents.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("1B0D3D7C-DE12-4CD0-85C5-3F1F26F6B112")]
    [ComSourceInterfaces(typeof(ISerialDeviceEvents))]
    [ComVisible(true)]
    public class SweFiscalSerialDevice : Device, ISerialDevice, IOposDevice, IDevice, IDisposable, ICustomProperty
    {
        #region Interface variables

        /// <summary>
        /// Raised by SignalEvent with the device name and the encoded bytes of one message; while
        /// nobody is subscribed, m_serialPort_DataReceived reads nothing, so incoming bytes stay in
        /// the port for Read, which in turn requires this to be null.
        /// </summary>
        public event EventHandler<SerialDeviceEventArgs> OnDataEvent;

        #endregion

        #region Private variables

        /// <summary>
        /// Null until OpenDevice creates it; while it is null, DeviceEnabled, IsErrorState and
        /// IsOpen all report false.
        /// </summary>
        private SerialPort m_serialPort;
        /// <summary>
        /// OPOS state reported through State and GetState; moves to idle on a successful open, busy
        /// during a string write, and error whenever a port call throws.
        /// </summary>
        private Int64 m_state = OposState.OPOS_S_CLOSED;
        private Dictionary<string, string> m_customProperties = new Dictionary<string, string>();
        /// <summary>
        /// Bytes of the message being assembled; filled by the data-received handler and by
        /// ReadToBuffer, emptied by SignalEvent, Read, ClearInput and ProcessPrefix on a mismatch.
        /// </summary>
        private List<byte> m_buffer = new List<byte>();
        /// <summary>
        /// Copy of the bytes of the last signalled message, read back one byte at a time through
        /// GetLastBufferLength and GetLastBufferAsInt.
        /// </summary>
        private List<byte> m_lastBuffer = new List<byte>();
        /// <summary>
        /// Idle timer whose interval is TimeToTrigger in milliseconds; it is restarted after each
        /// burst of reads, so it elapses only once the line has been quiet for that long.
        /// </summary>
        private System.Timers.Timer m_timer = new System.Timers.Timer();
        /// <summary>
        /// Byte pattern every message must start with; when null or empty, prefix checks are
        /// skipped (see HasPrefix).
        /// </summary>
        private byte[] m_prefix;
        /// <summary>
        /// Byte pattern that ends a message when it appears as the last bytes of m_buffer; when
        /// null or empty, ending a message falls to the timer or to ETX framing.
        /// </summary>
        private byte[] m_postfix;
        /// <summary>
        /// False only when TimeToTrigger is set to zero; then a burst of reads is signalled at its
        /// end instead of after the idle interval.
        /// </summary>
        private bool m_useTimer = true;
        /// <summary>
        /// Starts true, so a freshly opened device already counts as enabled and OpenDevice skips
        /// its EnableDevice call.
        /// </summary>
        private bool m_enabled = true;
        private bool m_claimed = false;
        /// <summary>
        /// Set when an STX byte arrives while AutoWaitEtx is positive; while set, the idle timer
        /// does not signal, and only ETX handling or the time limit ends the message.
        /// </summary>
        private bool m_waitingEtx = false;
        /// <summary>
        /// Time of the last STX in milliseconds counted from DateTime's tick origin; compared
        /// against AutoWaitEtxMaxTime.
        /// </summary>
        private Int64 m_waitingEtxStart = 0;

        #endregion

        #region Constructor and destructor

        public SweFiscalSerialDevice()
            : base()
        {
            // Defaults come from Clear, so a new device works on COM1 at 9600 baud with 8 data
            // bits, one stop bit and a 100 ms idle trigger.
            Clear();
        }
        #endregion

        #region General

        /// <summary>
        /// Clear is called from constructor and Device Manager
        /// </summary>
        public void Clear()
        {
            // Resets the base device state first, and then the serial settings below, so the
            // defaults here override whatever the base reset left.
            base.Clear();
            // 100 ms sets the timer interval and turns m_useTimer on, so messages without a
            // postfix end after 100 ms of silence.
            TimeToTrigger = 100;
            EncodeAsBase64 = false;
            DeviceType = "SerialDevice";
            PortName = "COM1";
            BaudRate = 9600;
            Parity = 0;
            DataBits = 8;
            Handshake = 0;
            RTSEnable = false;
            DTREnable = false;
            StopBits = StopBits.One;
            // Limit in milliseconds on waiting for ETX after an STX; see ProcessETX for when it is
            // checked.
            AutoWaitEtxMaxTime = 3000;

            // The timer stays stopped until the first burst of data is read;
            // m_serialPort_DataReceived starts it.
            m_timer.Enabled = false;
            m_timer.Elapsed += new ElapsedEventHandler(m_timer_Elapsed);
        }

        /// <summary>
        /// Ends the current message on idle when neither a postfix nor ETX framing owns that
        /// decision; in every other case it just stops the timer. SignalEvent stops the timer as
        /// well, so with a repeating timer each quiet period yields at most one event, and an empty
        /// buffer yields none.
        /// </summary>
        private void m_timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (m_useTimer && !HasPostfix && !m_waitingEtx)
            {
                SignalEvent();
            }
            else
            {
                m_timer.Stop();
            }
        }

        /// <summary>
        /// Polling loop used instead of the DataReceived event: every 50 ms it hands any pending
        /// bytes to the same handler as the event would, passing null event arguments, which the
        /// handler never reads. It runs on a background thread while the port is open, and any
        /// exception, such as the one raised once the port is closed or disposed, ends the loop.
        /// </summary>
        private void WatchPort(object serialPort)
        {
            var port = (SerialPort)serialPort;
            try
            {
                while (port.IsOpen)
                {
                    if (port.BytesToRead > 0)
                        m_serialPort_DataReceived(port, null);
                    System.Threading.Thread.Sleep(50);
                }
            }
            catch (Exception) { /* The port was closed. */ }
        }

        /// <summary>
        /// Runs for each data notification, which comes from the port's event thread or from
        /// WatchPort. It drains all pending bytes one at a time, applying the framing checks after
        /// each byte, so one burst can complete several messages, and bytes after a completed
        /// message start a new one in the same loop.
        /// </summary>
        private void m_serialPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            LogDebug("Data received...");

            // With the device disabled or nobody subscribed, nothing is read here; the bytes
            // remain in the port's input buffer.
            if (m_enabled && OnDataEvent != null)
            {
                LogDebug("Processing data...");

                // Stopped while bytes are appended, so the idle handler cannot signal a half-read
                // burst from another thread.
                m_timer.Stop();

                // Optional pause that lets more of a message arrive before draining; capped at 500
                // ms, so ReadSleeper 800 still sleeps only 500 ms.
                if (0 < ReadSleeper)
                {
                    System.Threading.Thread.Sleep(Math.Min(ReadSleeper, 500));
                }

                while (0 < m_serialPort.BytesToRead)
                {
                    int read = m_serialPort.ReadByte();
                    m_buffer.Add(Convert.ToByte(read));
                    // STX handling runs before ETX handling on the same byte, so an STX restarts
                    // the wait and the ETX check sees the new start time.
                    ProcessSTX(read);
                    ProcessETX(read);
                    // Prefix is checked after each byte, so a buffer is dropped as soon as its
                    // leading bytes diverge from the prefix, before the postfix check can signal
                    // it.
                    ProcessPrefix();
                    ProcessPostfix();
                }

                // Restarted after every burst, so the idle interval counts from the last byte
                // received.
                m_timer.Start();

                // Without the timer and without a postfix, every burst is a message of its own;
                // this check does not consult m_waitingEtx.
                if (!m_useTimer && !HasPostfix)
                {
                    SignalEvent();
                }
            }
        }

        /// <summary>
        /// Drains all pending bytes into m_buffer for Read, after the same capped ReadSleeper
        /// pause, with no prefix, postfix or STX/ETX handling.
        /// </summary>
        private void ReadToBuffer()
        {
            if (0 < ReadSleeper)
            {
                System.Threading.Thread.Sleep(Math.Min(ReadSleeper, 500));
            }

            while (0 < m_serialPort.BytesToRead)
            {
                int read = m_serialPort.ReadByte();
                m_buffer.Add(Convert.ToByte(read));
            }
        }

        /// <summary>
        /// Any positive AutoWaitEtx turns on STX detection; each 0x02 byte, including one in the
        /// middle of a message, restarts the wait and its start time.
        /// </summary>
        private void ProcessSTX(int read)
        {
            if ((0 < AutoWaitEtx) && (read == 0x02))
            {
                m_waitingEtx = true;
                m_waitingEtxStart = DateTime.UtcNow.Ticks / TimeSpan.TicksPerMillisecond; ;
            }
        }

        /// <summary>
        /// Decides how ETX framing ends a message. Mode 1 signals on the ETX byte itself. Mode 2
        /// switches AutoWaitEtx to 3 on ETX, and the next byte of any value then signals and
        /// restores mode 2, so one byte after ETX is included. For example, in mode 2 the bytes 02
        /// 41 03 7F give: 02 starts the wait, 41 goes to the time check, 03 switches to mode 3, and
        /// 7F signals the four bytes and sets mode 2 again.
        /// </summary>
        private void ProcessETX(int read)
        {
            if (m_waitingEtx)
            {
                if ((1 == AutoWaitEtx) && (read == 0x03))
                {
                    m_waitingEtx = false;
                    SignalEvent();
                }
                else
                    if ((2 == AutoWaitEtx) && (read == 0x03))
                {
                    // The mode is kept in the public AutoWaitEtx property itself, so reading it
                    // between an ETX and the following byte returns 3.
                    AutoWaitEtx = 3;
                }
                else
                    if (3 == AutoWaitEtx)
                {
                    m_waitingEtx = false;
                    AutoWaitEtx = 2;
                    SignalEvent();
                }
                else
                {
                    // The time limit is checked only here, when a further byte arrives; since the
                    // idle handler does not signal while m_waitingEtx is set, a quiet line does
                    // not end the wait. Positive modes other than 1 to 3 end a wait only through
                    // this check.
                    if (DateTime.UtcNow.Ticks / TimeSpan.TicksPerMillisecond > (m_waitingEtxStart + AutoWaitEtxMaxTime))
                    {
                        m_waitingEtx = false;
                        SignalEvent();
                    }
                }
            }
        }

        /// <summary>
        /// Keeps m_buffer consistent with the prefix. While the buffer is shorter than the prefix
        /// it must equal the prefix's first bytes; once it is long enough, its first prefix-length
        /// bytes must equal the prefix. Any mismatch clears the whole buffer, including the byte
        /// that caused it. With prefix 1B 40: the buffer [1B] is kept, [1B 41] is cleared, and [1B
        /// 40 41] is kept.
        /// </summary>
        private void ProcessPrefix()
        {
            if (HasPrefix)
            {
                //Se if buffer is equal
                byte[] tempArr;

                if (m_buffer.Count < m_prefix.Length)
                {
                    tempArr = new byte[m_buffer.Count];
                    new List<byte>(m_prefix).CopyTo(0, tempArr, 0, tempArr.Length);
                    if (!m_buffer.SequenceEqual(tempArr))
                    {
                        m_buffer.Clear();
                        return;
                    }
                }
                else
                {
                    tempArr = new byte[m_prefix.Length];
                    m_buffer.CopyTo(0, tempArr, 0, tempArr.Length);

                    if (!m_prefix.SequenceEqual(tempArr))
                    {
                        m_buffer.Clear();
                    }
                }
            }
        }

        /// <summary>
        /// Signals once the last bytes of the buffer equal the postfix, so the postfix bytes
        /// themselves are part of the event data. With postfix 0D 0A and buffer 41 42 0D 0A, the
        /// comparison starts at index 2 and matches.
        /// </summary>
        private void ProcessPostfix()
        {
            if (HasPostfix && m_postfix.Length <= m_buffer.Count)
            {
                //Are the last characters the Postfix, then fire event.
                byte[] tempArr = new byte[m_postfix.Length];
                int start = m_buffer.Count - m_postfix.Length;
                m_buffer.CopyTo(start, tempArr, 0, m_postfix.Length);

                if (m_postfix.SequenceEqual(tempArr))
                {
                    SignalEvent();
                }
            }
        }

        /// <summary>
        /// Ends the current message. It stops the timer and the ETX wait whether or not there is
        /// data, so it also serves as a reset, and it runs the prefix check once more before
        /// sending. It is called from the read loop, the ETX logic and the idle timer, and it
        /// raises OnDataEvent on whichever of these threads called it.
        /// </summary>
        private void SignalEvent()
        {
            m_timer.Stop();
            m_waitingEtx = false;
            ProcessPrefix();

            if (0 < m_buffer.Count)
            {
                // Encoded before the buffer is cleared; decimal text uses CodePage through the
                // base class helper.
                string encoded = EncodeAsBase64 ?
                    Convert.ToBase64String(m_buffer.ToArray()) :
                    DecimalEncodeString(CodePage, m_buffer);

                // A new list, not a cleared one, so a list obtained from the previous message
                // keeps its bytes.
                m_lastBuffer = new List<byte>();
                foreach (var item in m_buffer)
                {
                    m_lastBuffer.Add(item);
                }
                // Cleared before the event is raised, so bytes read afterwards start a new
                // message.
                m_buffer.Clear();
                LogDebug(String.Format("Signaling OnDataEvent: {0}", encoded));

                OnDataEvent(this, new SerialDeviceEventArgs(DeviceName, encoded));
            }
        }

        /// <summary>
        /// Zero before the first message is signalled and after ClearInput.
        /// </summary>
        public int GetLastBufferLength()
        {
            return m_lastBuffer.Count;
        }

        /// <summary>
        /// Returns the byte at idx as 0 to 255, or -1 when idx is at or past the end; a negative
        /// idx passes the check and the list indexer throws.
        /// </summary>
        public int GetLastBufferAsInt(int idx)
        {
            if (m_lastBuffer.Count <= idx)
            {
                return -1;
            }
            return m_lastBuffer[idx];
        }

        /// <summary>
        /// Converts a Prefix or Postfix value: a byte array is used as is; a string is first read
        /// as a comma-separated hex list and otherwise encoded with Encoding.Default. For example
        /// "0x0D,0x0A" becomes 0D 0A, "AB" becomes the default-encoding bytes of those characters,
        /// and "" becomes an empty array, which leaves HasPrefix or HasPostfix false. Any other
        /// type throws.
        /// </summary>
        private byte[] ToByteArray(object value)
        {
            if (value is byte[])
            {
                return (byte[])value;
            }
            else
                if (value is string)
            {
                byte[] array = HexStringToByteArray((string)value);
                if (array != null)
                {
                    return array;
                }

                return Encoding.Default.GetBytes((string)value);
            }

            throw new InvalidOperationException("Given variable type not supported!");
        }

        /// <summary>
        /// Returns null, so the caller falls back to plain text, as soon as a part lacks "0x" in
        /// any letter case or does not parse as one byte in base 16; Convert.ToByte with base 16
        /// accepts the 0x prefix. For example " 0x1B, 0x40" gives 1B 40 after trimming, while
        /// "0x1B,27" and "0x100" both give null.
        /// </summary>
        private byte[] HexStringToByteArray(string value)
        {
            string[] hexValuesSplit = value.Split(',');
            List<byte> array = new List<byte>();

            foreach (string hex in hexValuesSplit)
            {
                if (!hex.ToLower().Contains("0x"))
                {
                    return null;
                }
                try
                {
                    array.Add(Convert.ToByte(hex.Trim(), 16));
                }
                catch
                {
                    return null;
                }
            }

            return array.ToArray();
        }

        #endregion

        #region ISerialDevice Members


        /// <summary>
        /// Used by the read loop and the timer to decide whether the postfix, rather than the
        /// timer, ends a message.
        /// </summary>
        [DataMember]
        private Boolean HasPostfix
        {
            get { return m_postfix != null && m_postfix.Length != 0; }
        }

        [DataMember]
        private Boolean HasPrefix
        {
            get { return m_prefix != null && m_prefix.Length != 0; }
        }

        [DataMember]
        public bool EncodeAsBase64 { get; set; }

        /// <summary>
        /// Setting null removes the prefix; any other value goes through ToByteArray, so a string
        /// or a byte array is accepted, and reading returns the stored byte array or null.
        /// </summary>
        [DataMember]
        public object Prefix
        {
            get { return m_prefix; }
            set
            {
                //Reset prefix
                if (value == null)
                {
                    m_prefix = null;
                    return;
                }
                m_prefix = ToByteArray(value);
            }
        }

        /// <summary>
        /// Same rules as Prefix, applied to the terminating pattern.
        /// </summary>
        [DataMember]
        public object Postfix
        {
            get { return m_postfix; }
            set
            {
                //Reset postfix
                if (value == null)
                {
                    m_postfix = null;
                    return;
                }
                m_postfix = ToByteArray(value);
            }
        }

        /// <summary>
        /// Decimal text form of the prefix through the base helpers with the current CodePage;
        /// reading gives "" when there is no prefix, and setting replaces the prefix with the
        /// helper's result.
        /// </summary>
        [DataMember]
        public string PrefixText
        {
            get
            {
                if (m_prefix == null)
                {
                    return "";
                }

                return DecimalEncodeString(CodePage, m_prefix);
            }
            set
            {
                m_prefix = DecimalEncodeStringToByte(CodePage, value);
            }
        }

        /// <summary>
        /// Decimal text form of the postfix, with the same rules as PrefixText.
        /// </summary>
        [DataMember]
        public string PostfixText
        {
            get
            {
                if (m_postfix == null)
                {
                    return "";
                }

                return DecimalEncodeString(CodePage, m_postfix.ToList());
            }
            set
            {
                m_postfix = DecimalEncodeStringToByte(CodePage, value);
            }
        }

        /// <summary>
        /// Single-byte view of the prefix: reading gives only the first byte, or 0 when there is
        /// none. Setting clamps to 1..255 and replaces the whole prefix with that one byte, so 0
        /// gives 01, 300 gives FF and 13 gives 0D; clearing the prefix needs Prefix set to null.
        /// </summary>
        [DataMember]
        public int PrefixAscii
        {
            get
            {
                if (m_prefix == null || m_prefix.Length == 0)
                {
                    return 0;
                }

                return Convert.ToInt32(m_prefix[0]);
            }
            set
            {
                if (value < 1)
                {
                    value = 1;
                }
                if (value > 255)
                {
                    value = 255;
                }
                byte[] temp = { Convert.ToByte(value) };
                Prefix = temp;
            }
        }

        /// <summary>
        /// Single-byte view of the postfix, with the same clamping as PrefixAscii; for example 10
        /// makes a line feed end each message.
        /// </summary>
        [DataMember]
        public int PostfixAscii
        {
            get
            {
                if (m_postfix == null || m_postfix.Length == 0)
                {
                    return 0;
                }

                return Convert.ToInt32(m_postfix[0]);
            }
            set
            {
                if (value < 1)
                {
                    value = 1;
                }
                if (value > 255)
                {
                    value = 255;
                }
                byte[] temp = { Convert.ToByte(value) };
                Postfix = temp;
            }
        }

        /// <summary>
        /// Idle interval in milliseconds, stored directly as the timer's Interval; a value of zero
        /// turns off timer-based signalling through m_useTimer.
        /// </summary>
        [DataMember]
        public double TimeToTrigger
        {
            get { return m_timer.Interval; }
            set
            {
                if (value == 0)
                {
                    m_useTimer = false;
                }
                else
                {
                    m_useTimer = true;
                }
                m_timer.Interval = value;
            }
        }

        /// <summary>
        /// False until OpenDevice has created a port; after that it follows EnableDevice and
        /// DisableDevice.
        /// </summary>
        [DataMember]
        public bool DeviceEnabled
        {
            get
            {
                if (m_serialPort == null)
                {
                    return false;
                }

                return m_enabled;
            }
        }

        /// <summary>
        /// The port settings from here down to DTREnable are copied into the SerialPort only in
        /// OpenDevice, so changes take effect on the next open.
        /// </summary>
        [DataMember]
        public String PortName { get; set; }

        [DataMember]
        public int BaudRate { get; set; }

        /// <summary>
        /// Cast to System.IO.Ports.Parity in OpenDevice, so it takes that enum's numeric values.
        /// </summary>
        [DataMember]
        public int Parity { get; set; }

        [DataMember]
        public int DataBits { get; set; }

        /// <summary>
        /// Cast to System.IO.Ports.Handshake in OpenDevice.
        /// </summary>
        [DataMember]
        public int Handshake { get; set; }

        /// <summary>
        /// StopBits.None (0) is replaced with One when the port is opened.
        /// </summary>
        [DataMember]
        public StopBits StopBits { get; set; }

        [DataMember]
        public bool RTSEnable { get; set; }

        [DataMember]
        public bool DTREnable { get; set; }

        /// <summary>
        /// True only when a port exists and the last port operation left the error state.
        /// </summary>
        [DataMember]
        public Boolean IsErrorState
        {
            get
            {
                if (m_serialPort == null)
                {
                    return false;
                }

                return State == OposState.OPOS_S_ERROR;
            }
        }

        /// <summary>
        /// Milliseconds to wait before draining the port; values above 500 are capped, and zero or
        /// negative means no wait.
        /// </summary>
        [DataMember]
        public int ReadSleeper { get; set; }

        /// <summary>
        /// Code page handed to the decimal text helpers for event data, Read results and the
        /// Prefix/Postfix text properties.
        /// </summary>
        [DataMember]
        public int CodePage { get; set; }

        /// <summary>
        /// 0 turns off STX/ETX framing; 1 ends a message at ETX; 2 ends it one byte after ETX,
        /// using 3 as its internal state (see ProcessETX).
        /// </summary>
        [DataMember]
        public int AutoWaitEtx { get; set; }

        [DataMember]
        public int AutoWaitEtxMaxTime { get; set; }

        #endregion

        #region IDevice Members



        /// <summary>
        /// Reports m_state, narrowed from Int64 to int.
        /// </summary>
        public override int State
        {
            get { return (int)m_state; }
        }

        /// <summary>
        /// Runs a request described by the XML in dataString and answers through the ref
        /// parameters. The input "TEST" returns at once. Otherwise /ConnectionSettings selects
        /// either an HTTPS post of the posConneXionRequest element or a serial exchange with a
        /// fiscal unit. command doubles as the outcome flag: when it ends as 1, dataString holds
        /// the response and true is returned; otherwise data is set to 0, the message is stored as
        /// the last error and false is returned.
        /// </summary>
        public override bool DirectIO(int command, ref int data, ref string dataString)
        {
            const string CRLF = "\r\n";

            LogDebug(String.Format("Serial device DirectIO: {0}={1}, {2}={3}", "command", command, "data", data));
            LogDebug("Serial device DirectIO: Not implemented");

            // Checked before any parsing, so "TEST" always succeeds with data -1 and makes no
            // network or serial call.
            if("TEST" == dataString)
            {
                data = -1;
                dataString = "Test OK!";
                LogDebug("DirectIO Response: " + dataString);
                LogDebug("DirectIO Response code: " + data.ToString());
                return true;
            }

            string ctuRequest = string.Empty;
            string strResponse  = string.Empty;

            //Params for infrasec
            string HostAdd = string.Empty;
            string ServicePath = string.Empty;
            string CertData = string.Empty;
            string CertPwd = string.Empty;
            
            //params for A-tax
            string TransType = string.Empty;
            string FiscalUnitCom = string.Empty;
            string SerialBaud = string.Empty;
            string SerialData = string.Empty;

            bool isEtaxRequest = false;
            bool isSettingsError = false;

            XmlDocument doc = new XmlDocument();
            // With no resolver, external resources referenced by the document are not fetched
            // while it is loaded.
            doc.XmlResolver = null;

            try
            {
                // Malformed XML, a missing ConnectionSettings root (SelectSingleNode then returns
                // null) and a missing TransType or pwd attribute all throw here and end in the
                // catch below.
                doc.LoadXml(dataString);

                XmlNode settingsNode = doc.SelectSingleNode("/ConnectionSettings");
                if (settingsNode.HasChildNodes)
                {
                    foreach (XmlNode node in settingsNode.ChildNodes)
                    {
                        switch (node.Name)
                        {
                            case "posConneXionRequest":
                                // The request element's own XML replaces dataString and becomes
                                // the HTTP body; without this element the whole input document is
                                // posted.
                                dataString = node.OuterXml;
                                // The XPath is absolute, so it always reads the first ServiceData
                                // under the document root; this Base64 text feeds BuildRequest on
                                // the serial path.
                                ctuRequest = node.SelectSingleNode("/ConnectionSettings/posConneXionRequest/posConnexionServiceList/posConnexionService/ServiceData").InnerText;
                                break;
                            case "ConnectionType":
                                // Only this exact ConnectionType value selects the serial path;
                                // any other value leaves the HTTP path selected.
                                if ("A-Etax" == node.InnerText)
                                {
                                    isEtaxRequest = true;
                                    TransType = node.Attributes["TransType"].Value;
                                }
                                break;
                            case "HOST":
                                HostAdd = node.InnerText;
                                break;
                            case "URL":
                                ServicePath = node.InnerText;
                                break;
                            case "Cert":
                                // Base64 client certificate data together with its password from
                                // the pwd attribute.
                                CertData = node.InnerText;
                                CertPwd = node.Attributes["pwd"].Value;
                                break;
                            case "ComPort":
                                // The element holds only the port number, so "3" becomes "COM3".
                                FiscalUnitCom = "COM" + node.InnerText;
                                break;
                            case "Baudrate":
                                SerialBaud = node.InnerText;
                                break;
                            case "databits":
                                SerialData = node.InnerText;
                                break;
                            // FlowControl, Parity and stopBits are accepted but not read.
                            case "FlowControl":
                                break;
                            case "Parity":
                                break;
                            case "stopBits":
                                break;
                            default:
                                break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A settings failure skips both branches below, so the exception message becomes
                // the error returned.
                command = 0;    //Flag for failure
                strResponse = ex.Message;
                isSettingsError = true;
            }

            // The HTTP path runs for any successfully parsed settings without the serial marker;
            // the response code comes back through data.
            if (!isEtaxRequest && !isSettingsError)
            {
                //Infrasec request
                strResponse = SendDataInfrasecSettings(HostAdd, ServicePath, CertData, CertPwd, dataString, ref data);
                // Line breaks are removed from whatever text came back, including an error
                // message.
                strResponse = strResponse.Replace(CRLF, string.Empty);
                command = 1;
            }
            else
            {
                if (isEtaxRequest)
                {
                    //Serial data request
                    ComPort myserial = new ComPort();
                    int serialBaudNum;
                    // TryParse leaves 0 for a missing or non-numeric Baudrate or databits value,
                    // and that 0 goes to InitSerialPort.
                    int.TryParse(SerialBaud, out serialBaudNum);
                    int serialDataNum;
                    int.TryParse(SerialData, out serialDataNum);
                    myserial.InitSerialPort(serialBaudNum, serialDataNum, FiscalUnitCom);
                    // Preset before the exchange; the successful branches below overwrite data.
                    data = 500;
                        //Initiate OPOS errordata
                    if (myserial.OpenPort())
                    {
                        if (myserial.SendENQ())
                        {
                            //Wait at least 50 ms before sending next string (see Etax Liftband manual)
                            System.Threading.Thread.Sleep(50);
                            LogDebug(ctuRequest);
                            // Request fields come from BuildRequest; for the "I" and "E" types it
                            // sends only the type letter.
                            if (myserial.SendData(BuildRequest(ctuRequest, TransType)))
                            {
                                //Give it a chance to react
                                System.Threading.Thread.Sleep(300);
                                LogDebug(myserial.GetTextReceived());
                                if (myserial.DecodeResponse(myserial.GetTextReceived()))
                                {
                                    //We've performed the request. If it's an I-command, create the output now
                                    if ("I" == TransType)
                                    {
                                        List<string> lfValue = new List<string>();
                                        lfValue.Add("Control Unit serial number: ");
                                        lfValue.Add("Control Unit type: ");
                                        lfValue.Add("Control unit datetime: ");
                                        lfValue.Add("Hardware revision: ");
                                        lfValue.Add("Software version: ");
                                        lfValue.Add("Journal card capacity in bytes: ");
                                        lfValue.Add("Journal card free memory in bytes: ");
                                        lfValue.Add("Journal card file system type: ");
                                        lfValue.Add("Test OK!");

                                        List<string> resp = myserial.EtaxResponse();

                                        int idx = 0;
                                        foreach (string item in resp)
                                        {
                                            strResponse = strResponse + lfValue[idx] + item + "\\";
                                            idx++;
                                        }
                                        command = 1;
                                        data = -1;
                                        strResponse = strResponse.Substring(0, strResponse.Length - 1);
                                    }
                                    else
                                    {
                                        // Names the returned values by position as ControlCode,
                                        // Signature, Encryption and TransactionType inside a root
                                        // element, encodes that XML as UTF-8 Base64 and wraps it
                                        // in Response/ServiceData under an XML declaration.
                                        List<string> resp = myserial.EtaxResponse();
                                        List<string> xmlValues = new List<string>();
                                        xmlValues.Add("ControlCode");
                                        xmlValues.Add("Signature");
                                        xmlValues.Add("Encryption");
                                        xmlValues.Add("TransactionType");

                                        XmlDocument posConnextionResponse = new XmlDocument();
                                        posConnextionResponse.AppendChild
                                            (posConnextionResponse.CreateProcessingInstruction("xml", "version='1.0' encoding='UTF-8'"));
                                        XmlNode responseNode = posConnextionResponse.CreateNode(XmlNodeType.Element, "Response", "");
                                        XmlNode serviceDataNode = posConnextionResponse.CreateNode(XmlNodeType.Element, "ServiceData", "");
                                        XmlNode valuesContainer = posConnextionResponse.CreateNode(XmlNodeType.Element, "root", "");
                                        int idx = 0;
                                        foreach (string item in resp)
                                        {
                                            XmlNode newElem = posConnextionResponse.CreateNode(XmlNodeType.Element, xmlValues[idx], "");
                                            newElem.InnerText = item;
                                            valuesContainer.AppendChild(newElem);
                                            idx++;
                                        }

                                        // The inner XML is carried as Base64 text, so the caller
                                        // decodes ServiceData to read the individual values.
                                        serviceDataNode.InnerText = System.Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(valuesContainer.OuterXml));
                                        responseNode.AppendChild(serviceDataNode);
                                        posConnextionResponse.AppendChild(responseNode);
                                        command = 1;
                                        data = 1;
                                        strResponse = posConnextionResponse.OuterXml;
                                    }
                                }
                                else
                                {
                                    //The Checksum check failed! Try this again
                                    myserial.ClosePort();
                                    // Retry on a fresh ComPort with the same settings after the
                                    // first port is closed, pausing 500 ms after it opens before
                                    // repeating ENQ and sending a request of only the type "E".
                                    ComPort myserial1 = new ComPort();
                                    myserial1.InitSerialPort(serialBaudNum, serialDataNum, FiscalUnitCom);
                                    if (myserial1.OpenPort())
                                    {
                                        System.Threading.Thread.Sleep(500);
                                        if (myserial1.SendENQ())
                                        {
                                            //Wait at least 50 ms before sending next string (see Etax Liftband manual)
                                            System.Threading.Thread.Sleep(50);
                                            if (myserial1.SendData(BuildRequest(ctuRequest, "E")))
                                            {
                                                //Give it a chance to react
                                                System.Threading.Thread.Sleep(300);
                                                LogDebug(myserial1.GetTextReceived());
                                                myserial1.DecodeResponse(myserial1.GetTextReceived());
                                            }
                                        }
                                        myserial1.ClosePort();
                                    }
                                    //This second request will return the failed values...
                                }
                            }
                        }
                        // Closes the port whether or not the ENQ, the send or the decode
                        // succeeded.
                        myserial.ClosePort();
                    }
                    else
                    {
                        //Could not open comport
                        if ("I" == TransType)
                        {
                            data = -1;
                        }
                        strResponse = "Could not open COM Port: " + myserial.GetTextReceived();
                    }
                }
            }

            // Only command equal to 1 returns success; the caller's own command value decides the
            // outcome on any path that does not set it.
            if (1 == command)
            {
                dataString = "";
                dataString = strResponse;
                LogDebug("DirectIO Response: " + dataString);
                LogDebug("DirectIO Response code: " + data.ToString());

                return true;
            }
            else
            {
                // On failure data is forced to 0, and the message is kept as the last error so
                // that LastError returns it.
                data = 0;
                dataString = "";
                dataString = strResponse;
                m_lastError = strResponse;
                LogDebug("DirectIO Response: " + m_lastError);

                return false;
            }
        }

        /// <summary>
        /// Turns a request into the list of fields sent to the fiscal unit: the first entry is
        /// always TransType. For other types, the Base64 text is decoded as UTF-8 XML, and the
        /// children of CtuRequest/ControlData are turned into fixed-width fields in document order,
        /// so the element order in the XML sets the field order. Unknown elements, ApplicationID
        /// and RequestID add nothing.
        /// </summary>
        private List<string> BuildRequest(string XmlInBase64, string TransType)
        {
            List<string> COMRequest = new List<string>();
            COMRequest.Add(TransType);

            if ((TransType == "I") || (TransType == "E"))
            {
                //Serial request
                return COMRequest;
            }

            XmlDocument CtuRequest = new XmlDocument();
            CtuRequest.XmlResolver = null;
            byte[] data = System.Convert.FromBase64String(XmlInBase64);
            // Decoding or parsing errors here throw to DirectIO's caller, since that call is
            // outside DirectIO's try block.
            CtuRequest.LoadXml(System.Text.Encoding.UTF8.GetString(data));

            string tmpdata;
            XmlNodeList XmlNodes;
            XmlNodes = CtuRequest.SelectSingleNode("/CtuRequest").ChildNodes;
            string nodeName;

            foreach (XmlNode node in XmlNodes)
            {
                nodeName = node.Name;
                switch (nodeName)
                {
                    case "ApplicationID":
                        {
                            break;
                        }
                    case "RequestID":
                        {
                            break;
                        }
                    case "ControlData":
                        {
                            if (node.HasChildNodes)
                            {
                                foreach (XmlNode subnode in node.ChildNodes)
                                {
                                    nodeName = subnode.Name;
                                    switch (nodeName)
                                    {
                                        case "DateTime":
                                            {
                                                tmpdata = subnode.InnerText;
                                                // Split into the first eight characters and the
                                                // rest, so "123456789012" gives "12345678" and
                                                // "9012"; text shorter than eight characters makes
                                                // Substring throw.
                                                COMRequest.Add(tmpdata.Substring(0, 8));
                                                COMRequest.Add(tmpdata.Substring(8));
                                                break;
                                            }
                                        case "OrgNr":
                                            {
                                                // Widths are minimums: PadStr left-pads with spaces
                                                // and never cuts, so a longer value is sent whole.
                                                COMRequest.Add(PadStr(subnode.InnerText, 10));
                                                break;
                                            }
                                        case "ManRegisterID":
                                            {
                                                COMRequest.Add(PadStr(subnode.InnerText, 16));
                                                break;
                                            }
                                        case "SequenceNumber":
                                            {
                                                COMRequest.Add(PadStr(subnode.InnerText, 12));
                                                break;
                                            }
                                        case "ReceiptType":
                                            {
                                                // Taken from the Type attribute rather than the
                                                // element's text.
                                                COMRequest.Add(PadStr(subnode.Attributes["Type"].Value, 6));
                                                break;
                                            }
                                        case "PurchaseAmount":
                                            {
                                                // A purchase sends a zero amount field followed by
                                                // the amount, each 14 wide, so "125,50" gives ten
                                                // spaces plus "0,00", then eight spaces plus
                                                // "125,50".
                                                COMRequest.Add(PadStr("0,00", 14));
                                                COMRequest.Add(PadStr(subnode.InnerText, 14));
                                                break;
                                            }
                                        case "ReturnAmount":
                                            {
                                                // A return reverses the order of the purchase
                                                // fields: the amount first, then the zero field.
                                                COMRequest.Add(PadStr(subnode.InnerText, 14));
                                                COMRequest.Add(PadStr("0,00", 14));
                                                break;
                                            }
                                        case "VAT1":
                                            {
                                                if (subnode.HasChildNodes)
                                                {
                                                    foreach (XmlNode vatNode in subnode.ChildNodes)
                                                    {
                                                        nodeName = vatNode.Name;
                                                        switch (nodeName)
                                                        {
                                                            case "Percent":
                                                                {
                                                                    // The percent is padded to five characters and
                                                                    // followed by a semicolon, so "6" gives four spaces
                                                                    // plus "6;" and "25,00" gives "25,00;".
                                                                    COMRequest.Add(PadStr(vatNode.InnerText, 5) + ";");
                                                                    break;
                                                                }
                                                            case "Amount":
                                                                {
                                                                    COMRequest.Add(PadStr(vatNode.InnerText, 14));
                                                                    break;
                                                                }
                                                            default:
                                                                {
                                                                    break;
                                                                }
                                                        }
                                                    }
                                                }
                                                break;
                                            }
                                        // VAT2 to VAT4 repeat VAT1's handling, so each rate adds a
                                        // percent field and an amount field in the order their
                                        // children appear.
                                        case "VAT2":
                                            {
                                                if (subnode.HasChildNodes)
                                                {
                                                    foreach (XmlNode vatNode in subnode.ChildNodes)
                                                    {
                                                        nodeName = vatNode.Name;
                                                        switch (nodeName)
                                                        {
                                                            case "Percent":
                                                                {
                                                                    COMRequest.Add(PadStr(vatNode.InnerText, 5) + ";");
                                                                    break;
                                                                }
                                                            case "Amount":
                                                                {
                                                                    COMRequest.Add(PadStr(vatNode.InnerText, 14));
                                                                    break;
                                                                }
                                                            default:
                                                                {
                                                                    break;
                                                                }
                                                        }
                                                    }
                                                }
                                                break;
                                            }
                                        case "VAT3":
                                            {
                                                if (subnode.HasChildNodes)
                                                {
                                                    foreach (XmlNode vatNode in subnode.ChildNodes)
                                                    {
                                                        nodeName = vatNode.Name;
                                                        switch (nodeName)
                                                        {
                                                            case "Percent":
                                                                {
                                                                    COMRequest.Add(PadStr(vatNode.InnerText, 5) + ";");
                                                                    break;
                                                                }
                                                            case "Amount":
                                                                {
                                                                    COMRequest.Add(PadStr(vatNode.InnerText, 14));
                                                                    break;
                                                                }
                                                            default:
                                                                {
                                                                    break;
                                                                }
                                                        }
                                                    }
                                                }
                                                break;
                                            }
                                        case "VAT4":
                                            {
                                                if (subnode.HasChildNodes)
                                                {
                                                    foreach (XmlNode vatNode in subnode.ChildNodes)
                                                    {
                                                        nodeName = vatNode.Name;
                                                        switch (nodeName)
                                                        {
                                                            case "Percent":
                                                                {
                                                                    COMRequest.Add(PadStr(vatNode.InnerText, 5) + ";");
                                                                    break;
                                                                }
                                                            case "Amount":
                                                                {
                                                                    COMRequest.Add(PadStr(vatNode.InnerText, 14));
                                                                    break;
                                                                }
                                                            default:
                                                                {
                                                                    break;
                                                                }
                                                        }
                                                    }
                                                }
                                                break;
                                            }
                                        default:
                                            {
                                                break;
                                            }
                                    }
                                }
                            }
                            break;
                        }
                    default:
                        {
                            break;
                        }
                }
            }

            return COMRequest;
        }

        /// <summary>
        /// Left-pads with spaces to padval characters and leaves longer text unchanged: ("123", 5)
        /// gives two spaces plus "123", and ("1234567", 5) gives "1234567".
        /// </summary>
        private string PadStr(string invalue, int padval)
        {
            char padchar = ' ';
            int currlen = invalue.Length;
            if(currlen < padval)
            {
                currlen = padval;
            }
            return invalue.PadLeft(currlen,padchar);
        }
        /// <summary>
        /// Posts DataIn as UTF-8 XML to Url with the Host header set, no proxy and an optional
        /// client certificate, and returns the response body normalized as XML. ResponseInt reports
        /// the result: 1 when the response is read, 991 when the server answers with an error
        /// status and its body is read, 999 when sending, reading or re-parsing fails, and 99 when
        /// building the request or loading the certificate fails; in the last two cases the
        /// exception message is returned instead of XML.
        /// </summary>
        private string SendDataInfrasecSettings(string Host, string Url, string CertData, string Pwd, string DataIn, ref int ResponseInt)
        {
            // ServicePointManager's callback is process-wide, so this validation then also applies
            // to other HTTPS requests in the process.
            ServicePointManager.ServerCertificateValidationCallback =
                new RemoteCertificateValidationCallback(ValidateServerCertificate);
            try
            {
                HttpWebRequest request = HttpWebRequest.CreateHttp(Url);

                request.Proxy = null;
                request.Method = "POST";
                request.ContentType = "application/xml";
                request.UserAgent = "PCX CLIENT";
                // Url picks the address that is connected to, and Host overrides the Host header
                // sent with the request.
                request.Host = Host;

                string responseString = null;
                byte[] body = Encoding.UTF8.GetBytes(DataIn);
                request.ContentLength = body.Length;

                // Certificate data of one character or less means no client certificate; otherwise
                // it is loaded from Base64 with Pwd.
                if (CertData.Length > 1)
                {
                    var cert =
                        new X509Certificate2(Convert.FromBase64String(CertData), Pwd);

                    request.ClientCertificates.Add(cert);
                }

                try
                {
                    using (var stream = request.GetRequestStream())
                    {
                        stream.Write(body, 0, body.Length);
                        stream.Close();
                    }

                    try
                    {
                        //Make the request
                        using (var response = request.GetResponse() as HttpWebResponse)
                        {
                            responseString = new
                                StreamReader(response.GetResponseStream(), Encoding.UTF8).
                                ReadToEnd();
                            ResponseInt = 1;    //OPOS_SUCCESS                            
                        }
                    }
                    catch (WebException wex)
                    {
                        // An error response's body is read as the reply; a WebException without a
                        // response makes this read throw, which ends in the 999 branch.
                        ResponseInt = 991;    //Webexception
                        responseString = new
                                StreamReader(((HttpWebResponse)wex.Response).GetResponseStream(), Encoding.UTF8).
                                ReadToEnd();
                    }

                    // Re-parsing drops insignificant whitespace from the reply; a reply that is
                    // not XML throws here and is reported with code 999.
                    XmlDocument response1 = new XmlDocument();
                    response1.XmlResolver = null;
                    response1.PreserveWhitespace = false;
                    response1.LoadXml(responseString);
                    responseString = response1.OuterXml;

                    return responseString;
                }
                catch (Exception x)
                {
                    ResponseInt = 999;    //Other exceptions
                    return x.Message;
                }

            }
            catch (Exception exc)
            {
                ResponseInt = 99;        //createHttp exxception
                return exc.Message;
            }
        }
        /// <summary>
        /// Accepts a server certificate only when there are no policy errors at all; every error
        /// returns false, which makes the request fail.
        /// </summary>
        private static bool ValidateServerCertificate(
      object sender,
      X509Certificate certificate,
      X509Chain chain,
      SslPolicyErrors sslPolicyErrors)
        {
            if (sslPolicyErrors == SslPolicyErrors.None)
                return true;


            if (sslPolicyErrors == SslPolicyErrors.RemoteCertificateChainErrors ||
                        sslPolicyErrors == SslPolicyErrors.RemoteCertificateNameMismatch)
            {
                return false;
            }

            return false;
        }
        #region CheckHealth

        /// <summary>
        /// Reports success with a fixed text whatever the level.
        /// </summary>
        public bool CheckHealth(int level, out string result)
        {
            result = "Not Implemented : Success";
            return true;
        }
        #endregion


        /// <summary>
        /// Returns the names of the serial ports available on this machine.
        /// </summary>
        /// <returns></returns>
        public List<string> GetCOMPortList()
        {
            // Lists the port names the system reports at the time of the call, for picking
            // PortName.
            return SerialPort.GetPortNames().ToList();
        }



        /// <summary>
        /// Get device information in readble format. Usefull for logging and debugging.
        /// </summary>
        public void GetPropertiesText()
        {
            // The IOposDevice implementation further down returns this text to interface callers.
            base.GetPropertiesText();
        }

        /// <summary>
        /// Get all possible properties. This function uses reflection. 
        /// </summary>
        public override void GetProperties(Dictionary<string, string> pProperties)
        {
            // Reads every public property by reflection; int values go through the base
            // GetStringFromEnum helper and null values become "". Dictionary.Add throws on a key
            // that is already present, so pProperties must not already hold these names.
            foreach (var property in typeof(SweFiscalSerialDevice).GetProperties())
            {
                if ((property.GetValue(this, null) ?? "") is int)
                {
                    pProperties.Add(property.Name, GetStringFromEnum(property.Name, (int)property.GetValue(this, null)));
                }
                else
                {
                    pProperties.Add(property.Name, (property.GetValue(this, null) ?? "").ToString());
                }
            }
        }

        /// <summary>
        /// Sets a public property by its exact name. Byte arrays are assigned as they are; enum
        /// properties take a member name as a string or a number; other properties go through
        /// Convert.ChangeType, so "9600" sets BaudRate to 9600 and "250" sets TimeToTrigger to 250.
        /// A string given for Prefix stays a string and reaches ToByteArray. Conversion errors and
        /// read-only properties are logged and return false.
        /// </summary>
        public Boolean SetProperty(string key, object value)
        {
            LogDebug(String.Format("Setting property {0}: {1}", key, value));

            PropertyInfo property = GetType().GetProperty(key);
            if (property != null)
            {
                try
                {
                    if (value is byte[])
                    {
                        property.SetValue(this, value);
                    }
                    else
                    {
                        property.SetValue(this, property.PropertyType.IsEnum ? (value is string ? Enum.Parse(property.PropertyType, (string)value) : Enum.ToObject(property.PropertyType, value)) : Convert.ChangeType(value, property.PropertyType), null);
                    }
                    return true;
                }
                catch (Exception ex)
                {
                    LogDebug("Error setting property: " + ex.Message);
                }
            }
            else
            {
                LogDebug("Property not available: " + key);
            }

            return false;

        }

        /// <summary>
        /// An unknown key is not checked here: GetProperty returns null and the GetValue call
        /// throws.
        /// </summary>
        public object GetProperty(string key)
        {
            return GetType().GetProperty(key).GetValue(this, null);
        }

        #endregion

        #region ISerialDevice Members

        /// <summary>
        /// Creates a new SerialPort object
        /// </summary>
        /// <returns></returns>
        public Boolean OpenDevice()
        {
            // Builds a new port from the current properties, opens it, and then claims and enables
            // the device; any failure while opening leaves the error state with the exception
            // message as the last error and returns false.
            LogDebug("Opening device...");

            try
            {
                m_lastAction = DeviceAction.OPEN;

                //Clear previous
                if (m_serialPort != null)
                {
                    if (m_serialPort.IsOpen)
                    {
                        CloseDevice();
                    }

                    m_serialPort.DataReceived -= m_serialPort_DataReceived;
                    m_serialPort.Dispose();
                }

                m_serialPort = new SerialPort();
                m_serialPort.DataReceived += m_serialPort_DataReceived;

                //Set properties. If you override a  Port prop, you need to set back local prompr to make effect
                m_lastAction = DeviceAction.PORTNAME_SET;
                m_serialPort.PortName = PortName;
                m_lastAction = DeviceAction.BAUD_RATE_SET;
                m_serialPort.BaudRate = BaudRate;
                m_lastAction = DeviceAction.PARITY_SET;
                m_serialPort.Parity = (Parity)Parity;
                m_lastAction = DeviceAction.DATA_BITS_SET;
                m_serialPort.DataBits = DataBits;
                m_lastAction = DeviceAction.STOP_BITS_SET;
                // StopBits.None (0) is replaced with One, because SerialPort rejects None.
                m_serialPort.StopBits = ((int)StopBits == 0) ? StopBits.One : StopBits;
                m_lastAction = DeviceAction.HANDSHAKING_SET;
                m_serialPort.Handshake = (Handshake)Handshake;
                m_lastAction = DeviceAction.RTS_SET;
                m_serialPort.RtsEnable = RTSEnable;
                m_lastAction = DeviceAction.DTR_SET;
                m_serialPort.DtrEnable = DTREnable;

                m_lastAction = DeviceAction.OPEN;
                m_serialPort.Open();
                // Mono's SerialPort never raises DataReceived; there the port is watched for data instead.
                if (Type.GetType("Mono.Runtime") != null)
                    new System.Threading.Thread(WatchPort) { IsBackground = true }.Start(m_serialPort);
                // Idle is set only after Open succeeds.
                m_state = OposState.OPOS_S_IDLE;
            }
            catch (System.IO.IOException ex)
            {
                m_state = OposState.OPOS_S_ERROR;
                m_lastError = ex.Message;
                return false;
            }
            catch (Exception ex)
            {
                m_state = OposState.OPOS_S_ERROR;
                m_lastError = ex.Message;
                return false;
            }

            //We are not shared
            if (!ClaimDevice())
            {
                return false;
            }

            //Enable device
            if (!DeviceEnabled && !EnableDevice())
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Same as OpenDevice.
        /// </summary>
        /// <returns></returns>
        public Boolean Open()
        {
            // Same result and side effects as OpenDevice.
            return OpenDevice();
        }

        /// <summary>
        /// Mark the device as closed
        /// </summary>
        public void Close()
        {
            // The result of CloseDevice is not returned through this method.
            CloseDevice();
        }

        /// <summary>
        /// Mark the device as closed
        /// </summary>
        public Boolean CloseDevice()
        {
            // Records the closed state and the close action, and returns true when no port was
            // ever created; OpenDevice and Dispose dispose the port after calling this.
            LogDebug("Closing device...");

            if (m_serialPort == null)
            {
                LogDebug("Serial port not open, no action taken");
                return true;
            }

            try
            {
                m_lastAction = DeviceAction.CLOSE;
                m_state = OposState.OPOS_S_CLOSED;
                return true;
            }
            catch (Exception ex)
            {
                m_state = OposState.OPOS_S_ERROR;
                m_lastError = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Claim the device. Currently not applicable.
        /// </summary>
        public Boolean ClaimDevice()
        {
            // Only sets a flag; claiming never fails.
            if (!m_claimed)
            {
                m_lastAction = DeviceAction.CLAIM;
                m_claimed = true;
            }

            return true;
        }

        /// <summary>
        /// Release the device. Currently not applicable.
        /// </summary>
        /// <returns></returns>
        public Boolean ReleaseDevice()
        {
            // Clears the claim flag and always returns true.
            if (m_claimed)
            {
                m_lastAction = DeviceAction.RELEASE;
                m_claimed = false;
            }

            return true;
        }

        public Boolean EnableDevice()
        {
            // Enabling lets the data-received handler process data and allows Read.
            if (!m_enabled)
            {
                m_lastAction = DeviceAction.DEVICE_ENABLED;
                m_enabled = true;
            }

            return true;
        }

        public Boolean DisableDevice()
        {
            // Once disabled, incoming data is left unread in the port and Read throws.
            if (m_enabled)
            {
                m_lastAction = DeviceAction.DEVICE_ENABLED;
                m_enabled = false;
            }

            return true;
        }

        /// <summary>
        /// Write a string to the serial port
        /// </summary>
        /// <param name="buffer"></param>
        public void Write(string text)
        {
            // SerialPort.Write(string) encodes the text with the port's Encoding. Errors,
            // including a port that does not exist yet, are caught and leave the error state
            // instead of throwing, so callers check State or LastError.
            LogDebug("Writing: " + text);

            try
            {
                m_state = OposState.OPOS_S_BUSY;
                m_lastAction = DeviceAction.DATA_WRITE;

                m_serialPort.Write(text);

                m_state = OposState.OPOS_S_IDLE;
            }
            catch (System.IO.IOException ex)
            {
                m_state = OposState.OPOS_S_ERROR;
                m_lastError = ex.Message;
            }
            catch (Exception ex)
            {
                m_state = OposState.OPOS_S_ERROR;
                m_lastError = ex.Message;
            }
        }

        /// <summary>
        /// Write a byte array to the serial port.
        /// </summary>
        /// <param name="buffer"></param>
        /// <param name="offset"></param>
        /// <param name="count"></param>
        public void Write(byte[] buffer, int offset, int count)
        {
            // Unlike the string overload, the state is not set to busy and back to idle around
            // this write.
            LogDebug("Writing bytes...");

            try
            {
                m_serialPort.Write(buffer, offset, count);
            }
            catch (System.IO.IOException ex)
            {
                m_state = OposState.OPOS_S_ERROR;
                m_lastError = ex.Message;
            }
            catch (Exception ex)
            {
                m_state = OposState.OPOS_S_ERROR;
                m_lastError = ex.Message;
            }
        }

        /// <summary>
        /// Write a char array to the serial port.
        /// </summary>
        /// <param name="buffer"></param>
        /// <param name="offset"></param>
        /// <param name="count"></param>
        public void Write(char[] buffer, int offset, int count)
        {
            // Writes count chars starting at offset, encoded with the port's Encoding; failures
            // are recorded like the other writes.
            LogDebug(String.Format("Writing chars: {0}", buffer));

            try
            {
                m_serialPort.Write(buffer, offset, count);
            }
            catch (System.IO.IOException ex)
            {
                m_state = OposState.OPOS_S_ERROR;
                m_lastError = ex.Message;
            }
            catch (Exception ex)
            {
                m_state = OposState.OPOS_S_ERROR;
                m_lastError = ex.Message;
            }
        }


        /// <summary>
        /// Write an itteger to the serial port.
        /// </summary>
        /// <param name="buffer"></param>
        public void WriteInt(int value)
        {
            LogDebug(String.Format("Writing int: {0}", value));

            try
            {
                // The cast keeps only the low eight bits, so 65 sends 0x41 and 300 sends 0x2C.
                m_serialPort.Write(new Byte[] { (byte)value }, 0, 1);
            }
            catch (System.IO.IOException ex)
            {
                m_state = OposState.OPOS_S_ERROR;
                m_lastError = ex.Message;
            }
            catch (Exception ex)
            {
                m_state = OposState.OPOS_S_ERROR;
                m_lastError = ex.Message;
            }
        }

        /// <summary>
        /// Manual read from the serial port. The OnDataEvent event must be disabled for this to work...
        /// </summary>
        /// <returns></returns>
        public String Read()
        {
            //No event possible
            if (!m_enabled)
            {
                throw new InvalidOperationException("Serial device is not enabled!");
            }

            //Only usable with events 
            if (OnDataEvent != null)
            {
                throw new InvalidOperationException("The read method cannot be used when events are enabled!");
            }

            try
            {
                ReadToBuffer();

                string encoded = EncodeAsBase64 ?
                    Convert.ToBase64String(m_buffer.ToArray()) :
                    DecimalEncodeString(CodePage, m_buffer);

                m_buffer.Clear();

                return encoded;
            }
            catch (System.IO.IOException ex)
            {
                m_state = OposState.OPOS_S_ERROR;
                m_lastError = ex.Message;
                return "";
            }
            catch (Exception ex)
            {
                m_state = OposState.OPOS_S_ERROR;
                m_lastError = ex.Message;
                return "";
            }
        }

        #endregion

        #region IDisposable Members

        /// <summary>
        /// Marks the device closed, then disposes the port and the timer.
        /// </summary>
        public void Dispose()
        {
            CloseDevice();

            if (m_serialPort != null)
            {
                m_serialPort.Dispose();
            }

            if (m_timer != null)
            {
                m_timer.Dispose();
            }
        }

        #endregion

        #region OPOS methods

        public string LastError()
        {
            // Reads the last error through the base class.
            return GetLastError();
        }

        public int GetState()
        {
            return State;
        }

        /// <summary>
        /// Reflects the real port state, unlike State, which CloseDevice sets without touching the
        /// port.
        /// </summary>
        public bool IsOpen
        {
            get
            {
                if (m_serialPort == null)
                {
                    return false;
                }

                return m_serialPort.IsOpen;
            }
        }

        /// <summary>
        /// This function should clear all buffers
        /// </summary>
        /// <returns></returns>
        public bool ClearInput()
        {
            // Empties both byte lists and the port's input and output buffers; without a port only
            // the lists are cleared, and a port that is not open makes the discard throw, which
            // leaves the error state and returns false.
            try
            {
                m_buffer.Clear();
                m_lastBuffer.Clear();

                if (m_serialPort != null)
                {
                    m_serialPort.DiscardInBuffer();
                    m_serialPort.DiscardOutBuffer();
                }
                return true;
            }
            catch (System.IO.IOException ex)
            {
                m_state = OposState.OPOS_S_ERROR;
                m_lastError = ex.Message;
                return false;
            }
            catch (Exception ex)
            {
                m_state = OposState.OPOS_S_ERROR;
                m_lastError = ex.Message;
                return false;
            }
        }

        #endregion

        #region Interface

        /// <summary>
        /// The explicit IOposDevice, IDevice and ICustomProperty members below only forward to the
        /// base Device implementation.
        /// </summary>
        string IOposDevice.GetPropertiesText()
        {
            return base.GetPropertiesText();
        }

        Dictionary<string, string> IOposDevice.GetPropertiesDictionary()
        {
            return base.GetPropertiesDictionary();
        }

        string IOposDevice.GetDeviceType()
        {
            return base.GetDeviceType();
        }

        string IOposDevice.GetDeviceName()
        {
            return base.GetDeviceName();
        }
        string IOposDevice.GetDeviceID()
        {
            return base.GetDeviceID();
        }
        bool IOposDevice.IsVirtual()
        {
            return base.IsVirtual();
        }

        void IOposDevice.SetDeviceID(string deviceID)
        {
            base.SetDeviceID(deviceID);
        }


        //   IDevice

        string IDevice.DeviceID
        {
            get { return base.DeviceID; }
            set { base.DeviceID = value; }
        }

        string IDevice.DeviceName
        {
            get { return base.DeviceName; }
            set { base.DeviceName = value; }
        }

        /// <summary>
        /// Read-only through IDevice; Clear sets it to "SerialDevice".
        /// </summary>
        string IDevice.DeviceType
        {
            get { return base.DeviceType; }
        }

        int IDevice.BinaryConversion
        {
            get { return base.BinaryConversion; }
            set { base.BinaryConversion = value; }
        }

        int IDevice.ClaimTimeout
        {
            get { return base.ClaimTimeout; }
            set { base.ClaimTimeout = value; }
        }

        string IDevice.CustomPropertiesProfile
        {
            get { return base.CustomPropertiesProfile; }
            set { base.CustomPropertiesProfile = value; }
        }

        string IDevice.DebugFile
        {
            get { return base.DebugFile; }
            set { base.DebugFile = value; }
        }

        void IDevice.ClearErrorInformation()
        {
            base.ClearErrorInformation();
        }

        void IDevice.SetCustomPropertiesProfile(string propertiesProfileID)
        {
            base.SetCustomPropertiesProfile(propertiesProfileID);
        }

        void IDevice.AddCustomProperties(List<Objects.CustomProperty> properties)
        {
            base.AddCustomProperties(properties);
        }

        List<Objects.CustomProperty> IDevice.MyCustomProperties()
        {
            return base.MyCustomProperties();
        }

        /// <summary>
        /// Same base method as IDevice.AddCustomProperties, so both interfaces add to the same
        /// custom properties.
        /// </summary>
        void ICustomProperty.AddCustomProperties(List<Objects.CustomProperty> properties)
        {
            base.AddCustomProperties(properties);
        }

        void ICustomProperty.AddCustomProperty(Objects.CustomProperty property)
        {
            base.AddCustomProperty(property);
        }

        List<Objects.CustomProperty> ICustomProperty.GetProperties(string profileID)
        {
            // Returns the base class's custom properties for the given profile.
            return base.GetProperties(profileID);
        }

        #endregion
    }
}
