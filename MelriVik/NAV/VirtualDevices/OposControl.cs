/*
 * Provides the OPOS behaviour shared by the on-screen devices, as a Windows Forms user control.
 * Open, close, claim and release all succeed without doing anything, and enabling only sets a
 * flag, so a device works as soon as it is shown. Subclasses override LoadConfigXml to parse their
 * own configuration and pass the common part to LoadConfig. They record failures in m_lastError
 * for GetLastError, and use CurrentCallback and OnUI to reach the WCF client and the window from
 * WCF worker threads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Text;
using System.Windows.Forms;

using MelriVik.NAV.Opos;
using MelriVik.NAV.Opos.Objects;

namespace MelriVik.NAV.VirtualDevices
{
    /// <summary>
    /// The base of the on-screen devices: a control that is also the OPOS device the HWST talks to.
    /// The device is always open, claimed and enabled; the state follows the print jobs.
    /// </summary>
    public class OposControl : UserControl, IShareableDevice, IOposDevice, IDevice
    {
        protected const int OPOS_S_IDLE = (int)OposConstants.OPOS_S_IDLE;
        protected const int OPOS_S_BUSY = (int)OposConstants.OPOS_S_BUSY;

        protected string m_lastError = "";
        /// <summary>
        /// -1 is the value before any result is recorded and after ClearErrorInformation.
        /// </summary>
        protected int m_lastResultCode = -1;
        protected int m_lastResultCodeExtended = -1;
        /// <summary>
        /// Starts idle and is what State reports.
        /// </summary>
        protected int m_deviceState = OPOS_S_IDLE;
        /// <summary>
        /// Left at the enum's default value unless a subclass sets it; GetLastErrorInfo prints it
        /// after the device type.
        /// </summary>
        protected DeviceAction m_lastAction;
        private List<CustomProperty> m_customProperties = new List<CustomProperty>();

        public OposControl()
        {
            DeviceID = "";
            DeviceName = "";
            DeviceType = "";
        }

        public string DeviceID { get; set; }
        public string DeviceName { get; set; }
        public string DeviceType { get; set; }
        public bool DeviceEnabled { get; private set; }
        public int BinaryConversion { get; set; }
        public int ClaimTimeout { get; set; }
        public string CustomPropertiesProfile { get; set; }
        public string DebugFile { get; set; }
        public int DeviceSharing { get; set; }
        public int State { get { return m_deviceState; } }
        public int CapPowerReporting { get { return (int)OposConstants.OPOS_PR_NONE; } }
        public int PowerNotify { get { return (int)OposConstants.OPOS_PN_DISABLED; } }
        public int PowerState { get { return (int)OposConstants.OPOS_PS_UNKNOWN; } }

        /// <summary>
        /// Takes the identity, claim timeout and properties profile from the HWST's configuration.
        /// </summary>
        public void LoadConfig(DeviceConfig config)
        {
            DeviceID = config.DeviceID;
            DeviceName = config.DeviceName;
            // The configuration gives seconds and the property keeps milliseconds, so 5 becomes
            // 5000.
            ClaimTimeout = config.ClaimTimeoutSec * 1000;
            CustomPropertiesProfile = config.PropertiesProfile;
        }

        public virtual bool LoadConfigXml(string configXml)
        {
            return true;
        }

        public virtual void GetProperties(Dictionary<string, string> pProperties)
        {
        }

        public virtual bool CheckHealth(int level, out string result)
        {
            result = "";
            return true;
        }

        public virtual bool DirectIO(int command, ref int data, ref string dataString)
        {
            return false;
        }

        public void LogDebug(string value)
        {
            // With no debug file set, logging does nothing; each value is appended as its own
            // line.
            if (!String.IsNullOrEmpty(DebugFile))
                System.IO.File.AppendAllText(DebugFile, value + "\r\n");
        }

        public bool OpenDevice() { return true; }
        public bool CloseDevice() { return true; }
        public bool ClaimDevice() { return true; }
        public bool ReleaseDevice() { return true; }

        public bool EnableDevice()
        {
            DeviceEnabled = true;
            return true;
        }

        public bool DisableDevice()
        {
            DeviceEnabled = false;
            return true;
        }

        public string GetLastError() { return m_lastError; }

        public string GetLastErrorInfo()
        {
            return DeviceType + ": " + m_lastAction.ToString();
        }

        public int GetLastErrorNo() { return m_lastResultCode; }
        public int GetLastErrorExtendedNo() { return m_lastResultCodeExtended; }

        public void ClearErrorInformation()
        {
            m_lastError = "";
            m_lastResultCode = -1;
            m_lastResultCodeExtended = -1;
        }

        public void SetCustomPropertiesProfile(string propertiesProfileID)
        {
            CustomPropertiesProfile = propertiesProfileID;
        }

        public void AddCustomProperties(List<CustomProperty> properties)
        {
            // Stores what each item's Clone returns rather than the caller's items; a null list
            // adds nothing.
            if (properties != null)
                m_customProperties.AddRange(properties.Select(p => p.Clone()));
        }

        public List<CustomProperty> MyCustomProperties()
        {
            // With no profile set, every property is returned; otherwise only those whose
            // ProfileID equals the profile, so profile "A" keeps items of "A" and drops those of
            // "B".
            return m_customProperties.Where(p => String.IsNullOrEmpty(CustomPropertiesProfile) || p.ProfileID == CustomPropertiesProfile).ToList();
        }

        public string GetPropertiesText()
        {
            StringBuilder text = new StringBuilder(DeviceType + ": " + DeviceName + Environment.NewLine);
            // Each key is padded to 30 characters and left-aligned, so the values line up in one
            // column.
            foreach (KeyValuePair<string, string> pair in GetPropertiesDictionary())
                text.AppendLine(string.Format("{0,-30}: {1}", pair.Key, pair.Value));
            return text.ToString();
        }

        public Dictionary<string, string> GetPropertiesDictionary()
        {
            Dictionary<string, string> properties = new Dictionary<string, string>();
            // Filled by the subclass override; the base leaves it empty, which gives just the
            // header line in GetPropertiesText.
            GetProperties(properties);
            return properties;
        }

        public string GetDeviceType() { return DeviceType; }
        public string GetDeviceName() { return DeviceName; }
        public string GetDeviceID() { return DeviceID; }
        public void SetDeviceID(string deviceID) { DeviceID = deviceID; }
        public bool IsVirtual() { return true; }

        /// <summary>
        /// The WCF client's callback channel when a client's call is running, else the one kept.
        /// </summary>
        protected T CurrentCallback<T>(T kept) where T : class
        {
            // Non-null only while a WCF operation runs on this thread, such as EnableForScan
            // called by the client; a button click sees null and gets the kept channel back.
            OperationContext context = OperationContext.Current;
            return context != null ? context.GetCallbackChannel<T>() : kept;
        }

        /// <summary>
        /// Runs an update of the window on its own thread; the WCF calls come on worker threads.
        /// </summary>
        protected void OnUI(Action action)
        {
            // Invoke waits until the action has run on the window's thread, so values the action
            // assigns are ready when OnUI returns, as ScaleControl's Weight relies on.
            if (InvokeRequired)
                Invoke(action);
            else
                action();
        }
    }
}
