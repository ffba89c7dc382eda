/*
 * Wraps an OPOS cash drawer control behind the program's device interfaces and turns each control
 * call into a true/false result. Each operation stores its DeviceAction in m_lastAction, calls the
 * control, then checks ResultCode and ResultCodeExtended with the inherited IsError. OpenDevice
 * opens, claims and enables in that order and stops at the first failure. Status changes from the
 * control are raised again as OnStatusUpdateEvent with the drawer as sender. Beep settings are
 * kept locally and reach the control only when WaitForDrawerClose runs.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using OposCashDrawer_CCO;
using System.Reflection;

namespace MelriVik.NAV.Opos
{
    public class Drawer : Device, IDisposable, IDrawer, IShareableDevice, IOposDevice, IDevice, ICustomProperty
    {
        /// <summary>
        /// Created in the constructor and handed to Marshal.ReleaseComObject in Dispose, so no
        /// member should use it after Dispose.
        /// </summary>
        private OPOSCashDrawer m_drawer;
        /// <summary>
        /// The four beep values are passed unchanged to WaitForDrawerClose; nothing here checks
        /// their range, and any value never set stays 0.
        /// </summary>
        private int m_beepTimeout;
        private int m_beepFrequency;
        private int m_beepDuration;
        private int m_beepDelay;
        /// <summary>
        /// DeviceSharing, DrawerOpenText and DrawerAlertType are only stored; within this class
        /// they are read only through reflection in GetProperties.
        /// </summary>
        private int m_deviceSharing;
        private string m_drawerOpenText;
        private DrawerAlertType m_drawerAlertType;

        public event EventHandler<DrawerEventArgs> OnStatusUpdateEvent;

        public Drawer()
        {
            m_drawer = new OPOSCashDrawer();
            // Subscribed once here, so control status events are forwarded for the wrapper's whole
            // lifetime.
            m_drawer.StatusUpdateEvent += m_drawer_StatusUpdateEvent;
        }

        private void m_drawer_StatusUpdateEvent(int drawerPosition)
        {
            // With no subscribers the status change is dropped; the drawer position code is passed
            // on unchanged.
            if (OnStatusUpdateEvent != null)
            {
                OnStatusUpdateEvent(this, new DrawerEventArgs(drawerPosition));
            }
        }

        public override void GetProperties(Dictionary<string, string> pProperties)
        {
            // Reflection returns only public properties, so the explicit interface members further
            // down are not listed.
            PropertyInfo[] properties = typeof(Drawer).GetProperties();
            
            foreach (PropertyInfo item in properties)
            {
                try
                {
                    // A null value is treated as an empty string. Only int values go through
                    // GetStringFromEnum keyed by the property name; bools, strings and boxed enums
                    // such as DrawerStatus fail the int test and use ToString.
                    if ((item.GetValue(this, null) ?? "") is int)
                    {
                        // The getter is invoked a second time here, so each property getter can
                        // run twice per call.
                        pProperties.Add(item.Name, GetStringFromEnum(item.Name, (int)item.GetValue(this, null)));
                    }
                    else
                    {
                        pProperties.Add(item.Name, (item.GetValue(this, null) ?? "").ToString());
                    }
                }
                catch (Exception e)
                {
                    // A getter that throws, for example one reading the control, is listed with
                    // the exception message as its value.
                    pProperties.Add(item.Name, e.Message);
                }
            }
        }

        public override bool DirectIO(int command, ref int data, ref string dataString)
        {
            // data and dataString are ref parameters, so the control's output reaches the caller
            // even when false is returned.
            m_drawer.DirectIO(command, ref data, ref dataString);
            if (IsError(m_drawer.ResultCode, m_drawer.ResultCodeExtended))
            {
                return false;
            }
            else
            {
                return true;
            }
        }

        public bool CheckHealth(int level, out string result)
        {
            m_drawer.CheckHealth(level);
            // The health text is assigned before the error check, so the caller gets it on failure
            // too.
            result = m_drawer.CheckHealthText;
            if (IsError(m_drawer.ResultCode, m_drawer.ResultCodeExtended))
            {
                return false;
            }
            else
            {
                return true;
            }
        }

        public bool OpenDevice()
        {
            m_lastAction = DeviceAction.Open;
            m_drawer.Open(DeviceName);
            // Open is judged by OpenResult rather than ResultCode, and IsOpenError writes the
            // error into m_lastError.
            if (OposConstants.IsOpenError(m_drawer.OpenResult, ref m_lastError))
            {
                return false;
            }
            else if (!ClaimDevice())
            {
                return false;
            }
            else if (!DeviceEnabled)
            {
                if (!EnableDevice())
                {
                    return false;
                }
            }
            return true;
        }

        public bool ClaimDevice()
        {
            // Claim, enable, disable and release skip the control call and leave m_lastAction
            // untouched when the device is already in the wanted state; they then return true.
            if (!m_drawer.Claimed)
            {
                m_lastAction = DeviceAction.Claim;
                // Waits up to the inherited ClaimTimeout for exclusive access.
                m_drawer.ClaimDevice(ClaimTimeout);
                if (IsError(m_drawer.ResultCode, m_drawer.ResultCodeExtended))
                {
                    return false;
                }
            }
            return true;
        }

        public bool EnableDevice()
        {
            if (!m_drawer.DeviceEnabled)
            {
                m_lastAction = DeviceAction.DeviceEnabled;
                m_drawer.DeviceEnabled = true;
                if (IsError(m_drawer.ResultCode, m_drawer.ResultCodeExtended))
                {
                    return false;
                }
            }
            return true;
        }

        public bool DisableDevice()
        {
            if (m_drawer.DeviceEnabled)
            {
                // Disabling records the same action value as enabling, so m_lastAction cannot tell
                // the two apart.
                m_lastAction = DeviceAction.DeviceEnabled;
                m_drawer.DeviceEnabled = false;
                if (IsError(m_drawer.ResultCode, m_drawer.ResultCodeExtended))
                {
                    return false;
                }
            }
            return true;
        }

        public bool ReleaseDevice()
        {
            if (m_drawer.Claimed)
            {
                m_lastAction = DeviceAction.Release;
                m_drawer.ReleaseDevice();
                if (IsError(m_drawer.ResultCode, m_drawer.ResultCodeExtended))
                {
                    return false;
                }
            }
            return true;
        }

        public bool CloseDevice()
        {
            // Close is issued whatever the claim or enable state.
            m_lastAction = DeviceAction.Close;
            m_drawer.Close();
            if (IsError(m_drawer.ResultCode, m_drawer.ResultCodeExtended))
            {
                return false;
            }
            return true;
        }

        public void Dispose()
        {
            // Close is attempted only when the control reports OPOS_S_IDLE; in any other state it
            // is skipped, but the COM object is released regardless.
            if (State == OposConstants.OPOS_S_IDLE)
            {
                CloseDevice();
            }
            Marshal.ReleaseComObject(m_drawer);
        }

        public bool DeviceEnabled
        {
            get { return m_drawer.DeviceEnabled; }
        }

        public bool OpenDrawer()
        {
            m_lastAction = DeviceAction.OpenDrawer;
            m_drawer.OpenDrawer();
            if (IsError(m_drawer.ResultCode, m_drawer.ResultCodeExtended))
            {
                return false;
            }
            return true;
        }

        public bool WaitForDrawerClose()
        {
            m_lastAction = DeviceAction.WaitForDrawerClose;
            // Arguments go in the order timeout, frequency, duration, delay.
            m_drawer.WaitForDrawerClose(m_beepTimeout, m_beepFrequency, m_beepDuration, m_beepDelay);
            if (IsError(m_drawer.ResultCode, m_drawer.ResultCodeExtended))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// With DrawerStatus set to Invert the hardware reading is negated. This is for drawers
        /// whose sensor reports the opposite state.
        /// </summary>
        public bool DrawerOpened
        {
            get
            {
                if (DrawerStatus == DrawerStatusEnum.Invert)
                {
                    return !m_drawer.DrawerOpened;
                }
                else
                {
                    return m_drawer.DrawerOpened;
                }
            }
        }

        public int BeepTimeout
        {
            get { return m_beepTimeout; }
            set { m_beepTimeout = value; }
        }

        public int BeepFrequency
        {
            get { return m_beepFrequency; }
            set { m_beepFrequency = value; }
        }

        public int BeepDuration
        {
            get { return m_beepDuration; }
            set { m_beepDuration = value; }
        }

        public int BeepDelay
        {
            get { return m_beepDelay; }
            set { m_beepDelay = value; }
        }

        /// <summary>
        /// State and the power properties read the control live rather than cached values.
        /// </summary>
        public override int State
        {
            get { return m_drawer.State; }
        }

        public override int CapPowerReporting
        {
            get { return m_drawer.CapPowerReporting; }
        }

        public override int PowerNotify
        {
            get { return m_drawer.PowerNotify; }
        }

        public override int PowerState
        {
            get { return m_drawer.PowerState; }
        }

        public int DeviceSharing
        {
            get { return m_deviceSharing; }
            set { m_deviceSharing = value; }
        }

        public string DrawerOpenText
        {
            get { return m_drawerOpenText; }
            set { m_drawerOpenText = value; }
        }

        public DrawerAlertType DrawerAlertType
        {
            get { return m_drawerAlertType; }
            set { m_drawerAlertType = value; }
        }

        /// <summary>
        /// Defaults to the enum's zero value; only Invert changes how DrawerOpened is read.
        /// </summary>
        public DrawerStatusEnum DrawerStatus { get; set; }

        public bool IsDrawerOpen()
        {
            // Goes through DrawerOpened, so the Invert setting applies here as well.
            if (DrawerOpened == true)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        #region Device interface members
        /// <summary>
        /// Explicit interface members forward to the base Device so calls made through IOposDevice
        /// reach the shared implementation.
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
        #region IDevice impl

        /// <summary>
        /// IDevice properties read and write the base Device values; DeviceType is exposed
        /// read-only.
        /// </summary>
        string IDevice.DeviceID { get { return base.DeviceID; } set { base.DeviceID = value; } }
        string IDevice.DeviceName { get { return base.DeviceName; } set { base.DeviceName = value; } }
        string IDevice.DeviceType { get { return base.DeviceType; } }
        int IDevice.BinaryConversion { get { return base.BinaryConversion; } set { base.BinaryConversion = value; } }
        int IDevice.ClaimTimeout { get { return base.ClaimTimeout; } set { base.ClaimTimeout = value; } }
        string IDevice.CustomPropertiesProfile { get { return base.CustomPropertiesProfile; } set { base.CustomPropertiesProfile = value; } }
        string IDevice.DebugFile { get { return base.DebugFile; } set { base.DebugFile = value; } }
        void IDevice.ClearErrorInformation() { base.ClearErrorInformation(); }
        void IDevice.SetCustomPropertiesProfile(string propertiesProfileID) { base.SetCustomPropertiesProfile(propertiesProfileID); }
        void IDevice.AddCustomProperties(List<Objects.CustomProperty> properties) { base.AddCustomProperties(properties); }
        List<Objects.CustomProperty> IDevice.MyCustomProperties() { return base.MyCustomProperties(); }

        #endregion

        #region ICustomProperty members
        /// <summary>
        /// Both ICustomProperty.AddCustomProperties and IDevice.AddCustomProperties end in the same
        /// base method.
        /// </summary>
        void ICustomProperty.AddCustomProperties(List<Objects.CustomProperty> properties) { base.AddCustomProperties(properties); }
        void ICustomProperty.AddCustomProperty(Objects.CustomProperty property) { base.AddCustomProperty(property); }
        List<Objects.CustomProperty> ICustomProperty.GetProperties(string profileID) { return base.GetProperties(profileID); }
        #endregion
    }
}
