/*
 * Wraps an OPOS line display control object and drives it through the open, claim and enable
 * sequence and back through disable, release and close. Each operation records its step in
 * m_lastAction, calls the control, and then passes the control's ResultCode and ResultCodeExtended
 * to IsError, returning false when that reports an error. The character set is kept locally and
 * applied to the control only in EnableDevice, which also chooses BinaryConversion. The text
 * methods read BinaryConversion to decide whether to encode text before sending it. The explicit
 * interface members forward to same-named members.
 */
using System.Collections.Generic;
using System.Reflection;
using MelriVik.NAV.Opos.Objects;
using OposLineDisplay_CCO;

namespace MelriVik.NAV.Opos
{
    /// <summary>
    /// https://www.nrf-arts.org/devices/line-display
    /// </summary>
    public class Display : Device, System.IDisposable, IDisplay, ICustomProperty
    {
        #region Opos service

        //Initialises the ActiveX OPOSLineDisplay from the OPOS specification
        OPOSLineDisplay m_display = new OPOSLineDisplay();

        #endregion

        #region Properties
        /// <summary>
        /// Kept here, not on the control. EnableDevice pushes it to the control only when it is
        /// above zero, and the text methods pass it to DecimalEncodeString, so a change made after
        /// enabling reaches the control only on the next EnableDevice.
        /// </summary>
        int m_characterSet;
        int m_deviceSharing; // not used, but handled
        public Display()
        {
            // Set once in the constructor; IDevice.DeviceType exposes it read-only.
            DeviceType = "LineDisplay";
        }

        /// <summary>
        /// The ref arguments go straight to the control, so data and dataString hold whatever the
        /// control wrote back, even when false is returned.
        /// </summary>
        public override bool DirectIO(int command, ref int data, ref string dataString)
        {
            m_display.DirectIO(command, ref data, ref dataString);
            if (IsError(m_display.ResultCode, m_display.ResultCodeExtended))
                return false;
            return true;
        }

        public bool CheckHealth(int level, out string result)
        {
            // result is taken from CheckHealthText before the error check, so the caller gets the
            // control's text whether the call succeeded or failed.
            m_display.CheckHealth(level);
            result = m_display.CheckHealthText;
            if (IsError(m_display.ResultCode, m_display.ResultCodeExtended))
                return false;
            return true;
        }

        public override void GetProperties(Dictionary<string, string> pProperties)
        {
            // GetProperties() with no binding flags returns the public properties, inherited ones
            // included, so every public getter of this class is read, and each one may query the
            // control.
            var properties = typeof(Display).GetProperties();
            foreach (var property in properties)
            {
                try
                {
                    // For int values, GetStringFromEnum receives the property name together with
                    // the number. Values of any other type use ToString, and null is stored as an
                    // empty string.
                    if (property.GetValue(this, null)  is int)
                        pProperties.Add(property.Name,
                                        GetStringFromEnum(property.Name, (int) property.GetValue(this, null)));
                    else
                        pProperties.Add(property.Name, (property.GetValue(this, null) ?? "").ToString());
                }
                catch (System.Exception ex)
                {
                    // A getter that throws, for example one that reads the control before it is
                    // open, stores the exception message as that property's value, and the loop
                    // then moves on to the next property.
                    pProperties.Add(property.Name, ex.Message);
                }
            }
        }

        #endregion

        #region Methods (Device)

        /// <summary>
        /// Each stage stops at the first failure and returns false. That leaves the control open
        /// but unclaimed, or claimed but not enabled, and m_lastAction names the step that failed.
        /// </summary>
        public bool OpenDevice()
        {
            m_lastAction = DeviceAction.Open;
            m_display.Open(DeviceName);
            // Open reports through OpenResult rather than ResultCode. IsOpenError receives
            // m_lastError by reference, so it can update it.
            if (OposConstants.IsOpenError(m_display.OpenResult, ref m_lastError))
                return false;
            if (!ClaimDevice())
                return false;
            // EnableDevice runs only when the control is not yet enabled, so the character set and
            // BinaryConversion steps are skipped on an already enabled device.
            if (!DeviceEnabled)
                if (!EnableDevice())
                    return false;
            return true;
        }

        public bool ClaimDevice()
        {
            // A device that is already claimed is not claimed again, and ClaimTimeout is passed
            // through unchanged.
            if (!m_display.Claimed)
            {
                m_lastAction = DeviceAction.Claim;
                m_display.ClaimDevice(ClaimTimeout);
                if (IsError(m_display.ResultCode, m_display.ResultCodeExtended))
                    return false;
            }
            m_lastAction = DeviceAction.SetDeviceAttributes;
            if (IsError(m_display.ResultCode, m_display.ResultCodeExtended))
                return false;
            return true;
        }

        public bool EnableDevice()
        {
            // Only the enable step is guarded; the character set and BinaryConversion steps below
            // run on every call.
            if (!m_display.DeviceEnabled)
            {
                m_lastAction = DeviceAction.EnableDeviceFirst;
                m_display.DeviceEnabled = true;
                if (IsError(m_display.ResultCode, m_display.ResultCodeExtended))
                    return false;
            }

            // A value of zero or below leaves the control's own character set untouched.
            if (m_characterSet > 0)
            {
                m_lastAction = DeviceAction.SetCharacterSet;
                m_display.CharacterSet = m_characterSet;        
                if (IsError(m_display.ResultCode, m_display.ResultCodeExtended))
                    return false;
            }

            // When EncodingIsSupported accepts m_characterSet, BinaryConversion becomes
            // OPOS_BC_DECIMAL. Otherwise it becomes OPOS_BC_NONE, which is zero in the OPOS
            // standard, and DisplayText then sends text unchanged.
            if (EncodingIsSupported(m_characterSet))
            {
                // With decimal conversion on, text reaches the control through DecimalEncodeString
                // rather than as a plain string.
                BinaryConversion = (int)OposConstants.OPOS_BC_DECIMAL;
            }
            else
            {
                BinaryConversion = (int)OposConstants.OPOS_BC_NONE;
            }
            // Written in both branches, so the control and the local BinaryConversion agree after
            // a successful enable.
            m_display.BinaryConversion = BinaryConversion;
            if (IsError(m_display.ResultCode, m_display.ResultCodeExtended))
                return false;
            return true;
        }

        public bool DisableDevice()
        {
            // An already disabled device returns true without touching the control.
            if (m_display.DeviceEnabled)
            {
                m_lastAction = DeviceAction.EnableDeviceFirst;
                m_display.DeviceEnabled = false;
                if (IsError(m_display.ResultCode, m_display.ResultCodeExtended))
                    return false;
            }
            return true;
        }

        public bool ReleaseDevice()
        {
            // A device that is not claimed returns true, so release can be called more than once.
            if(m_display.Claimed)
            {
                m_lastAction = DeviceAction.Release;
                m_display.ReleaseDevice();
                if (IsError(m_display.ResultCode, m_display.ResultCodeExtended))
                    return false;
            }
            return true;
        }

        public bool CloseDevice()
        {
            m_lastAction = DeviceAction.Close;
            // Close is called whatever the current state, and its outcome is judged from
            // ResultCode like the other calls.
            m_display.Close();
            if (IsError(m_display.ResultCode, m_display.ResultCodeExtended))
                return false;
            return true;
        }
        
        public void Dispose()
        {
            // The control is closed only when State equals OPOS_S_IDLE. In any other state it is
            // released without closing, and m_display must not be used after Dispose.
            if (State == OposConstants.OPOS_S_IDLE)
                CloseDevice();
            System.Runtime.InteropServices.Marshal.ReleaseComObject(m_display);
        }
        #endregion

        #region Getters & Setters

        /// <summary>
        /// Read live from the control, unlike CharacterSet, which returns the locally stored value.
        /// </summary>
        public bool DeviceEnabled { get { return m_display.DeviceEnabled; } }
        public override int State { get { return m_display.State; } }

        public override int CapPowerReporting {get{return m_display.CapPowerReporting;} }

        public override int PowerNotify
        {
            get { return m_display.PowerNotify; }
        }

        public override int PowerState
        {
            get{return m_display.PowerState; }
        }

        /// <summary>
        /// Setting this changes only m_characterSet; nothing is sent to the control here.
        /// </summary>
        public int CharacterSet
        {
            get { return m_characterSet; }
            set
            {
                m_characterSet = value;
            }
        }

        public string CharacterSetList
        {
            get { return m_display.CharacterSetList; }
        }

        public bool ClearText()
        {
            m_lastAction = DeviceAction.ClearText;
            m_display.ClearText();
            if (IsError(m_display.ResultCode, m_display.ResultCodeExtended))
                return false;
            return true;
        }

        public bool DisplayText(string text, int attributes)
        {
            m_lastAction = DeviceAction.DisplayText;
            // With BinaryConversion at OPOS_BC_DECIMAL the text is converted with
            // DecimalEncodeString using m_characterSet. At zero the string is passed as it is.
            m_display.DisplayText(BinaryConversion > 0 ? DecimalEncodeString(m_characterSet, text) : text, attributes);
            if (IsError(m_display.ResultCode, m_display.ResultCodeExtended))
                return false;
            return true;
        }

        public bool DisplayTextAt(int row, int column, string text, int attributes)
        {
            m_lastAction = DeviceAction.DisplayTextAt;
            // Text is encoded the same way as in DisplayText, while row and column go to the
            // control unchanged.
            m_display.DisplayTextAt(row, column, BinaryConversion > 0 ? DecimalEncodeString(m_characterSet, text) : text, attributes);
            if (IsError(m_display.ResultCode, m_display.ResultCodeExtended))
                return false;
            return true;
        }
        /// <summary>
        /// Currently not used,
        /// </summary>
        public int DeviceSharing
        {
            get { return m_deviceSharing; }
            set { m_deviceSharing = value; }
        }

        #endregion

        #region Interface implementation

        /// <summary>
        /// These explicit implementations forward to the inherited members, so a call through
        /// IOposDevice, IDevice or ICustomProperty works on the same state as a direct call.
        /// </summary>
        string IOposDevice.GetPropertiesText()
        {
            return GetPropertiesText();
        }

        Dictionary<string, string> IOposDevice.GetPropertiesDictionary()
        {
            return GetPropertiesDictionary();
        }

        string IOposDevice.GetDeviceType()
        {
            return GetDeviceType();
        }

        string IOposDevice.GetDeviceName()
        {
            return GetDeviceName();
        }

        string IOposDevice.GetDeviceID()
        {
            return GetDeviceID();
        }

        bool IOposDevice.IsVirtual()
        {
            return IsVirtual();
        }

        void IOposDevice.SetDeviceID(string deviceID)
        {
            SetDeviceID(deviceID);
        }

        string IDevice.DeviceID
        {
            get { return DeviceID; }
            set { DeviceID = value; }
        }

        string IDevice.DeviceName
        {
            get { return DeviceName; }
            set { DeviceName = value; }
        }

        string IDevice.DeviceType
        {
            get { return DeviceType; }
        }

        int IDevice.BinaryConversion
        {
            get { return BinaryConversion; }
            // Only the local value changes here. EnableDevice recomputes BinaryConversion from the
            // character set and writes that result to the control, so a value set here is replaced
            // on the next enable.
            set { BinaryConversion = value; }
        }

        int IDevice.ClaimTimeout
        {
            get { return ClaimTimeout; }
            set { ClaimTimeout = value; }
        }

        string IDevice.CustomPropertiesProfile
        {
            get { return CustomPropertiesProfile; }
            set { CustomPropertiesProfile = value; }
        }

        string IDevice.DebugFile
        {
            get { return DebugFile; }
            set { DebugFile = value; }
        }

        void IDevice.ClearErrorInformation()
        {
            ClearErrorInformation();
        }

        void IDevice.SetCustomPropertiesProfile(string propertiesProfileID)
        {
            SetCustomPropertiesProfile(propertiesProfileID);
        }

        void IDevice.AddCustomProperties(System.Collections.Generic.List<CustomProperty> properties)
        {
            AddCustomProperties(properties);
        }

        List<CustomProperty> IDevice.MyCustomProperties()
        {
            return MyCustomProperties();
        }

        void ICustomProperty.AddCustomProperties(List<CustomProperty> properties)
        {
            AddCustomProperties(properties);
        }

        void ICustomProperty.AddCustomProperty(CustomProperty property)
        {
            AddCustomProperty(property);
        }

        /// <summary>
        /// This is a different overload from the GetProperties override above; it takes a profile
        /// id and returns a list rather than filling a dictionary.
        /// </summary>
        List<CustomProperty> ICustomProperty.GetProperties(string profileID)
        {
            return GetProperties(profileID);
        }

        #endregion
    }
}
