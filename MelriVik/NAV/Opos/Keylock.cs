/*
 * Wraps an OPOS keylock control object behind the program's device interfaces and exposes it to
 * COM. Each operation calls the control and then turns its result codes into a true/false return
 * through the base class's IsError, after recording the action in m_lastAction. Status updates
 * from the control arrive in keylock_dataEvent, which strips the electronic key text down to bare
 * digits and raises OnDataEvent. GetProperties, SetProperty and GetProperty use reflection to read
 * and write the public properties by name. The explicit interface members forward to the base
 * Device class.
 */
using System;
using System.Collections.Generic;
using OposKeylock_CCO;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Reflection;

namespace MelriVik.NAV.Opos
{
    /// <summary>
    /// With ClassInterfaceType.None, COM clients see only the implemented interfaces, and
    /// ComSourceInterfaces exposes the events through IKeyLockDeviceEvents.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("E6B8C523-875A-4A2E-906A-3A9DFACA4D51")]
    [ComSourceInterfaces(typeof(IKeyLockDeviceEvents))]
    [ComVisible(true)]
    public class Keylock : Device, IKeyLock, IOposDevice, IDevice, IDisposable
    {
        /// <summary>
        /// The COM control object that every property and operation here reads from or delegates
        /// to; Dispose releases it.
        /// </summary>
        private OPOSKeylock m_keylock;
        public event EventHandler<KeyLockEventArgs> OnDataEvent;

        [DataMember]
        public int KeyPosition{get { return m_keylock.KeyPosition; }}
        [DataMember]
        public int CapKeyLockType {get { return m_keylock.CapKeylockType; }}
        [DataMember]
        public string ElectronicKeyValue {get { return m_keylock.ElectronicKeyValue; }}
        [DataMember]
        public string ElectronicKeyString { get; set; }
        [DataMember]
        public int DeviceState { get { return m_keylock.State; } }
        [DataMember]
        public bool DeviceEnabled { get { return m_keylock.DeviceEnabled; } }
        [DataMember]
        public override int PowerState { get { return m_keylock.PowerState; } }

        [DataMember]
        public override int PowerNotify { get { return m_keylock.PowerNotify; } }
        [DataMember]        
        public override int CapPowerReporting { get { return m_keylock.CapPowerReporting; } }
        [DataMember]
        public override int State { get { return m_keylock.State; } }

        public Keylock()
        {
            m_keylock = new OPOSKeylock();
            // The handler is attached in the constructor, before OpenDevice, so status updates
            // from the control are routed here from the start.
            m_keylock.StatusUpdateEvent += keylock_dataEvent;
        }

        private void keylock_dataEvent(int keyPosition)
        {
            // When nothing is subscribed, the update is dropped and ElectronicKeyString is left
            // unchanged.
            if (OnDataEvent != null)
            {
                // The order of the replacements matters, for example "0x12, 0x34": removing commas
                // gives "0x12 0x34", removing " 0x" gives "0x1234", and removing "0x" gives
                // "1234".
                ElectronicKeyString = ElectronicKeyValue.Replace(",", "");
                ElectronicKeyString = ElectronicKeyString.Replace(" 0x", "");
                ElectronicKeyString = ElectronicKeyString.Replace("0x", "");

                OnDataEvent(this, new KeyLockEventArgs(DeviceID, ElectronicKeyString, keyPosition));
            }
        }
        /// <summary>
        /// Adds one entry per public property of Keylock. KeyPosition is shown by name, other int
        /// values go through GetStringFromEnum keyed by the property name, and anything else uses
        /// ToString, with null shown as an empty string.
        /// </summary>
        public override void GetProperties(Dictionary<string, string> pProperties)
        {
            foreach (PropertyInfo pi in typeof(Keylock).GetProperties())
            {
                try
                {
                    if (pi.Name.Equals("KeyPosition"))
                        pProperties.Add(pi.Name, OPOSKeyLock.GetKeylockPosName((int)(pi.GetValue(this, null) ?? "")));
                    else
                        if ((pi.GetValue(this, null) ?? "") is int)
                            pProperties.Add(pi.Name, GetStringFromEnum(pi.Name, (int)pi.GetValue(this, null)));
                        else
                            pProperties.Add(pi.Name, (pi.GetValue(this, null) ?? "").ToString());
                }
                catch(Exception ex)
                {
                    // A getter that throws still produces an entry, holding the exception message,
                    // so the loop carries on with the rest.
                    pProperties.Add(pi.Name, ex.Message);
                }
            }
        }
        public bool SetProperty(string key, object value)
        {
            LogDebug(string.Format("Setting property {0}: {1}", key,value));
            // The lookup is by exact public property name. A property without a setter makes
            // SetValue throw, and that is reported as false.
            PropertyInfo prop = this.GetType().GetProperty(key);
            if (prop != null)
            {
                try
                {
                    // Byte arrays are assigned as they are, while other values are converted to
                    // the property's type, for example the string "5" becomes an int.
                    if (value is byte[])
                        prop.SetValue(this, value, null);
                    else
                        prop.SetValue(this, Convert.ChangeType(value, prop.PropertyType), null);

                    return true;
                }
                catch (Exception ex)
                {
                    LogDebug("Error setting property: " + ex.Message);
                }                
            }
            else
                LogDebug("Property not available: " + key);

            return false;
        }
        public object GetProperty(string key)
        {
            PropertyInfo prop = this.GetType().GetProperty(key);

            return prop.GetValue(this, null);
        }



        public override bool DirectIO(int command, ref int data, ref string dataString)
        {
            m_keylock.DirectIO(command, ref data, ref dataString);
            if (IsError(m_keylock.ResultCode, m_keylock.ResultCodeExtended)) { return false; }
            return true;
        }

        public bool CheckHealth(int level, out string result)
        {
            // The health text is copied into result even when the check then reports an error.
            m_keylock.CheckHealth(level);
            result = m_keylock.CheckHealthText;
            if (IsError(m_keylock.ResultCode, m_keylock.ResultCodeExtended)) { return false; }
            return true;
        }

        public bool waitForKeyLockChange(int keyPosition, int timeout)
        {
            m_lastAction = DeviceAction.WaitForKeylockChange;
            m_keylock.WaitForKeylockChange(keyPosition,timeout);
            if (IsError(m_keylock.ResultCode, m_keylock.ResultCodeExtended)) { return false; }
            return true;
        }
        public bool OpenDevice()
        {
            m_lastAction = DeviceAction.Open;
            m_keylock.Open(DeviceName);
            // The open outcome is checked through OpenResult rather than ResultCode, and
            // IsOpenError can write the error into m_lastError.
            if (OposConstants.IsOpenError(m_keylock.OpenResult, ref m_lastError)) { return false; }
            // After a successful open the device is enabled at once, so a caller only needs
            // OpenDevice to receive events.
            if (!DeviceEnabled && !EnableDevice()) return false;
            return true;
        }
        public bool CloseDevice()
        {
            m_lastAction = DeviceAction.Close;
            m_keylock.Close();
            if (IsError(m_keylock.ResultCode, m_keylock.ResultCodeExtended)) { return false; }            
            return true;
        }
        public bool ClaimDevice()
        {
            // No claim is sent to the control, and this returns true without doing anything;
            // ReleaseDevice below does the same.
            return true;
        }
        public bool ReleaseDevice()
        {
            return true;
        }
        public void Dispose()
        {
            // Close is only attempted when the control reports the idle state. The COM object is
            // released in every case.
            if (DeviceState == OposConstants.OPOS_S_IDLE)
                CloseDevice();

            Marshal.ReleaseComObject(m_keylock);
        }
        public bool EnableDevice()
        {
            // When the device is already enabled, this returns true without touching the control
            // or m_lastAction. DisableDevice mirrors this for the disabled state.
            if (!m_keylock.DeviceEnabled)
            {
                m_lastAction = DeviceAction.SetDeviceEnabled;
                m_keylock.DeviceEnabled = true;
                if (IsError(m_keylock.ResultCode, m_keylock.ResultCodeExtended)) { return false; }
            }
            return true;
        }
        public bool DisableDevice()
        {
            if (m_keylock.DeviceEnabled)
            {
                m_lastAction = DeviceAction.SetDeviceEnabled;
                m_keylock.DeviceEnabled = false;
                if (IsError(m_keylock.ResultCode, m_keylock.ResultCodeExtended)) { return false; }
            }
            return true;
        }

        #region IOposDevice Members

        /// <summary>
        /// These explicit implementations route calls made through the interfaces to the shared
        /// base Device behaviour.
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

        #endregion

        #region IDevice Members

        string IDevice.DeviceID
        {
            get
            {
                return base.DeviceID;
            }
            set
            {
                base.DeviceID = value;
            }
        }
        string IDevice.DeviceName
        {
            get
            {
                return base.DeviceName;
            }
            set
            {
                base.DeviceName = value;
            }
        }
        string IDevice.DeviceType
        {
            get { return base.DeviceType; }
        }
        int IDevice.BinaryConversion
        {
            get
            {
                return base.BinaryConversion;
            }
            set
            {
                base.BinaryConversion = value;
            }
        }
        int IDevice.ClaimTimeout
        {
            get
            {
                return base.ClaimTimeout;
            }
            set
            {
                base.ClaimTimeout = value;
            }
        }
        string IDevice.CustomPropertiesProfile
        {
            get
            {
                return base.CustomPropertiesProfile;
            }
            set
            {
                base.CustomPropertiesProfile = value;
            }
        }
        string IDevice.DebugFile
        {
            get
            {
                return base.DebugFile;
            }
            set
            {
                base.DebugFile = value;
            }
        }
        void IDevice.ClearErrorInformation()
        {
            base.ClearErrorInformation();
        }
        void IDevice.SetCustomPropertiesProfile(string propertiesProfileID)
        {
            base.SetCustomPropertiesProfile(propertiesProfileID);
        }
        void IDevice.AddCustomProperties(List<MelriVik.NAV.Opos.Objects.CustomProperty> properties)
        {
            base.AddCustomProperties(properties);
        }
        List<MelriVik.NAV.Opos.Objects.CustomProperty> IDevice.MyCustomProperties()
        {
            return base.MyCustomProperties();
        }

        #endregion
    }
}
