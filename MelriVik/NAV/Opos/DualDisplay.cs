using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using MelriVik.NAV.Opos.Objects;

namespace MelriVik.NAV.Opos
{
    /// <summary>
    ///     Dual display connected to virtual pos
    /// </summary>
    public class DualDisplay : Device, IDualDisplay, IOposDevice, IDevice
    {
        /// <summary>
        /// Starts empty rather than null, so GetContent returns "" before anything is set or
        /// loaded.
        /// </summary>
        private string _content = "";

        /// <summary>
        /// Lives in the machine-wide common application data folder, so every user account on the
        /// till reads and writes the same saved content.
        /// </summary>
        private readonly string _contentPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)+@"\MelriVik\LS Hardware Station\dualdisplaycontent";

        /// <summary>
        ///     Dual display connected to virtual pos
        /// </summary>
        public DualDisplay()
        {
            // Reported through IDevice.DeviceType, which has no setter on this interface.
            DeviceType = "DualDisplay";
        }

        /// <summary>
        /// Stores the content first and then persists it, so a failed write still leaves GetContent
        /// returning the new value.
        /// </summary>
        public void SetContent(string content)
        {
            _content = content;
            SaveContent();
        }

        public string GetContent()
        {
            return _content;
        }

        #region Helper methods

        private void SaveContent()
        {
            try
            {
                // Null or empty content is kept in memory but never written, so an earlier saved
                // file stays in place and is what OpenDevice reloads next time.
                if (!String.IsNullOrEmpty(_content))
                {
                    Directory.CreateDirectory(_contentPath);
                    // One file per device, named after DeviceID, so displays sharing the folder do
                    // not overwrite each other. The whole file is replaced on each save.
                    File.WriteAllText(_contentPath + @"\" + DeviceID + ".txt", _content);
                }
            }
            catch (Exception ex)
            {
                // Errors are only recorded here, so SetContent never throws; the in-memory content
                // stays set even when the write fails.
                m_lastError = ex.Message;
            }
        }

        #endregion

        #region IDualDisplay Members

        public bool DeviceEnabled { get; }

        #endregion

        #region IOposDevice Members

        /// <summary>
        ///     Load the saved content of the device
        /// </summary>
        /// <returns>Always true</returns>
        public bool OpenDevice()
        {
            // Reads back the file written by SaveContent. DeviceID must be set before opening, or
            // the path will not match the saved file.
            try
            {
                _content = File.ReadAllText(_contentPath + @"\" + DeviceID + ".txt");
            }
            catch (Exception ex)
            {
                // A missing file or folder lands here, for example on first use. The current
                // content is left unchanged and the error is only recorded.
                m_lastError = ex.Message;
            }
            // Opening never reports failure, even when loading fails; check the recorded last
            // error instead.
            return true;
        }

        /// <summary>
        /// Nothing is held open between calls, since each save and load opens and closes its own
        /// file.
        /// </summary>
        public bool CloseDevice()
        {
            return true;
        }

        // The content lives in memory and in a file, so there is no hardware to claim, enable or check.
        public bool ClaimDevice()
        {
            return true;
        }

        public bool ReleaseDevice()
        {
            return true;
        }

        public bool EnableDevice()
        {
            return true;
        }

        public bool DisableDevice()
        {
            return true;
        }

        public bool CheckHealth(int level, out string result)
        {
            result = "";
            return true;
        }

        public void Dispose()
        {
            CloseDevice();
        }

        #endregion


        #region IOposDevice Members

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

        /// <summary>
        ///     Set standard values for the device profile
        /// </summary>
        /// <param name="deviceID">The name of profile to look for</param>
        void IOposDevice.SetDeviceID(string deviceID)
        {
            base.SetDeviceID(deviceID);
        }

        #endregion

        #region IDevice Members

        /// <summary>
        ///     Unique name to inditify this device
        /// </summary>
        [SuppressMessage("Microsoft.Naming", "CA1716:IdentifiersShouldNotMatchKeywords", MessageId = "Device")]
        string IDevice.DeviceID
        {
            get { return DeviceID; }
            set { DeviceID = value; }
        }

        /// <summary>
        ///     The name of the device
        /// </summary>
        string IDevice.DeviceName
        {
            get { return DeviceName; }
            set { DeviceName = value; }
        }

        /// <summary>
        ///     DeviceType
        /// </summary>
        // ReSharper disable once ConvertToAutoProperty
        string IDevice.DeviceType
        {
            get { return DeviceType; }
        }

        /// <summary>
        ///     Not implemented yet
        /// </summary>
        int IDevice.BinaryConversion
        {
            get { return BinaryConversion; }
            set { BinaryConversion = value; }
        }

        /// <summary>
        ///     How long to wait for acces to the device
        /// </summary>
        int IDevice.ClaimTimeout
        {
            get { return ClaimTimeout; }
            set { ClaimTimeout = value; }
        }

        /// <summary>
        ///     The profile that is used now by the device (if there are profile configurations)
        /// </summary>
        string IDevice.CustomPropertiesProfile
        {
            get { return CustomPropertiesProfile; }
            set { CustomPropertiesProfile = value; }
        }

        /// <summary>
        ///     Filepath for the application log file
        /// </summary>
        string IDevice.DebugFile
        {
            get { return DebugFile; }
            set { DebugFile = value; }
        }

        /// <summary>
        ///     Clear all LastError* properties in the device
        /// </summary>
        void IDevice.ClearErrorInformation()
        {
            ClearErrorInformation();
        }

        /// <summary>
        ///     Select the properties profile the device uses
        /// </summary>
        /// <param name="propertiesProfileID">The name of the profile</param>
        void IDevice.SetCustomPropertiesProfile(string propertiesProfileID)
        {
            SetCustomPropertiesProfile(propertiesProfileID);
        }

        /// <summary>
        ///     Put properties on the device
        /// </summary>
        /// <param name="properties">List of key value propertions that this device should configure</param>
        void IDevice.AddCustomProperties(List<CustomProperty> properties)
        {
            AddCustomProperties(properties);
        }

        /// <summary>
        ///     Get device properties
        /// </summary>
        /// <returns>List of properties and settings (not all devices have all properties)</returns>
        List<CustomProperty> IDevice.MyCustomProperties()
        {
            return MyCustomProperties();
        }

        #endregion
    }
}
