/*
 * Base test double for OPOS shareable devices that keeps the device lifecycle in memory.
 * OpenDevice and CloseDevice move State between the idle and closed OPOS codes. EnableDevice and
 * DisableDevice flip DeviceEnabled. Dispose goes through CloseDevice, so a disposed mock reads as
 * closed. Claim, release, the health check and the error getters report success or empty values,
 * while DirectIO, config loading and property dumps throw. Each device-specific mock inherits this
 * behaviour and adds its own members.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using MelriVik.NAV.Opos.Objects;
using System.Xml.Serialization;
using MelriVik.NAV.Opos;

namespace MelriVik.NAV.HWST
{
    public class MockDevice : MelriVik.NAV.Opos.IShareableDevice
    {
        protected List<CustomProperty> m_CustomProperties;
        public string DeviceID { get; set; }
        public string CustomPropertiesProfile { get; set; }
        public string DeviceName { get; set; }
        public string DeviceType { get; set; }
        public bool DeviceEnabled { get; set; }
        public int BinaryConversion { get; set; }
        public int ClaimTimeout { get; set; }
        public int State { get; set; }
        /// <summary>
        /// CapPowerReporting, PowerNotify and PowerState are get-only and have no initializer or
        /// constructor here, so they always read 0.
        /// </summary>
        public int CapPowerReporting { get; }
        public int PowerNotify { get; }
        public int PowerState { get; }
        public string DebugFile { get; set; }

        /// <summary>
        /// Sets State to the idle code without checking the current State, so opening twice or
        /// opening after a close both succeed.
        /// </summary>
        public bool OpenDevice()
        {
            State = (int)OposConstants.OPOS_S_IDLE;
            return true;
        }

        public bool CloseDevice()
        {
            State = (int)OposConstants.OPOS_S_CLOSED;
            return true;
        }

        public void AddCustomProperties(List<CustomProperty> properties)
        {
            return;
        }

        /// <summary>
        /// Returns true without recording an owner, so any number of callers can claim the same
        /// mock.
        /// </summary>
        public bool ClaimDevice()
        {
            return true;
        }

        public bool ReleaseDevice()
        {
            return true;
        }

        public bool DirectIO(int command, ref int data, ref string dataString)
        {
            throw new Exception("Not implemented in mock class");
        }

        /// <summary>
        /// The four error getters report an empty text and zero codes whatever happened before,
        /// because nothing in this class records failures.
        /// </summary>
        public string GetLastError()
        {
            return "";
        }

        public string GetLastErrorInfo()
        {
            return "";
        }

        public int GetLastErrorNo()
        {
            return 0;
        }

        public int GetLastErrorExtendedNo()
        {
            return 0;
        }

        public void GetProperties(Dictionary<string, string> pProperties)
        {
            return;
        }

        /// <summary>
        /// Leaves State at the closed code, and a later OpenDevice can still reopen the mock.
        /// </summary>
        public void Dispose()
        {
            this.CloseDevice();
        }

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

        public bool CheckHealth(int level, out string result)
        {
            result = "";
            return true;
        }

        public string GetPropertiesText()
        {
            throw new Exception("Not implemented in mock class");
        }

        public Dictionary<string, string> GetPropertiesDictionary()
        {
            throw new Exception("Not implemented in mock class");
        }

        public string GetDeviceType()
        {
            return this.DeviceType;
        }

        public string GetDeviceName()
        {
            return this.DeviceName;
        }

        public string GetDeviceID()
        {
            return this.DeviceID;
        }

        /// <summary>
        /// Returns false, so the mock reports itself as a non-virtual device.
        /// </summary>
        public bool IsVirtual()
        {
            return false;
        }

        public void SetDeviceID(string deviceID)
        {
            DeviceID = deviceID;
        }

        public bool LoadConfigXml(string configXml)
        {
            throw new Exception("Not implemented in mock class");
        }

        public void SetCustomPropertiesProfile(string propertiesProfileID)
        {
            throw new NotImplementedException();
        }

        public List<CustomProperty> MyCustomProperties()
        {
            throw new NotImplementedException();
        }

        public void ClearErrorInformation()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Appends the value plus CRLF to DebugFile, creating the file if it is absent. A null or
        /// empty DebugFile turns logging off, and file errors propagate to the caller.
        /// </summary>
        public virtual void LogDebug(string value)
        {
            if (!string.IsNullOrEmpty(DebugFile))
                File.AppendAllText(DebugFile, value + "\r\n");
        }

        public int DeviceSharing { get; set; }
    }
}
