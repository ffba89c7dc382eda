using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;

using MelriVik.NAV.Opos.Objects;
using MelriVik.NAV.Opos.Properties;

namespace MelriVik.NAV.Opos
{
    /// <summary>
    /// Base class for devices. It keeps the OPOS error state, text encoding helpers and a list of
    /// custom properties.
    /// </summary>
    public class Device
    {
        private string m_deviceID;
        private string m_deviceName;
        private string m_deviceType;
        private int m_claimTimeout;
        protected DeviceAction m_lastAction;
        protected string m_lastError;
        protected string m_lastErrorExtended;
        protected int m_lastErrorNo;
        protected int m_lastErrorExtendedNo;
        protected List<EncodingInfo> m_EncodingInfo;
        protected List<CustomProperty> m_CustomProperties;
        private OposConstants.BinaryConversion m_binaryConversion;

        public Device()
        {
            // Resets every field so a new device starts with empty IDs and the default claim
            // timeout.
            Clear();
         }

        /// <summary>
        /// Clears all member attributes
        /// </summary>
        public void Clear()
        {
            m_deviceID = "";
            m_deviceName = "";
            m_deviceType = "";
            m_claimTimeout = 3000;
            ClearErrorInformation();

            // Set to null so the list of encodings is rebuilt the next time EncodingIsSupported
            // runs.
            m_EncodingInfo = null;
            m_binaryConversion = OposConstants.BinaryConversion.OPOS_BC_NONE;
        }

        /// <summary>
        /// Clears error informations
        /// </summary>
        public void ClearErrorInformation()
        {
            m_lastError = "";
            m_lastErrorExtended = "";
            // -1 means no error has been recorded. Zero is the OPOS success code.
            m_lastErrorNo = -1;
            m_lastErrorExtendedNo = -1;
        }

        /// <summary>
        /// OPOS method for returning device properties
        /// </summary>
        /// <param name="pProperties">Object for keeping properties for returning</param>
        public virtual void GetProperties(Dictionary<string, string> pProperties)
        {

        }

        /// <summary>
        /// Returns device type, name and device properties in string
        /// </summary>
        /// <returns>Device type, name and device properties in string</returns>
        public string GetPropertiesText()
        {
            StringBuilder propertiesText = new StringBuilder();
            propertiesText.AppendLine(GetDeviceType() + ": " + GetDeviceName());
            Dictionary<string, string> props = new Dictionary<string, string>();
            // Subclasses fill the dictionary. The base method adds nothing, so the text then holds
            // only the type and name line.
            GetProperties(props);
            foreach (KeyValuePair<string, string> pair in props)
            {
                // Pads the key to 30 characters so the values line up in one column.
                propertiesText.AppendLine(string.Format("{0,-30}: {1}", pair.Key, pair.Value));
            }
            return propertiesText.ToString();
        }

        /// <summary>
        /// Returns device type, name and device properties as a Instance of the Dictionary class
        /// </summary>
        public Dictionary<string, string> GetPropertiesDictionary()
        {
            Dictionary<string, string> pDictionary = new Dictionary<string, string>();
            GetProperties(pDictionary);
            return pDictionary;
        }

        /// <summary>
        /// OPOS method for extra commands
        /// </summary>
        /// <param name="command">Command</param>
        /// <param name="data">Data in</param>
        /// <param name="dataString">String parameter</param>
        public virtual bool DirectIO(int command, ref int data, ref string dataString)
        {
            // The base class supports no DirectIO commands and always returns false.
            return false;
        }

        /// <summary>
        /// Returns true if there is any error
        /// </summary>
        /// <param name="errorNo">OPOS error code</param>
        /// <param name="errorNoExtended">OPOS extended error code</param>
        protected bool IsError(int errorNo, int errorNoExtended)
        {
            // Zero is success. The earlier error information is kept.
            if (errorNo == OposConstants.OPOS_SUCCESS) return false;

            // Clears the earlier error first so that text left from it does not mix with the new
            // one.
            ClearErrorInformation();

            // OposConstants fills m_lastError with the error text.
            if (OposConstants.IsError(errorNo, errorNoExtended, ref m_lastError))
            {
                m_lastErrorNo = errorNo;
                m_lastErrorExtendedNo = errorNoExtended;
                // The extended text is set only for positive extended codes. Zero or negative
                // codes leave it empty.
                if (errorNoExtended > 0)
                {
                    SetExtendedErrorText(errorNoExtended);
                }
                return true;
            }
            else // extended code not recognized, but standard error informations are set above.
            {
                return true;
            }
        }

        /// <summary>
        /// Virtual method - Sets the correct extended error text from the error code. To be overridden by the control (device)
        /// </summary>
        public virtual void SetExtendedErrorText(int errorNoExtended)
        {
            m_lastErrorExtended = errorNoExtended.ToString();
        }

        /// <summary>
        /// Returns last error extended code in human readable form
        /// </summary>
        public virtual string GetLastError()
        {
            // Always starts with the standard error line. The extended part is added only if text
            // was recorded.
            StringBuilder lastError = new StringBuilder(Resources.Error + ": ");
            lastError.AppendLine(m_lastError);
            if (!String.IsNullOrEmpty(m_lastErrorExtended))
            {
                lastError.AppendLine(Resources.Extended + ":");
                lastError.AppendLine(m_lastErrorExtended);
            }
            return lastError.ToString();
        }

        /// <summary>
        /// Returns non-OPOS last error extended code in human readable form
        /// </summary>
        public virtual string GetLastErrorInfo()
        {
            StringBuilder lastError = new StringBuilder();
            lastError.AppendLine(Resources.DeviceType + ": " + DeviceType.ToString());
            // m_lastAction is never set in this class, so it shows the enum default unless a
            // subclass sets it.
            lastError.AppendLine(Resources.LastAction + ": " + m_lastAction.ToString());
            return lastError.ToString();
        }
        
        /// <summary>
        /// Returns last OPOS error code
        /// </summary>
        public virtual int GetLastErrorNo()
        {
            return m_lastErrorNo;
        }

        /// <summary>
        /// Returns last extended OPOS error code
        /// </summary>
        public virtual int GetLastErrorExtendedNo()
        {
            return m_lastErrorExtendedNo;
        }

        /// <summary>
        /// Returns device ID
        /// </summary>
        public string DeviceID { get { return m_deviceID; } set { m_deviceID = value; } }
        /// <summary>
        /// Returns device name
        /// </summary>
        public string DeviceName { get { return m_deviceName; } set { m_deviceName = value; } }
        /// <summary>
        /// Returns device type
        /// </summary>
        public string DeviceType { get { return m_deviceType; } set { m_deviceType = value; } }
        /// <summary>
        /// Returns OPOS claim timeout in milliseconds
        /// </summary>
        public int ClaimTimeout { get { return m_claimTimeout; } set { m_claimTimeout = value; } }
        /// <summary>
        /// Returns OPOS binary conversion
        /// </summary>
        public int BinaryConversion { get { return (int)m_binaryConversion; } set { m_binaryConversion = (OposConstants.BinaryConversion)value; } }
        /// <summary>
        /// Returns device profile
        /// </summary>

        public string CustomPropertiesProfile { get; set; }

        /// <summary>
        /// Returns device log file (only for debugging)
        /// </summary>
        public string DebugFile { get; set; }
        /// <summary>
        /// Returns device supported character encodings
        /// </summary>
        public List<EncodingInfo> EncodingInfoList { get { return m_EncodingInfo; } }

        /// <summary>
        /// OPOS power capabilities
        /// </summary>
        public virtual int CapPowerReporting { get { return (int)OposConstants.OPOS_PR_NONE; } }

        /// <summary>
        /// OPOS power notification properties
        /// </summary>
        public virtual int PowerNotify { get { return (int)OposConstants.OPOS_PN_DISABLED; } }

        /// <summary>
        /// OPOS power state
        /// </summary>
        public virtual int PowerState { get { return (int)OposConstants.OPOS_PS_UNKNOWN; } }

        /// <summary>
        /// The base class always reports the closed state. Subclasses override it.
        /// </summary>
        public virtual int State { get { return (int)OposConstants.OPOS_S_CLOSED; } }

        /// <summary>
        /// Returns human readable form of enum value
        /// </summary>
        /// <param name="name">Name of the enum</param>
        /// <param name="value">Value of the enum</param>
        protected string GetStringFromEnum(string name, int value)
        {
            // Only these four property names are turned into text. Any other name gives the plain
            // number.
            switch (name)
            {

                case "State": return OposConstants.GetStateFromCode(value);
                case "PowerState": return OposConstants.GetPowerStateFromCode(value);
                case "PowerNotify": return OposConstants.GetPowerNotifyFromCode(value);
                case "CapPowerReporting": return OposConstants.GetCapPowerReportingFromCode(value);
                default: return value.ToString();
            }
        }

        /// <summary>
        /// Returns true if character set is available
        /// </summary>
        /// <param name="charset">Character set number</param>
        public bool EncodingIsSupported(int charset)
        {
            // Code pages 0, 997, 998 and 999 are always reported as unsupported, before the system
            // list is checked.
            if (charset == 0 || charset == 997 || charset == 998 || charset == 999) return false;
            // The list of installed encodings is built lazily once and then cached on this
            // instance.
            if (m_EncodingInfo == null) m_EncodingInfo = System.Text.Encoding.GetEncodings().ToList();
            return m_EncodingInfo.Any(a => a.CodePage == charset);
        }

        /// <summary>
        /// Encodes a string converting all characters to decimal values. Returns a single digit string, each trio representing decimals
        /// </summary>
        /// <param name="charset">Character set number. Look up ISO 8859-n encodings in wiki</param>
        /// <param name="data">String input</param>
        public string DecimalEncodeString(int charset, string data)
        {
            // If the code page is not supported, the input is returned unchanged rather than as
            // digits.
            if (!EncodingIsSupported(charset)) return data;

            var bytes = Encoding.GetEncoding(charset).GetBytes(data);
            return ConvertBytesToStringOfBytes(bytes);
        }

        /// <summary>
        /// Writes every byte as three decimal digits. For example bytes 65 and 7 give "065007", so
        /// the output is three times the byte count.
        /// </summary>
        public string ConvertBytesToStringOfBytes(byte[] bytes)
        {
            StringBuilder sb = new StringBuilder();
            foreach (byte b in bytes)
            {
                string r = Convert.ToString(b);
                r = r.PadLeft(3, '0');
                sb.Append(r);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Decodes a string already decoded to decimals. No length limit. Not static so each object can set it's default code page
        /// </summary>
        /// <param name="charset">Character set number. Look up ISO 8859-n encodings in wiki</param>
        /// <param name="data">Decimal coded string as an array of bytes</param>
        public string DecimalEncodeString(int charset, byte[] data)
        {

            // If the code page is not supported, the system default ANSI code page is used, so the
            // result can vary from machine to machine.
            if (!EncodingIsSupported(charset))
            {
                // Unlike the string overload, this one never returns the input unchanged.
                return Encoding.Default.GetString(data);
            }
            return Encoding.GetEncoding(charset).GetString(data);
        }

        /// <summary>
        /// Decodes a string already decoded to decimals. No length limit. Not static so each object can set it's default code page
        /// </summary>
        /// <param name="charset">Character set number. Look up ISO 8859-n encodings in wiki</param>
        /// <param name="data">Decimal coded string herein as a list of bytes</param>
        public string DecimalEncodeString(int charset, List<byte> data)
        {
            // A null list throws ArgumentNullException from ToArray.
            return DecimalEncodeString(charset, data.ToArray());
        }

        public byte[] DecimalEncodeStringToByte(int charset, string data)
        {
            // Falls back to the system default code page, the same as the byte[] overload.
            if (!EncodingIsSupported(charset))
            {
                return Encoding.Default.GetBytes(data);
            }
            return Encoding.GetEncoding(charset).GetBytes(data);
        }

        /// <summary>
        /// Returns true if the device is a virtual serial device
        /// </summary>
        public bool IsVirtual()
        {
            // Always false in the base class, and it cannot be overridden because it is not
            // virtual.
            return false;
        }

        /// <summary>
        /// Returns device type
        /// </summary>
        /// <returns>Current device type</returns>
        public string GetDeviceType()
        {
            return DeviceType;
        }

        /// <summary>
        /// Returns device name
        /// </summary>
        /// <returns>Current device name</returns>
        public string GetDeviceName()
        {
            return DeviceName;
        }

        /// <summary>
        /// Returns device ID
        /// </summary>
        /// <returns>Current device ID</returns>
        public string GetDeviceID()
        {
            return DeviceID;
        }

        /// <summary>
        /// Sets device ID
        /// </summary>
        public void SetDeviceID(string deviceID)
        {
            DeviceID = deviceID;
        }

        /// <summary>
        /// Sets device properties from a string containing device definition XML
        /// </summary>
        public virtual bool LoadConfigXml(string configXml)
        {
            // The base class does not load any config. It records an error and returns false.
            m_lastError = "LoadConfig is not implemented in OPOS " + m_deviceType + " implementation class.";
            return false;
        }

        /// <summary>
        /// Logs debug files (developer only use!!!)
        /// </summary>
        public virtual void LogDebug(string value)
        {
            // Logging is off while DebugFile is null or empty. Each value is written as one
            // CRLF-ended line.
            if (!String.IsNullOrEmpty(DebugFile))
            {
                File.AppendAllText(DebugFile, value + "\r\n");
            }
        }

        /// <summary>
        /// Set profile file to choose custom properties from
        /// </summary>
        /// <param name="propertiesProfileID">Profile file name</param>
        public void SetCustomPropertiesProfile(string propertiesProfileID)
        {
            CustomPropertiesProfile = propertiesProfileID;
        }

        /// <summary>
        /// Adds custom properties from list of properties
        /// </summary>
        /// <param name="properties">Properties</param>
        public void AddCustomProperties(List<CustomProperty> properties)
        {
            // A null list is ignored. Each item is cloned here and cloned again inside
            // AddCustomProperty.
            if (properties == null) return;
            foreach (var property in properties)
            {
                AddCustomProperty(property.Clone());
            }
        }

        /// <summary>
        /// Adds custom property from a property object
        /// </summary>
        /// <param name="property">Property</param>
        public void AddCustomProperty(CustomProperty property)
        {
            // The list is created before the null check, so even a rejected call leaves an empty
            // list.
            if (m_CustomProperties == null) m_CustomProperties = new List<CustomProperty>();
            if (property == null || property.IsEmpty) return;
            // An entry is a duplicate only when profile, name and value all match. The same name
            // with a different value is added as a new entry.
            if (m_CustomProperties.FirstOrDefault(f => f.ProfileID == property.ProfileID && f.Name == property.Name && f.Value == property.Value) != null) return;
            m_CustomProperties.Add(property.Clone());
        }

        /// <summary>
        /// Returns custom properties from current profile
        /// </summary>
        /// <param name="profileID">Profile choice of properties</param>
        /// <returns>List of custom properties</returns>
        public List<CustomProperty> GetProperties(string profileID)
        {
            if (m_CustomProperties == null) m_CustomProperties = new List<CustomProperty>();
            // A null or empty profile returns the live internal list, so changes the caller makes
            // to it also change the stored properties.
            if (String.IsNullOrEmpty(profileID)) return m_CustomProperties;
            // A named profile returns a new filtered list, so changes to it do not touch the
            // stored properties.
            return m_CustomProperties.Where(w => w.ProfileID == profileID).ToList();
        }

        /// <summary>
        /// Returns custom properties from current profile
        /// </summary>
        /// <param name="profileID">Profile name</param>
        /// <returns>List of custom properties</returns>
        public List<CustomProperty> GetCustomProperties(string profileID)
        {
            // Behaves the same as GetProperties(string).
            if (m_CustomProperties == null) m_CustomProperties = new List<CustomProperty>();
            if (String.IsNullOrEmpty(profileID)) return m_CustomProperties;
            return m_CustomProperties.Where(w => w.ProfileID == profileID).ToList();
        }

        /// <summary>
        /// Gets list of custom properties used from a specific profile (defined by SetCustomPropertiesProfile)
        /// </summary>
        public List<CustomProperty> MyCustomProperties()
        {
            // If no profile has been set, this returns all properties from the live internal list.
            return GetCustomProperties(CustomPropertiesProfile);
        }
    }
}
