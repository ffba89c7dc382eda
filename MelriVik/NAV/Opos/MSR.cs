/*
 * Wraps an OPOS magnetic stripe reader control object behind the Device base class. It exposes
 * open, claim and enable steps, enabling and disabling for a swipe, the card's track data and a
 * dump of its properties. Most operations record m_lastAction, call the control, then pass
 * ResultCode and ResultCodeExtended to the base IsError and return false on error. OpenDevice
 * comes first: it opens by DeviceName, claims, enables and runs Configure to switch on data
 * events. Each DataEvent from the control makes the wrapper read all four track strings and raise
 * OnDataEvent.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using MelriVik.NAV.Opos.Objects;
using MelriVik.NAV.Opos.Properties;

namespace MelriVik.NAV.Opos
{
    /// <summary>
    /// Exposed to COM with no generated class interface, so COM clients see only the implemented
    /// interfaces, with events raised through IMSRDeviceEvents.
    /// </summary>
    [Guid("6E438A99-8C91-45B2-B521-F81335817376")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComSourceInterfaces(typeof(IMSRDeviceEvents))]
    [ComVisible(true)]
    public class MSR : Device, IDisposable, IMSR, IOposDevice, IDevice, ICustomProperty
    {
        #region Member variables

        /// <summary>
        /// The control object is created in the constructor and released in Dispose, so no member
        /// may be used after Dispose.
        /// </summary>
        private OposMSR_CCO.OPOSMSR m_msr;
        /// <summary>
        /// Holds the last value given to TracksToRead so that Configure can write it to the control
        /// again; zero means none was set, and the control keeps its own value.
        /// </summary>
        private int m_tracksToRead;

        #endregion

        #region Events

        /// <summary>
        /// Raised from the control's DataEvent with the four track strings read at that moment.
        /// </summary>
        public event EventHandler<MSREventArgs> OnDataEvent;

        public MSR()
        {
            m_msr = new OposMSR_CCO.OPOSMSR();
            // Subscribed once per instance; the handler stays attached until the control object is
            // released in Dispose.
            m_msr.DataEvent += msr_OnDataEvent;
        }

        /// <summary>
        /// The status argument is not used; the track strings are read from the control when the
        /// event fires, not passed in.
        /// </summary>
        private void msr_OnDataEvent(int status)
        {
            if (OnDataEvent != null)
                OnDataEvent(this, new MSREventArgs(TrackOneData, TrackTwoData, TrackThreeData, TrackFourData));
        }

        #endregion

        #region Private functions

        /// <summary>
        /// For example, OPOS_EMSR_PARITY stores the ParityError resource text, which later error
        /// reporting can show.
        /// </summary>
        public override void SetExtendedErrorText(int errorNoExtended)
        {
            // Any code not listed leaves the last extended error text unchanged.
            if (errorNoExtended == OPOSMSR.OPOS_EMSR_DEVICE_AUTHENTICATION_FAILED)
                m_lastErrorExtended = Resources.MSRDeviceAuthenticationFailed;
            else if (errorNoExtended == OPOSMSR.OPOS_EMSR_DEVICE_DEAUTHENTICATION_FAILED)
                m_lastErrorExtended = Resources.MSRDeviceDeAuthorizationFailed;
            else if (errorNoExtended == OPOSMSR.OPOS_EMSR_END)
                m_lastErrorExtended = Resources.EndSentinelError;
            else if (errorNoExtended == OPOSMSR.OPOS_EMSR_LRC)
                m_lastErrorExtended = Resources.LSRCError;
            else if (errorNoExtended == OPOSMSR.OPOS_EMSR_PARITY)
                m_lastErrorExtended = Resources.ParityError;
            else if (errorNoExtended == OPOSMSR.OPOS_EMSR_START)
                m_lastErrorExtended = Resources.StartSentinelError;
        }

        /// <summary>
        /// Do a generic call to turn on data reading
        /// </summary>
        /// <returns></returns>
        private bool Configure()
        {
            m_lastAction = DeviceAction.ConfigureDevice;
            m_msr.AutoDisable = AutoDisable;
            // Only a non-zero saved selection is written, so a fresh instance leaves the control's
            // track setting as it is.
            if (m_tracksToRead != 0)
                m_msr.TracksToRead = m_tracksToRead;
            m_msr.DeviceEnabled = true;
            // This writes to the control directly rather than through the wrapper property, so
            // FreezeEvents is not changed here.
            m_msr.DataEventEnabled = true;
            return !IsError(m_msr.ResultCode, m_msr.ResultCodeExtended);
        }

        #endregion

        #region Public functions

        /// <summary>
        /// The setter writes both the saved field and the control; the getter always reads the
        /// control.
        /// </summary>
        [DataMember]
        public int TracksToRead
        {
            get { return m_msr.TracksToRead; }
            set
            {
                m_tracksToRead = value;
                m_msr.TracksToRead = value;
            }
        }

        /// <summary>
        /// Each track getter reads the control live, so values change with every new swipe.
        /// </summary>
        [DataMember]
        public string TrackOneData
        {
            get { return m_msr.Track1Data; }
        }

        [DataMember]
        public string TrackTwoData
        {
            get { return m_msr.Track2Data; }
        }

        [DataMember]
        public string TrackThreeData
        {
            get { return m_msr.Track3Data; }
        }

        [DataMember]
        public string TrackFourData
        {
            get { return m_msr.Track4Data; }
        }

        public bool RetrieveCardProperty(string name, out string value)
        {
            m_lastAction = DeviceAction.RetrieveCardProperty;
            // The property name goes straight to the control, and the value comes back through the
            // out parameter; success is judged only by the result codes afterward.
            m_msr.RetrieveCardProperty(name, out value);
            return !IsError(m_msr.ResultCode, m_msr.ResultCodeExtended);
        }

        public bool ClearInput()
        {
            m_lastAction = DeviceAction.ClearInput;
            // Card properties are cleared, then buffered input, and a single result check follows
            // both calls.
            m_msr.ClearInputProperties();
            m_lastAction = DeviceAction.ClearInputProperties;
            m_msr.ClearInput();
            return !IsError(m_msr.ResultCode, m_msr.ResultCodeExtended);
        }

        /// <summary>
        /// Call ClearInput, EnableDevice and setting DataEventEnabled to be ready for handling new data.
        /// </summary>
        /// <returns></returns>
        public bool EnableForSwipe()
        {
            // Order matters: stale input is cleared first, then the device is enabled, then data
            // events are turned on through the wrapper setter, which also unfreezes events.
            if (!ClearInput()) return false;
            m_lastAction = DeviceAction.EnableForSwipe;
            if (!EnableDevice()) return false;
            DataEventEnabled = true;
            return !IsError(m_msr.ResultCode, m_msr.ResultCodeExtended);
        }

        /// <summary>
        /// Disable the MSR device for reading data and set the DataEventEnabled to false
        /// </summary>
        /// <returns></returns>
        public bool DisableForSwipe()
        {
            // The reverse of EnableForSwipe: the wrapper setter freezes events before the device
            // is disabled; DisableDevice's return value is not checked, and only the final result
            // codes decide the outcome.
            DataEventEnabled = false;
            DisableDevice();
            m_lastAction = DeviceAction.DisableForSwipe;
            m_msr.DataEventEnabled = false;
            return !IsError(m_msr.ResultCode, m_msr.ResultCodeExtended);
        }

        #endregion

        #region IDisposable Members

        public void Dispose()
        {
            // The device is closed only when State equals OPOS_S_IDLE; in any other state only the
            // COM reference is released.
            if (State == OposConstants.OPOS_S_IDLE)
                CloseDevice();
            // Releases this wrapper's reference to the COM control object.
            Marshal.ReleaseComObject(m_msr);
        }

        #endregion

        #region IMSR Members

        /// <summary>
        /// The power and state properties forward read-only to the control.
        /// </summary>
        [DataMember]
        public override int CapPowerReporting
        {
            get { return m_msr.CapPowerReporting; }
        }

        [DataMember]
        public override int PowerNotify
        {
            get { return m_msr.PowerNotify; }
        }

        [DataMember]
        public override int PowerState
        {
            get { return m_msr.PowerState; }
        }

        [DataMember]
        public override int State
        {
            get { return m_msr.State; }
        }

        /// <summary>
        /// Holds the last occured error
        /// </summary>
        [DataMember]
        public string LastError
        {
            get { return GetLastError(); }
        }

        /// <summary>
        /// Is the MSR enabled
        /// </summary>
        [DataMember]
        public bool DeviceEnabled
        {
            get { return m_msr.DeviceEnabled; }
        }

        /// <summary>
        /// Is the DataEvent enabled
        /// </summary>
        [DataMember]
        public bool DataEventEnabled
        {
            get { return m_msr.DataEventEnabled; }
            // FreezeEvents is set to the opposite of the value: enabling data events unfreezes
            // delivery, and disabling freezes it.
            set
            {
                m_lastAction = DeviceAction.DataEventEnabled;
                m_msr.DataEventEnabled = value;
                m_msr.FreezeEvents = !value;
            }
        }

        /// <summary>
        /// Is the auto disable MSR behaviour enabled
        /// </summary>
        [DataMember]
        public bool AutoDisable
        {
            get { return m_msr.AutoDisable; }
            set
            {
                m_lastAction = DeviceAction.AutoDisable;
                m_msr.AutoDisable = value;
            }
        }

        /// <summary>
        /// Setting for logging track information
        /// </summary>
        [DataMember]
        public bool LogTrackInformation { get; set; }

        [DataMember]
        public bool? MsrReadTrack1 { get; set; }

        [DataMember]
        public bool? MsrReadTrack2 { get; set; }

        [DataMember]
        public bool? MsrReadTrack3 { get; set; }

        [DataMember]
        public bool? MsrReadTrack4 { get; set; }

        /// <summary>
        /// Gets the setting for logging track information
        /// </summary>
        /// <returns>Is logging of track information enabled</returns>
        public bool GetLogTrackInformation()
        {
            return LogTrackInformation;
        }

        /// <summary>
        /// Open and configures the MSR device
        /// </summary>
        /// <returns></returns>
        public bool OpenDevice()
        {
            // Each step stops at the first failure and returns false. Open failures go through
            // OposConstants.IsOpenError, which fills m_lastError by reference.
            m_lastAction = DeviceAction.OpenDevice;
            m_msr.Open(DeviceName);
            if (OposConstants.IsOpenError(m_msr.OpenResult, ref m_lastError))
                return false;
            if (!ClaimDevice()) return false;
            // Enabling is attempted only when the control reports the device as disabled.
            if (!DeviceEnabled && !EnableDevice()) return false;
            if (!Configure()) return false;
            return true;
        }

        /// <summary>
        /// Close the MSR device
        /// </summary>
        /// <returns>Did it close without errors</returns>
        public bool CloseDevice()
        {
            m_lastAction = DeviceAction.CloseDevice;
            m_msr.Close();
            if (IsError(m_msr.ResultCode, m_msr.ResultCodeExtended))
                return false;
            return true;
        }

        /// <summary>
        /// Claim the device
        /// Prevent other applications to use the device
        /// </summary>
        /// <returns>Is the device claimed</returns>
        public bool ClaimDevice()
        {
            // If the device is already claimed, it returns true without calling the control;
            // otherwise it waits up to ClaimTimeout from the base class.
            if (!m_msr.Claimed)
            {
                m_lastAction = DeviceAction.ClaimDevice;
                m_msr.ClaimDevice(ClaimTimeout);
                if (IsError(m_msr.ResultCode, m_msr.ResultCodeExtended))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Release the device
        /// </summary>
        /// <returns>Is the device released</returns>
        public bool ReleaseDevice()
        {
            if (m_msr.Claimed)
            {
                m_lastAction = DeviceAction.ReleaseDevice;
                m_msr.ReleaseDevice();
                if (IsError(m_msr.ResultCode, m_msr.ResultCodeExtended))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Enable the device
        /// </summary>
        /// <returns></returns>
        public bool EnableDevice()
        {
            if (!m_msr.DeviceEnabled)
            {
                m_lastAction = DeviceAction.EnableDevice;
                m_msr.DeviceEnabled = true;
                if (IsError(m_msr.ResultCode, m_msr.ResultCodeExtended))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Disable the device
        /// </summary>
        /// <returns></returns>
        public bool DisableDevice()
        {
            // A device that is already disabled returns true at once.
            if (m_msr.DeviceEnabled)
            {
                m_lastAction = DeviceAction.EnableDevice;
                m_msr.DeviceEnabled = false;
                if (IsError(m_msr.ResultCode, m_msr.ResultCodeExtended))
                    return false;
            }
            return true;
        }

        /// <summary>
        ///  Transfer vendor-specific data and commands directly to a device
        /// </summary>
        /// <param name="command"></param>
        /// <param name="data"></param>
        /// <param name="dataString"></param>
        /// <returns></returns>
        public override bool DirectIO(int command, ref int data, ref string dataString)
        {
            // m_lastAction is not updated here, so any error is reported under the action recorded
            // before this call.
            m_msr.DirectIO(command, ref data, ref dataString);
            if (IsError(m_msr.ResultCode, m_msr.ResultCodeExtended))
                return false;
            return true;
        }

        /// <summary>
        /// Performs a selfdiagnostic test of the device and returns the result of the test
        /// </summary>
        /// <param name="level"></param>
        /// <param name="result"></param>
        /// <returns></returns>
        public bool CheckHealth(int level, out string result)
        {
            m_msr.CheckHealth(level);
            // The health text is read before the result check, so result is filled even when the
            // method returns false.
            result = m_msr.CheckHealthText;
            if (IsError(m_msr.ResultCode, m_msr.ResultCodeExtended))
                return false;
            return true;
        }

        /// <summary>
        /// Get all the properties as strings through a dictionary
        /// </summary>
        /// <param name="pProperties"></param>
        public override void GetProperties(Dictionary<string, string> pProperties)
        {
            // Covers every public property of MSR. An int value goes through GetStringFromEnum
            // with the property name (State becomes GetStringFromEnum("State", state)); any other
            // value uses ToString, and null becomes an empty string. The dictionary must not
            // already hold any of these names, because a duplicate key makes Add throw and the Add
            // in the catch throws again.
            foreach (PropertyInfo prop in typeof(MSR).GetProperties())
            {
                try
                {
                    if ((prop.GetValue(this, null) ?? "") is int)
                        pProperties.Add(prop.Name, GetStringFromEnum(prop.Name, (int)prop.GetValue(this, null)));
                    else
                        pProperties.Add(prop.Name, (prop.GetValue(this, null) ?? "").ToString());
                }
                catch (Exception excpt)
                {
                    // A getter that throws, for example when the control call fails, is listed
                    // with the exception message instead of a value.
                    pProperties.Add(prop.Name, excpt.Message);
                }
            }
        }
        #endregion
    }
}
