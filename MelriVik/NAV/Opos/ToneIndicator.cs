/*
 * Wraps an OPOS tone indicator control object and turns each call's result codes into a boolean
 * success through the base class's IsError, recording the attempted step in m_lastAction first.
 * OpenDevice opens by DeviceName, then claims, then enables only if the control is not already
 * enabled. Tone and melody settings are kept in local fields and reach the control only when
 * EnableDevice runs, which copies all nine of them each time. Dispose closes only when State
 * equals OPOS_S_IDLE and then releases the COM object. GetProperties builds a name/value report of
 * every public property by reflection.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using MelriVik.NAV.Opos.Objects;
using OposToneIndicator_CCO;

namespace MelriVik.NAV.Opos
{
    public class ToneIndicator : Device, IDisposable, IToneIndicator, IOposDevice, IDevice
    {
        /// <summary>
        /// The single control instance every member delegates to; Dispose releases it with
        /// ReleaseComObject, so the wrapper must not be used after Dispose.
        /// </summary>
        OPOSToneIndicator m_toneindicator = new OPOSToneIndicator();

        public ToneIndicator()
        {
            DeviceType = "ToneIndicator";
        }

        public int DeviceState
        {
            get
            {
                return m_toneindicator.State;
            }
        }

        public bool DeviceEnabled
        {
            get
            {
                return m_toneindicator.DeviceEnabled;
            }
        }

        /// <summary>
        /// Passes the command and both ref values straight to the control, so whatever the control
        /// writes back reaches the caller; the return value comes only from IsError on the codes
        /// left after the call.
        /// </summary>
        public override bool DirectIO(int command, ref Int32 data, ref string dataString)
        {
            m_toneindicator.DirectIO(command, ref data, ref dataString);
            if (IsError(m_toneindicator.ResultCode, m_toneindicator.ResultCodeExtended))
                return false;

            return true;
        }

        public bool CheckHealth(int level, out string result)
        {
            m_toneindicator.CheckHealth(level);
            // The text is read before the error check, so the caller gets it even when false is
            // returned.
            result = m_toneindicator.CheckHealthText;

            if (IsError(m_toneindicator.ResultCode, m_toneindicator.ResultCodeExtended))
                return false;

            return true;
        }

        //Device open, claim, enable, disable, release and close

        public bool OpenDevice()
        {
            // Set before the call so it names this step even when the open fails.
            m_lastAction = DeviceAction.DeviceOpen;
            m_toneindicator.Open(DeviceName);
            // Open failures are judged from OpenResult rather than ResultCode, and IsOpenError may
            // write m_lastError by ref; a failure here skips the claim and the enable.
            if (OposConstants.IsOpenError(m_toneindicator.OpenResult, ref m_lastError))
                return false;

            if (!ClaimDevice())
                return false;

            // When the control is already enabled, EnableDevice is not called on this path, so the
            // cached tone settings are not pushed to the control.
            if (!DeviceEnabled)
            {
                if (!EnableDevice())
                    return false;
            }
            return true;
        }

        public bool CloseDevice()
        {
            m_lastAction = DeviceAction.DeviceClose;
            // Closes without releasing or disabling first.
            m_toneindicator.Close();
            if (IsError(m_toneindicator.ResultCode, m_toneindicator.ResultCodeExtended))
                return false;

            return true;
        }

        public bool ClaimDevice()
        {
            // An already claimed device returns true at once, without changing m_lastAction or
            // calling the control.
            if (!m_toneindicator.Claimed)
            {
                m_lastAction = DeviceAction.DeviceClaim;
                m_toneindicator.ClaimDevice(ClaimTimeout);
                if (IsError(m_toneindicator.ResultCode, m_toneindicator.ResultCodeExtended))
                    return false;
            }
            return true;
        }

        public bool ReleaseDevice()
        {
            if (m_toneindicator.Claimed)
            {
                m_lastAction = DeviceAction.DeviceRelease;
                m_toneindicator.ReleaseDevice();
                if (IsError(m_toneindicator.ResultCode, m_toneindicator.ResultCodeExtended))
                    return false;
            }
            return true;
        }

        #region "IDispose"

        public void Dispose()
        {
            // In any state other than OPOS_S_IDLE, the control is released without being closed.
            if (DeviceState == OposConstants.OPOS_S_IDLE)
                CloseDevice();

            System.Runtime.InteropServices.Marshal.ReleaseComObject(m_toneindicator);
        }

        #endregion

        public bool EnableDevice()
        {
            if (!m_toneindicator.DeviceEnabled)
            {
                m_lastAction = DeviceAction.DeviceEnable;
                m_toneindicator.DeviceEnabled = true;
                if (IsError(m_toneindicator.ResultCode, m_toneindicator.ResultCodeExtended))
                    return false;
            }

            // Runs whether or not enabling happened just now, copying the cached values each time;
            // result codes after these assignments are not checked, so the method still returns
            // true.
            m_toneindicator.InterToneWait = m_intertonewait;
            m_toneindicator.MelodyType = m_melodytype;
            m_toneindicator.MelodyVolume = m_melodyvolume;
            m_toneindicator.Tone1Duration = m_tone1duration;
            m_toneindicator.Tone1Pitch = m_tone1pitch;
            m_toneindicator.Tone1Volume = m_tone1volume;
            m_toneindicator.Tone2Duration = m_tone2duration;
            m_toneindicator.Tone2Pitch = m_tone2pitch;
            m_toneindicator.Tone2Volume = m_tone2volume;

            return true;
        }

        public bool DisableDevice()
        {
            if (m_toneindicator.DeviceEnabled)
            {
                m_lastAction = DeviceAction.DeviceEnable;
                m_toneindicator.DeviceEnabled = false;
                if (IsError(m_toneindicator.ResultCode, m_toneindicator.ResultCodeExtended))
                    return false;
            }
            return true;
        }

        public override void GetProperties(Dictionary<string, string> pProperties)
        {
            foreach (PropertyInfo prop in typeof(ToneIndicator).GetProperties())
            {
                try
                {
                    // The ?? "" turns a null value into an empty string, so the Int32 test and the
                    // ToString call do not fail. An Int32 value goes through GetStringFromEnum
                    // keyed by property name; for example, Tone1Pitch holding 5 is passed as
                    // ("Tone1Pitch", 5).
                    if ((prop.GetValue(this, null) ?? "") is Int32)
                    {
                        pProperties.Add(prop.Name, GetStringFromEnum(prop.Name, (int)prop.GetValue(this, null)));
                    }
                    else
                        pProperties.Add(prop.Name, (prop.GetValue(this, null) ?? "").ToString());
                }
                catch (Exception ex)
                {
                    // A getter that throws, for example one that reads the control live, is
                    // reported by its exception message instead of stopping the loop.
                    pProperties.Add(prop.Name, ex.Message);
                }
            }
        }

        /// <summary>
        /// Cached settings that stay zero until set; the control sees them only after the next
        /// EnableDevice.
        /// </summary>
        private int m_intertonewait;
        private int m_melodytype;
        private int m_melodyvolume;
        private int m_tone1duration;
        private int m_tone1pitch;
        private int m_tone1volume;
        private int m_tone2duration;
        private int m_tone2pitch;
        private int m_tone2volume;

        #region Methods

        /// <summary>
        /// Both arguments go to the control unchanged; the tones played are whatever EnableDevice
        /// last copied, not necessarily the current property values.
        /// </summary>
        public bool Sound(Int32 numberOfCycles, Int32 interSoundWait)
        {
            m_lastAction = DeviceAction.Sound;
            m_toneindicator.Sound(numberOfCycles, interSoundWait);

            if (IsError(m_toneindicator.ResultCode, m_toneindicator.ResultCodeExtended))
                return false;
            return true;
        }

        /// <summary>
        /// Like Sound, this uses the settings last pushed by EnableDevice.
        /// </summary>
        public bool SoundImmediate()
        {
            m_lastAction = DeviceAction.SoundImmediate;

            m_toneindicator.SoundImmediate();
            if (IsError(m_toneindicator.ResultCode, m_toneindicator.ResultCodeExtended))
                return false;
            return true;
        }

        #endregion Methods

        #region Properties

        /// <summary>
        /// The capability values are read live from the control on each access, not cached.
        /// </summary>
        public int CapMelody
        {
            get
            {
                return m_toneindicator.CapMelody;
            }
        }

        public bool CapPitch
        {
            get
            {
                return m_toneindicator.CapPitch;
            }
        }

        public bool CapVolume
        {
            get
            {
                return m_toneindicator.CapVolume;
            }
        }

        /// <summary>
        /// The setter only stores the value in the field; it takes effect on the control after the
        /// next EnableDevice call.
        /// </summary>
        public Int32 InterToneWait
        {
            get
            {
                return m_intertonewait;
            }
            set
            {
                m_intertonewait = value;
            }
        }

        public Int32 MelodyType
        {
            get
            {
                return m_melodytype;
            }
            set
            {
                m_melodytype = value;
            }
        }

        public Int32 MelodyVolume
        {
            get
            {
                return m_melodyvolume;
            }
            set
            {
                m_melodyvolume = value;
            }
        }

        /// <summary>
        /// The power values are read from the control on each access.
        /// </summary>
        public override Int32 CapPowerReporting
        {
            get
            {
                return m_toneindicator.CapPowerReporting;
            }
        }

        public override Int32 PowerNotify
        {
            get
            {
                return m_toneindicator.PowerNotify;
            }
        }

        public override Int32 PowerState
        {
            get
            {
                return m_toneindicator.PowerState;
            }
        }

        public Int32 Tone1Duration
        {
            get
            {
                return m_tone1duration;
            }
            set
            {
                m_tone1duration = value;
            }
        }

        public Int32 Tone1Pitch
        {
            get
            {
                return m_tone1pitch;
            }
            set
            {
                m_tone1pitch = value;
            }
        }

        public Int32 Tone1Volume
        {
            get
            {
                return m_tone1volume;
            }
            set
            {
                m_tone1volume = value;
            }
        }

        public Int32 Tone2Duration
        {
            get
            {
                return m_tone2duration;
            }
            set
            {
                m_tone2duration = value;
            }
        }

        public Int32 Tone2Pitch
        {
            get
            {
                return m_tone2pitch;
            }
            set
            {
                m_tone2pitch = value;
            }
        }

        public Int32 Tone2Volume
        {
            get
            {
                return m_tone2volume;
            }
            set
            {
                m_tone2volume = value;
            }
        }

        /// <summary>
        /// Returns the same control State as DeviceState.
        /// </summary>
        public override Int32 State
        {
            get
            {
                return m_toneindicator.State;
            }
        }

        #endregion Properties
        
    }
}
