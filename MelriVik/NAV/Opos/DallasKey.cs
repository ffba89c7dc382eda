/*
 * Turns newline-terminated text from a serial-port key reader into data events, behind open, claim
 * and enable calls. OpenDevice builds a fresh SerialPort from the configurable port settings,
 * opens it, then claims and enables the device. Received characters collect in a buffer until
 * '\n', and the trimmed line is raised through OnDataEvent. Under Mono a background thread polls
 * the port and calls the same handler. Properties can be set and read by name through reflection,
 * and the explicit interface members forward to the Device base class.
 */
using ControlState = MelriVik.NAV.Opos.OposConstants.DeviceState;

namespace MelriVik.NAV.Opos
{
    using System;
    using System.Collections.Generic;
    using System.IO.Ports;
    using System.Runtime.InteropServices;
    using System.Runtime.Serialization;

    /// <summary>
    /// Exposed to COM with no generated class interface; COM clients receive events through
    /// IDallasKeyDeviceEvents.
    /// </summary>
    [ComVisible(true), Guid("14D020C0-27A9-482A-96AB-046D9409F287"), ClassInterface(ClassInterfaceType.None), ComSourceInterfaces(typeof(IDallasKeyDeviceEvents))]
    public class DallasKey : Device, IDisposable, IDallasKey, IOposDevice, IDevice, ICustomProperty
    {
        /// <summary>
        /// Each instance owns its own port and handler.
        /// </summary>
        private SerialPort m_dallasKey;
        /// <summary>
        /// Only a flag toggled by ClaimDevice and ReleaseDevice; reading data checks m_enabled, not
        /// this.
        /// </summary>
        private bool m_claimed;
        /// <summary>
        /// Occurs when data events occur.
        /// </summary>
        public event EventHandler<DallasKeyEventArgs> OnDataEvent;

        [DataMember]
        public bool DeviceEnabled
        {
            get
            {
                // The constructor always creates a port, so a new instance already reports true
                // here because m_enabled starts true.
                if (m_dallasKey == null)
                {
                    return false;
                }
                return m_enabled;
            }
        }

        [DataMember]
        public string PortName { get; set; }

        [DataMember]
        public Parity Parity { get; set; }

        [DataMember]
        public int BaudRate { get; set; }

        [DataMember]
        public int DataBits { get; set; }

        [DataMember]
        public Handshake Handshake { get; set; }

        [DataMember]
        public StopBits StopBits { get; set; }

        public override int State
        {
            get
            {
                // m_state is stored as long and narrowed to int here; it holds Closed, Idle or
                // Error.
                return (int)m_state;
            }
        }

        /// <summary>
        /// Starts Closed; OpenDevice moves it to Idle or Error, and CloseDevice moves it back to
        /// Closed.
        /// </summary>
        private long m_state = (long)ControlState.Closed;
        /// <summary>
        /// Keeps a partial line between DataReceived calls, so a key split across two reads is
        /// joined before the event fires.
        /// </summary>
        private string m_buffer = "";
        private bool m_enabled = true;

        /// <summary>
        /// DallasKey - Opos Constructor
        /// </summary>
        public DallasKey()
        {
            // This port gets no settings; OpenDevice disposes it and builds a new one from the
            // current properties.
            m_dallasKey = new SerialPort();
            m_dallasKey.DataReceived += DallasKey_DataReceived;
            Clear();
        }
        /// <summary>
        /// Resets the base state and the defaults (COM1, 9600 baud, 8 data bits, no parity, one
        /// stop bit, no handshake); an already open port keeps its settings until the next
        /// OpenDevice.
        /// </summary>
        public void Clear()
        {
            base.Clear();
            PortName = "COM1";
            base.DeviceType = "DallasKey";
            BaudRate = 9600;
            Parity = Parity.None;
            DataBits = 8;
            Handshake = Handshake.None;
            StopBits = StopBits.One;
        }

        /// <summary>
        ///  Event handler method for Dallas Key serial port
        /// </summary>
        /// <param name="sender">serila port object</param>
        /// <param name="e">SerialDataReceivedEventArgs object</param>
        private void DallasKey_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            LogDebug("Data received...");
            // When disabled or with no subscriber nothing is read, so the bytes stay in the port's
            // receive buffer.
            if (m_enabled && OnDataEvent != null)
            {
                LogDebug("Processing data...");
                string serialData = ((SerialPort)sender).ReadExisting(); //Get the data from the port         
                char[] dataBuffer = serialData.ToCharArray(); //Convert the buffer string to an array of chars
                // Example: a read of "AB\nC" raises one event with "AB" and leaves "C" in m_buffer
                // for the next read.
                for (int i = 0; i < dataBuffer.Length; i++)
                {
                    char newChar = dataBuffer[i];
                    m_buffer += newChar.ToString(); //Append the new char to the buffer string

                    if (newChar == '\n')  //Check for the newline character which signals end of input
                    {
                        LogDebug(string.Format("Dallas Key -  OnDataEvent: {0}", m_buffer));
                        // Trim also strips a '\r' before the newline. SerialPort raises
                        // DataReceived on a secondary thread, so subscribers run on that thread.
                        OnDataEvent(this, new DallasKeyEventArgs(DeviceName, m_buffer.Trim()));
                        m_buffer = ""; //Clear buffer
                    }
                }
            }
        }
        /// <summary>
        /// Polls every 50 ms while the port is open and calls the handler with null event args,
        /// which the handler does not use; any exception ends the loop.
        /// </summary>
        private void WatchPort(object serialPort)
        {
            var port = (SerialPort)serialPort;
            try
            {
                while (port.IsOpen)
                {
                    if (port.BytesToRead > 0)
                        DallasKey_DataReceived(port, null);
                    System.Threading.Thread.Sleep(50);
                }
            }
            catch (Exception) { /* The port was closed. */ }
        }

        /// <summary>
        /// Looks up a public property by exact name. Enum properties accept a name string
        /// (Enum.Parse) or a number (Enum.ToObject); other types go through Convert.ChangeType.
        /// Example: ("BaudRate", "19200") stores the int 19200, and ("Parity", "Even") stores
        /// Parity.Even. A missing property, a failed conversion or a read-only property such as
        /// DeviceEnabled is logged and returns false.
        /// </summary>
        public bool SetProperty(string key, object value)
        {
            LogDebug(string.Format("Setting property {0}: {1}", key, value));
            Type typeOfThisObject = this.GetType();
            System.Reflection.PropertyInfo pinfo = typeOfThisObject.GetProperty(key);
            if (pinfo != null)
            {
                try
                {
                    if (value is byte[])
                    {
                        pinfo.SetValue(this, value, null);
                    }
                    else
                    {
                        pinfo.SetValue(this, pinfo.PropertyType.IsEnum ? (value is string ? Enum.Parse(pinfo.PropertyType, (string)value) : Enum.ToObject(pinfo.PropertyType, value)) : Convert.ChangeType(value, pinfo.PropertyType), null);
                    }
                    return true;
                }
                catch ( Exception e)
                {
                    LogDebug("Error setting property: " + e.Message);
                }
            }
            else
            {
                LogDebug("Property not available: " + key);
            }
            return false;
        }
        /// <summary>
        /// The key must name a public property; the value is returned as stored, with no
        /// conversion.
        /// </summary>
        public object GetProperty(string key)
        {
            Type typeOfThisObject = this.GetType();
            return typeOfThisObject.GetProperty(key).GetValue(this, null);
        }

        /// <summary>
        /// Walks every public property of DallasKey. Boxed int values, such as BaudRate 9600, go
        /// through GetStringFromEnum with the property name, while enum values like Parity are not
        /// int and give their name via ToString. Null becomes "", and a getter exception stores its
        /// message as the value. Entries are added with Add, so pProperties must not already hold
        /// these names.
        /// </summary>
        public override void GetProperties(System.Collections.Generic.Dictionary<string, string> pProperties)
        {
            System.Reflection.PropertyInfo[] pinfo = typeof(DallasKey).GetProperties();
            foreach (System.Reflection.PropertyInfo info in pinfo)
            {
                try
                {
                    if ((info.GetValue(this, null) ?? "") is int)
                    {
                        pProperties.Add(info.Name, GetStringFromEnum(info.Name, (int)info.GetValue(this, null)));
                    }
                    else
                    {
                        pProperties.Add(info.Name, (info.GetValue(this, null) ?? "").ToString());
                    }
                }
                catch (Exception ex)
                {
                    pProperties.Add(info.Name, ex.Message);
                }
            }
        }
        /// <summary>
        /// Internal method to check and trigger OnDataEvent .
        /// </summary>
        private void DallasKeyOnOnData(string inputData)
        {
            if (OnDataEvent != null)
            {
                OnDataEvent(this, new DallasKeyEventArgs(DeviceName, inputData.Trim()));
            }
        }

        /// <summary>
        /// Any existing port is closed if open, unhooked and disposed, so that changed settings
        /// take effect on a fresh SerialPort. m_lastAction is set before each step, so after a
        /// failure it names the setting or call that threw, m_lastError holds the message, the
        /// state becomes Error and false is returned.
        /// </summary>
        public bool OpenDevice()
        {
            LogDebug("Opening device...");
            try
            {
                m_lastAction = DeviceAction.Open;
                if (m_dallasKey != null)
                {                  
                    if (m_dallasKey.IsOpen)
                    {
                        CloseDevice();
                    }
                    m_dallasKey.DataReceived -= DallasKey_DataReceived;
                    m_dallasKey.Dispose();                    
                }
                m_dallasKey = new SerialPort();
                m_dallasKey.DataReceived += DallasKey_DataReceived;
    
                m_lastAction = DeviceAction.Set_PortName;
                m_dallasKey.PortName = PortName;

                m_lastAction = DeviceAction.Set_BaudRate;
                m_dallasKey.BaudRate = BaudRate;

                m_lastAction = DeviceAction.Set_Parity;
                m_dallasKey.Parity = Parity;

                m_lastAction = DeviceAction.Set_DataBits;
                m_dallasKey.DataBits = DataBits;

                m_lastAction = DeviceAction.Set_StopBits;
                // SerialPort rejects StopBits.None, so it is mapped to One.
                m_dallasKey.StopBits = (StopBits == StopBits.None) ? StopBits.One : this.StopBits;

                m_lastAction = DeviceAction.Set_Handshake;
                m_dallasKey.Handshake = Handshake;

                m_lastAction = DeviceAction.Open;
                m_dallasKey.Open();
                // Mono's SerialPort never raises DataReceived; there the port is watched for data instead.
                if (Type.GetType("Mono.Runtime") != null)
                    new System.Threading.Thread(WatchPort) { IsBackground = true }.Start(m_dallasKey);
                // Idle is set only after Open succeeded; claim and enable follow outside the try.
                m_state = (long)ControlState.Idle;
            }
            catch (System.IO.IOException e)
            {
                m_state = (long)ControlState.Error;
                m_lastError = e.Message;
                return false;
            }
            catch (Exception e)
            {
                m_state = (long)ControlState.Error;
                m_lastError = e.Message;
                return false;
            }
            
            if (!ClaimDevice())
            {
                return false;
            }
            // EnableDevice is needed only if DisableDevice cleared m_enabled earlier.
            if (!DeviceEnabled && !EnableDevice())
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Closing leaves m_claimed, m_enabled and any partial line in m_buffer as they are; the
        /// Mono watcher loop ends once IsOpen turns false.
        /// </summary>
        public bool CloseDevice()
        {
            m_lastAction = DeviceAction.Close;
            m_state = (long)ControlState.Closed;            
            m_dallasKey.Close();
            return true;
        }
        /// <summary>
        /// Idempotent and always returns true; m_lastAction changes only when the flag actually
        /// changes.
        /// </summary>
        public bool ClaimDevice()
        {
            if (!m_claimed)
            {
                m_lastAction = DeviceAction.Claim;
                m_claimed = true;
            }
            return true;
        }
        public bool ReleaseDevice()
        {
            if (m_claimed)
            {
                m_lastAction = DeviceAction.Release;
                m_claimed = false;
            }
            return true;
        }
        /// <summary>
        /// Enabling and disabling switch whether DataReceived reads and raises data; both record
        /// DeviceAction.Else.
        /// </summary>
        public bool EnableDevice()
        {
            if (!m_enabled)
            {
                m_lastAction = DeviceAction.Else;
                m_enabled = true;
            }
            return true;
        }
        public bool DisableDevice()
        {
            if (m_enabled )
            {
                m_lastAction = DeviceAction.Else;
                m_enabled = false;
            }
            return true;
        }
        /// <summary>
        /// The level is ignored and success is always reported with a fixed text.
        /// </summary>
        public bool CheckHealth(int level, out string result)
        {
            result = "Not Implemented : Success";
            return true;
        }

        /// <summary>
        /// Leaves the state Closed; the SerialPort object itself is disposed only when OpenDevice
        /// replaces it.
        /// </summary>
        public void Dispose()
        {
            CloseDevice();
        }

        //Added, just to solve ambiguity
        string IOposDevice.GetPropertiesText()
        {
            // The IOposDevice members below forward straight to the Device base implementation.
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
        /// <summary>
        /// The IDevice members forward to the base properties and methods.
        /// </summary>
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
        /// Read-only through IDevice; Clear sets it to "DallasKey" through the base property.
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
        void IDevice.AddCustomProperties(System.Collections.Generic.List<MelriVik.NAV.Opos.Objects.CustomProperty> properties)
        {
            base.AddCustomProperties(properties);
        }
        List<MelriVik.NAV.Opos.Objects.CustomProperty> IDevice.MyCustomProperties()
        {
            return base.MyCustomProperties();
        }

        /// <summary>
        /// The ICustomProperty members also forward to the base, sharing its custom property store
        /// with the IDevice members.
        /// </summary>
        void ICustomProperty.AddCustomProperties(List<MelriVik.NAV.Opos.Objects.CustomProperty> properties)
        {
            base.AddCustomProperties(properties);
        }

        void ICustomProperty.AddCustomProperty(MelriVik.NAV.Opos.Objects.CustomProperty property)
        {
            base.AddCustomProperty(property);
        }        
        List<MelriVik.NAV.Opos.Objects.CustomProperty> ICustomProperty.GetProperties(string profileID)
        {
            return base.GetProperties(profileID);
        }
    }
}
