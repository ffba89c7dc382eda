/*
 * Wraps an OPOS scanner COM control as a device whose open, claim, enable and release steps each
 * report success as a bool. After each call to the control, its ResultCode and ResultCodeExtended
 * are checked through the base class's IsError. Most steps first record the operation in
 * m_lastAction. OpenDevice runs open, claim, enable and event arming in that order, and
 * EnableForScan and DisableForScan later re-arm or stop scanning without reopening. Scanned data
 * reaches callers through OnDataEvent, which is raised from the control's DataEvent with the label
 * trimmed by ScanDataLabelStartIndex.
 */
using System;
using System.Collections.Generic;
using MelriVik.NAV.Opos.Objects;

namespace MelriVik.NAV.Opos
{
    public class Scanner : Device, IDisposable, IScanner, IOposDevice, IDevice, ICustomProperty
    {
        /// <summary>
        /// COM control created in the constructor and released in Dispose; every device member goes
        /// through it, so nothing here may be used after Dispose.
        /// </summary>
        private OposScanner_CCO.OPOSScanner m_scanner;
        /// <summary>
        /// Read only by OpenDevice, and only when the device was not yet enabled, so it must be set
        /// before opening to have any effect.
        /// </summary>
        private bool m_useAutoDisable;
        /// <summary>
        /// Number of leading characters cut from ScanDataLabel; the setter does not validate it,
        /// and the getter treats zero or a negative value as no trimming.
        /// </summary>
        private int m_scanDataLabelStartIndex;

        /// <summary>
        /// Raised once per control DataEvent, carrying the scan property values read at that
        /// moment.
        /// </summary>
        public event EventHandler<ScannerEventArgs> OnDataEvent;
        
        /// <summary>
        /// Passes command, data and dataString to the control; the device may overwrite data and
        /// dataString, which reach the caller through the ref parameters. Returns false when the
        /// result codes report an error, and m_lastAction is left as it was.
        /// </summary>
        public override bool DirectIO(int command, ref int data, ref string dataString)
        {
            m_scanner.DirectIO(command, ref data, ref dataString);
            if (IsError(m_scanner.ResultCode, m_scanner.ResultCodeExtended))
            {
                return false;
            }
            return true;
        }

        public bool CheckHealth(int level, out string result)
        {
            m_scanner.CheckHealth(level);
            // CheckHealthText is read before the result check, so result is filled even when the
            // call fails.
            result = m_scanner.CheckHealthText;
            if (IsError(m_scanner.ResultCode, m_scanner.ResultCodeExtended))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// The steps run in order: Open by DeviceName, claim (which also applies BinaryConversion),
        /// then either enable and configure or, if already enabled, flush input, and finally arm
        /// data events. The first failing step returns false and skips the later steps; nothing
        /// already opened or claimed is undone.
        /// </summary>
        public bool OpenDevice()
        {
            m_lastAction = DeviceAction.Scanner_Open;

            m_scanner.Open(DeviceName);

            // The open result is checked through OposConstants.IsOpenError on OpenResult rather
            // than ResultCode, and that helper writes m_lastError through the ref parameter.
            if (OposConstants.IsOpenError(m_scanner.OpenResult, ref m_lastError))
            {
                return false;
            }

            if (!ClaimDevice())
            {
                return false;
            }

            // Decoding and auto-disable are set only when this call does the enabling; a device
            // found already enabled keeps its current settings.
            if (!DeviceEnabled)
            {
                if (!EnableDevice())
                {
                    return false;
                }

                // The DecodeData setter checks no result, so the codes are checked here right
                // after the assignment.
                DecodeData = true;
                if (IsError(m_scanner.ResultCode, m_scanner.ResultCodeExtended))
                {
                    return false;
                }

                if (m_useAutoDisable)
                {
                    //This property is used to automatically disable the device after generating 
                    //an event until the event is acknowledged using the DataEventEnabled property.
                    AutoDisable = true;

                    if (IsError(m_scanner.ResultCode, m_scanner.ResultCodeExtended))
                    {
                        return false;
                    }
                }
            }
            else
            {
                // An already enabled device may hold data from earlier scans; clearing it keeps
                // that data from being delivered once events are armed below.
                if (!ClearInput())
                {
                    return false;
                }
            }


            // always must be AT END after "DeviceEnabled = true"
            DataEventEnabled = true;

            return true;
        }

        /// <summary>
        /// Claims only when no claim is held, waiting up to ClaimTimeout. BinaryConversion is
        /// written on every call, even when the claim was already held.
        /// </summary>
        public bool ClaimDevice()
        {
            if (!m_scanner.Claimed)
            {
                m_lastAction = DeviceAction.Scanner_ClaimDevice;
                m_scanner.ClaimDevice(ClaimTimeout);

                if (IsError(m_scanner.ResultCode, m_scanner.ResultCodeExtended))
                {
                    return false;
                }
            }

            m_lastAction = DeviceAction.Device_Set_BinaryConversion;
            m_scanner.BinaryConversion = BinaryConversion;
            if (IsError(m_scanner.ResultCode, m_scanner.ResultCodeExtended))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Re-arms the device for the next scan without reopening, for example after AutoDisable
        /// turned it off following a DataEvent. It clears the last scan's properties, flushes
        /// buffered input, enables the device and then allows events.
        /// </summary>
        public bool EnableForScan()
        {
            // Only the results of ClearInput and EnableDevice are checked; a failure of either
            // returns false.
            ClearInputProperties();

            // clear Input (buffers)
            if (!ClearInput()) return false;

            if (!EnableDevice()) return false;

            DataEventEnabled = true;

            return true;
        }

        public bool DisableForScan()
        {
            // Event delivery is stopped before the device is disabled.
            DataEventEnabled = false;
            DisableDevice();
            return true;
        }


        /// <summary>
        /// The handler is attached once here. Subscribers to OnDataEvent receive nothing until
        /// OpenDevice or EnableForScan sets DataEventEnabled.
        /// </summary>
        public Scanner()
        {
            m_scanner = new OposScanner_CCO.OPOSScanner();
            m_scanner.DataEvent += m_scanner_DataEvent;
        }

        /// <summary>
        /// Status from the control is not forwarded. The arguments come from the current property
        /// values, so ScanDataLabel arrives already trimmed by ScanDataLabelStartIndex. With no
        /// subscribers the event is dropped.
        /// </summary>
        private void m_scanner_DataEvent(int Status)
        {
            if (OnDataEvent != null)
            {
                OnDataEvent(this, new ScannerEventArgs(DataCount, ScanDataLabel, ScanDataType, ScanData));
            }
        }
        /// <summary>
        /// Fills pProperties with each public property of Scanner by reflection. Int32 values go
        /// through GetStringFromEnum, a null value becomes an empty string, and a getter that
        /// throws stores its exception message as that property's value.
        /// </summary>
        public override void GetProperties(Dictionary<string, string> pProperties)
        {
            System.Reflection.PropertyInfo[] props = typeof(Scanner).GetProperties();
            foreach (System.Reflection.PropertyInfo prop in props)
            {
                try
                {
                    if (prop.GetValue(this, null) is Int32)
                        pProperties.Add(prop.Name, GetStringFromEnum(prop.Name, (Int32) prop.GetValue(this, null)));
                    else
                        pProperties.Add(prop.Name, (prop.GetValue(this, null) ?? "").ToString());
                }
                catch (Exception exc)
                {
                    pProperties.Add(prop.Name, exc.Message);
                }
            }
        }

        /// <summary>
        /// Releases only a held claim; an unclaimed device returns true without a call to the
        /// control.
        /// </summary>
        public bool ReleaseDevice()
        {
            if (m_scanner.Claimed)
            {
                m_lastAction = DeviceAction.Device_Release;
                m_scanner.ReleaseDevice();

                if (IsError(m_scanner.ResultCode, m_scanner.ResultCodeExtended))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Calls Close without checking State or the claim first; only the result codes decide the
        /// return value.
        /// </summary>
        public bool CloseDevice()
        {
            m_lastAction = DeviceAction.Device_Close;
            m_scanner.Close();

            if (IsError(m_scanner.ResultCode, m_scanner.ResultCodeExtended))
            {
                return false;
            }

            return true;
        }

        public bool ClearInput()
        {
            m_lastAction = DeviceAction.ClearInput;
            m_scanner.ClearInput();

            if (IsError(m_scanner.ResultCode, m_scanner.ResultCodeExtended))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Resets the control's properties from the last scan so a later read does not return them.
        /// </summary>
        public bool ClearInputProperties()
        {
            m_lastAction = DeviceAction.ClearInputProperties;
            m_scanner.ClearInputProperties();

            if (IsError(m_scanner.ResultCode, m_scanner.ResultCodeExtended))
            {
                return false;
            }

            return true;
        }

        
        /// <summary>
        /// Closes the device only when State equals Idle. The COM object is released in every case,
        /// after which m_scanner must not be used.
        /// </summary>
        public void Dispose()
        {
            if (State == (int)OposConstants.DeviceState.Idle)
                CloseDevice();

            System.Runtime.InteropServices.Marshal.ReleaseComObject(m_scanner);
        }
        public bool DeviceEnabled
        {
            get { return m_scanner.DeviceEnabled; }
        }

        /// <summary>
        /// Does nothing when the device is already enabled and returns true without touching
        /// m_lastAction; DisableDevice below works the same way for the disabled case.
        /// </summary>
        public bool EnableDevice()
        {
            if (!m_scanner.DeviceEnabled)
            {
                m_lastAction = DeviceAction.Device_Set_DeviceEnabled;
                m_scanner.DeviceEnabled = true;
                if (IsError(m_scanner.ResultCode, m_scanner.ResultCodeExtended))
                {
                    return false;
                }
            }

            return true;
        }

        public bool DisableDevice()
        {
            if (m_scanner.DeviceEnabled)
            {
                m_lastAction = DeviceAction.Device_Set_DeviceEnabled;
                m_scanner.DeviceEnabled = false;
                if (IsError(m_scanner.ResultCode, m_scanner.ResultCodeExtended))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// This and the state, power and data properties below read the control directly, so each
        /// value is current at the moment of the read.
        /// </summary>
        public override int State
        {
            get { return m_scanner.State; }
        }

        public string LastError
        {
            get { return GetLastError(); }
        }

        public override int CapPowerReporting
        {
            get { return m_scanner.CapPowerReporting; }
        }

        public override int PowerNotify
        {
            get { return m_scanner.PowerNotify; }
        }

        public override int PowerState
        {
            get { return m_scanner.PowerState; }
        }

        public int DataCount
        {
            get { return m_scanner.DataCount; }
        }

        public string ScanDataLabel
        {
            get
            {
                // Drops a fixed prefix from the decoded label. For example, index 3 on "ABC12345"
                // gives "12345". Zero or a negative value returns the whole label. A label shorter
                // than the index is also returned whole.
                string label = m_scanner.ScanDataLabel;
                // Example: index 3 on "ABC" passes the length check and returns "", because a
                // length equal to the index leaves nothing after the prefix.
                if (m_scanDataLabelStartIndex > 0 && label != null && label.Length >= m_scanDataLabelStartIndex)
                {
                    return label.Substring(m_scanDataLabelStartIndex);
                }
                else
                {
                    return label;
                }
            }
        }
        public int ScanDataType
        {
            get { return m_scanner.ScanDataType; }
        }
        public string ScanData
        {
            get { return m_scanner.ScanData; }
        }
        public bool DecodeData
        {
            get { return m_scanner.DecodeData; }
            // Records the action but checks no result; callers must check the result codes
            // themselves, as OpenDevice does.
            set
            {
                m_lastAction = DeviceAction.Scanner_Set_DecodeData;
                m_scanner.DecodeData = value;
            }
        }
        public bool AutoDisable
        {
            get { return m_scanner.AutoDisable; }
            set
            {
                m_lastAction = DeviceAction.Scanner_Set_AutoDisable;
                m_scanner.AutoDisable = value;
            }
        }
        public bool UseAutoDisable
        {
            get { return m_useAutoDisable; }
            set { m_useAutoDisable = value; }
        }
        public bool DataEventEnabled
        {
            get { return m_scanner.DataEventEnabled; }
            // FreezeEvents is kept as the inverse of the new value. Enabling both allows and
            // unfreezes event delivery, while disabling also freezes further events held by the
            // control.
            set
            {
                m_lastAction = DeviceAction.Scanner_Set_DataEventEnabled;
                m_scanner.DataEventEnabled = value;
                m_scanner.FreezeEvents = !value;
            }
        }
        /// <summary>
        /// Applies at the next read of ScanDataLabel, including a label the control already holds.
        /// </summary>
        public int ScanDataLabelStartIndex
        {
            get { return m_scanDataLabelStartIndex; }
            set { m_scanDataLabelStartIndex = value; }
        }

        #region PropertiesandFunctionsshow

        /// <summary>
        /// These explicit interface members forward to the instance member with the same name and
        /// add no behaviour of their own.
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

        string IDevice.DeviceID {
            get {
                return DeviceID;
            }
            set {
                DeviceID = value;
            }
        }
        string IDevice.DeviceName {
            get {
                return DeviceName;
            }
            set {
                DeviceName = value;
            }
        }
        string IDevice.DeviceType {
            get {
                return DeviceType;
            }
        }
        int IDevice.BinaryConversion {
            get {
                return BinaryConversion;
            }
            set {
                BinaryConversion = value;
            }
        }
        int IDevice.ClaimTimeout {
            get {
                return ClaimTimeout;
            }
            set {
                ClaimTimeout = value;
            }
        }
        string IDevice.CustomPropertiesProfile {
            get {
                return CustomPropertiesProfile;
            }
            set {
                CustomPropertiesProfile = value;
            }
        }
        string IDevice.DebugFile {
            get {
                return DebugFile;
            }
            set {
                DebugFile = value;
            }
        }

        void IDevice.ClearErrorInformation()
        {
            ClearErrorInformation();
        }

        void IDevice.SetCustomPropertiesProfile(string propertiesProfileID)
        {
            SetCustomPropertiesProfile(propertiesProfileID);
        }

        void IDevice.AddCustomProperties(List<CustomProperty> properties)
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

        List<CustomProperty> ICustomProperty.GetProperties(string profileID)
        {
            return GetProperties(profileID);
        }
        #endregion
    }
}
