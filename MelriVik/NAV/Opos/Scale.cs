/*
 * Wraps an OPOS scale control object so callers can open, claim, enable and read a scale through
 * calls that return true or false, checking the control's result codes after each operation. Most
 * properties pass straight through to the control object, and the constructor forwards its data
 * events as OnDataEvent. ReadWeightEx is the main path: it checks health and the weight unit,
 * shows the item text, sets price and tare when the scale supports them, turns the timeout into
 * milliseconds and reads one weight into a WeightInfo. OpenDevice runs open, claim and enable in
 * that order, and Dispose closes an idle device before releasing the COM object.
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
    [DataContract]
    public class Scale : Device, IDisposable, IScale, IShareableDevice, ICustomProperty
    {
        /// <summary>
        /// Created once in the constructor and used by every member, so all calls on this instance
        /// go to the same control object until Dispose releases it.
        /// </summary>
        private OposScale_CCO.OPOSScale m_scale;
        /// <summary>
        /// Holds the raw configured value, which may be seconds or milliseconds;
        /// GetReadWeightTimeoutSeconds overwrites it with a millisecond value.
        /// </summary>
        private int m_ReadWeightTimeoutSeconds;
        private int m_deviceSharing;
        public event EventHandler OnDataEvent;

        public Scale()
        {
            m_scale = new OposScale_CCO.OPOSScale();
            // Subscribing here means data events reach OnDataEvent for the whole life of the
            // instance, without a separate setup call.
            m_scale.DataEvent += m_Scale_dataEvent;
        }

        /// <summary>
        /// The status from the control is dropped; subscribers get this instance as sender and
        /// empty EventArgs, so they must query the scale for details.
        /// </summary>
        private void m_Scale_dataEvent(int status)
        {
            if (OnDataEvent != null) OnDataEvent.Invoke(this, new EventArgs());
        }

        //Capability Properties
        public bool CapDisplay { get { return m_scale.CapDisplay; } }

        public bool CapDisplayText { get { return m_scale.CapDisplayText; } }

        public bool CapPriceCalculating { get { return m_scale.CapPriceCalculating; } }

        public bool CapSatusUpdate { get { return m_scale.CapStatusUpdate; } }

        public bool CapTareWeight { get { return m_scale.CapTareWeight; } }

        public bool CapZeroScale { get { return m_scale.CapZeroScale; } }

        public int MaxDisplayTextChars { get { return m_scale.MaxDisplayTextChars; } }

        public int MaximumWeight { get { return m_scale.MaximumWeight; } }

        public decimal SalesPrice { get { return m_scale.SalesPrice; } }

        //Properties that can be set programatically
        public int TareWeight
        {
            set
            {
                // The action is recorded before the value is written, so it is already set when
                // the write reports a result.
                m_lastAction = DeviceAction.SetTareWeight;
                m_scale.TareWeight = value;
            }
            get { return m_scale.TareWeight; }
        }

        public decimal UnitPrice
        {
            set
            {
                m_lastAction = DeviceAction.SetUnitPrice;
                m_scale.UnitPrice = value;
            }

            get { return m_scale.UnitPrice; }
        }

        public int WeightUnit { get { return m_scale.WeightUnit; } }

        public bool ZeroValid { get { return m_scale.ZeroValid; } }

        // Additional Properties
        public int DeviceState { get { return m_scale.State; } }

        public bool DeviceEnabled { get { return m_scale.DeviceEnabled; } }

        public int ReadWeightTimeoutSeconds { private get { return m_ReadWeightTimeoutSeconds; } set { m_ReadWeightTimeoutSeconds = value; } }

        public override int PowerState { get { return m_scale.PowerState; } }

        public override int PowerNotify { get { return m_scale.PowerNotify; } }

        public override int CapPowerReporting { get { return m_scale.CapPowerReporting; } }

        public override int State { get { return m_scale.State; } }

        public int GetReadWeightTimeoutSeconds()
        {
            // A zero value is replaced by 30 and stored, so the default persists. For example, 0
            // becomes 30, then 30000 is stored and returned as milliseconds.
            if (m_ReadWeightTimeoutSeconds == 0) m_ReadWeightTimeoutSeconds = 30;
            // Negative values return -1 and leave the field unchanged.
            if (m_ReadWeightTimeoutSeconds < 0) return -1;
            // Values below 1000 count as seconds; the compound assignment stores the multiplied
            // result, so a later call sees 5000 rather than 5.
            if (m_ReadWeightTimeoutSeconds < 1000) return m_ReadWeightTimeoutSeconds *= 1000;
            return m_ReadWeightTimeoutSeconds;
        }

        public override void GetProperties(Dictionary<string, string> pProperties)
        {
            // Reflects over every public property of Scale, inherited ones included, so the
            // dictionary gets one entry per property name.
            Type type = typeof (Scale);
            foreach (PropertyInfo property in type.GetProperties())
            {
                try
                {
                    const string value1 = "";
                    var value2 = property.GetValue(this, null) ?? value1;
                    // Integer values go through GetStringFromEnum by property name, while all
                    // other values use ToString, with null shown as an empty string.
                    if (value2 is int)
                        pProperties.Add(property.Name, GetStringFromEnum(property.Name, (int) property.GetValue(this, null)));
                    else
                        pProperties.Add(property.Name, (property.GetValue(this, null) ?? value1).ToString());
                }
                catch (Exception exception)
                {
                    // Each property is read on its own, so a getter that throws only puts its
                    // exception message in that entry, and the loop goes on to the next property.
                    pProperties.Add(property.Name, exception.Message);
                }
            }
        }

        public override bool DirectIO(int command, ref int data, ref string dataString)
        {
            m_scale.DirectIO(command, ref data, ref dataString);
            // Success is judged from the control's result codes after the call, not from the
            // return value of DirectIO.
            return !IsError(m_scale.ResultCode, m_scale.ResultCodeExtended);
        }

        public bool CheckHealth(int level, out string result)
        {
            m_scale.CheckHealth(level);
            result = m_scale.CheckHealthText;
            return !IsError(m_scale.ResultCode, m_scale.ResultCodeExtended);
        }

        private bool CheckHealth(out string result)
        {
            result = "";
            // Returns false only when both the internal and the external check succeed and report
            // exactly these not-supported texts. Any other result, including a failed check,
            // returns true, and result keeps the text of the last check that ran.
            if (CheckHealth((int)OposConstants.OPOS_CH_INTERNAL, out result) && result.Equals("Internal CheckHealth is not supported.") && CheckHealth((int)OposConstants.OPOS_CH_EXTERNAL, out result) && result.Equals("External CheckHealth is not supported.")) return false;
            return true;
        }

        public bool OpenDevice()
        {
            m_lastAction = DeviceAction.Open;
            m_scale.Open(DeviceName);
            // The open outcome comes from OpenResult rather than ResultCode, with m_lastError
            // passed by reference to IsOpenError.
            if (OposConstants.IsOpenError(m_scale.OpenResult, ref m_lastError)) return false;
            if (!ClaimDevice()) return false;
            // Enable runs only after a successful claim, and only if the device is not already
            // enabled, so a device that is open and enabled passes straight through.
            if (!DeviceEnabled && !EnableDevice()) return false;
            return true;
        }

        public bool CloseDevice()
        {
            m_lastAction = DeviceAction.Close;
            m_scale.Close();
            return !IsError(m_scale.ResultCode, m_scale.ResultCodeExtended);
        }

        public bool ClaimDevice()
        {
            // Claiming only when not already claimed makes repeated calls return true without
            // touching the control; ReleaseDevice, EnableDevice and DisableDevice follow the same
            // pattern.
            if (!m_scale.Claimed)
            {
                m_lastAction = DeviceAction.Claim;
                m_scale.ClaimDevice(ClaimTimeout);
                if (IsError(m_scale.ResultCode, m_scale.ResultCodeExtended)) return false;
            }
            return true;
        }

        public bool ReleaseDevice()
        {
            if (m_scale.Claimed)
            {
                m_lastAction = DeviceAction.Release;
                m_scale.ReleaseDevice();
                if (IsError(m_scale.ResultCode, m_scale.ResultCodeExtended)) return false;
            }
            return true;
        }

        public bool EnableDevice()
        {
            if (!m_scale.DeviceEnabled)
            {
                m_lastAction = DeviceAction.Enable;
                m_scale.DeviceEnabled = true;
                if (IsError(m_scale.ResultCode, m_scale.ResultCodeExtended)) return false;
            }
            return true;
        }

        public bool DisableDevice()
        {
            if (m_scale.DeviceEnabled)
            {
                m_lastAction = DeviceAction.Enable;
                m_scale.DeviceEnabled = false;
                if (IsError(m_scale.ResultCode, m_scale.ResultCodeExtended)) return false;
            }
            return true;
        }

        public bool ClearInput()
        {
            m_lastAction = DeviceAction.ClearInput;
            m_scale.ClearInput();
            return !IsError(m_scale.ResultCode, m_scale.ResultCodeExtended);
        }

        public bool DisplayText(string data)
        {
            m_lastAction = DeviceAction.DisplayText;
            m_scale.DisplayText(data);
            return !IsError(m_scale.ResultCode, m_scale.ResultCodeExtended);
        }

        public bool ReadWeight(out int weight, int timeout)
        {
            m_lastAction = DeviceAction.ReadWeight;
            m_scale.ReadWeight(out weight, timeout);
            return !IsError(m_scale.ResultCode, m_scale.ResultCodeExtended);
        }

        /// <summary>
        /// Turns a caller timeout into milliseconds. For example, 0 with an unset configured value
        /// becomes 10000, 5 becomes 5000, 2500 stays 2500, and -3 becomes -1.
        /// </summary>
        private int FinalizeTimeout(int timeout)
        {
            // The private getter returns the raw field, so a configured value below 1000 is
            // multiplied below as well.
            if (timeout == 0) timeout = ReadWeightTimeoutSeconds;
            if (timeout == 0) timeout = 10000; //Default, if value is still 0 here
            if (timeout < 0) timeout = -1; //Invalid timeout given, ignore timeout
            else if (timeout < 1000) //Used to be a number of seconds, now we reqiure milliseconds
                timeout *= 1000;
            return timeout;
        }

        public WeightInfo ReadWeightEx(int timeout, WeightUnit weightUnit, string description, decimal unitPrice, int tareWeight)
        {
            var weightInfo = new WeightInfo();
            if (m_scale == null)
            {
                // Each failed check returns at once with Successful set to false and a text in
                // ErrorText, so the later steps, including the read, are skipped.
                weightInfo.ErrorText = Resources.ScaleIsNotInitializedOrLoaded;
                weightInfo.Successful = false;
                return weightInfo;
            }

            string result;
            if(!CheckHealth(out result))
            {
                weightInfo.ErrorText = result;
                weightInfo.Successful = false;
                return weightInfo;
            }

            // The requested unit must equal the unit the control reports; the scale is never
            // switched, and a mismatch returns an error naming both units.
            if ((int)weightUnit != m_scale.WeightUnit)
            {
                weightInfo.ErrorText = Resources.InvalidWeightUnitOfMeasure +". "+ Resources.InvalidWeightUnitOfMeasure.Replace("{0}", OPOSScale.GetNameFromWeightUnit((int)weightUnit))
                                                                                                                       .Replace("{1}", OPOSScale.GetNameFromWeightUnit(m_scale.WeightUnit));
                weightInfo.Successful = false;
                return weightInfo;
            }

            if (m_scale.CapDisplayText)
            {
                // The description is cut to the control's limit. For example, 30 characters with
                // MaxDisplayTextChars of 20 shows the first 20.
                if (!DisplayText(description.Substring(0, Math.Min(description.Length, m_scale.MaxDisplayTextChars))))
                {
                    weightInfo.ErrorText = string.Format("{0}. {1}: [{2}] {3}: [{4}]", Resources.ScaleCouldNotDisplayTheItemDescription, Resources.ResultCode, m_scale.ResultCode, Resources.ExtendedErrorText, m_scale.ResultCodeExtended);
                    // OPOSError gets the ResultCode only for display and read failures; the
                    // earlier checks leave it unset.
                    weightInfo.OPOSError = m_scale.ResultCode;
                    weightInfo.Successful = false;
                    return weightInfo;
                }
            }

            if (m_scale.CapPriceCalculating)
            {
                // Price and tare are written straight to the control without recording a last
                // action, and are only set when the scale reports the matching capability.
                m_scale.UnitPrice = unitPrice;
            }

            if (m_scale.CapTareWeight)
            {
                m_scale.TareWeight = tareWeight;
            }

            timeout = FinalizeTimeout(timeout);
            int weight;
            
            // The read blocks for at most the finalized timeout, and -1 passes no limit to the
            // control.
            if (!ReadWeight(out weight, timeout))
            {
                weightInfo.ErrorText = string.Format("{0}. {1}: [{2}] {3}: [{4}]", Resources.ErrorWhenReadingFromScale, Resources.ResultCode, m_scale.ResultCode, Resources.ExtendedErrorText, m_scale.ResultCodeExtended);
                weightInfo.OPOSError = m_scale.ResultCode;
                weightInfo.Successful = false;
                return weightInfo;
            }

            weightInfo.Weight = weight;
            weightInfo.Successful = true;

            // SalesPrice is filled only for scales that calculate prices; otherwise it keeps its
            // default value in WeightInfo.
            if (m_scale.CapPriceCalculating)
            {
                weightInfo.SalesPrice = m_scale.SalesPrice;
            }
            return weightInfo;
        }

        public WeightUnit AsWeightUnit(string weightUnit)
        {
            // Accepts either the short unit name or its digit from 1 to 4; any other text,
            // including null, falls through to Gram.
            if (weightUnit == "g" || weightUnit == "1") return MelriVik.NAV.Opos.WeightUnit.Gram;
            if (weightUnit == "kg" || weightUnit == "2") return MelriVik.NAV.Opos.WeightUnit.Kilogram;
            if (weightUnit == "oz" || weightUnit == "3") return MelriVik.NAV.Opos.WeightUnit.Ounce;
            if (weightUnit == "lb" || weightUnit == "4") return MelriVik.NAV.Opos.WeightUnit.Pound;
            return MelriVik.NAV.Opos.WeightUnit.Gram; //Default cord for this control is gram.
        }

        public bool ZeroScale()
        {
            m_lastAction = DeviceAction.ZeroScale;
            m_scale.ZeroScale();
            return !IsError(m_scale.ResultCode, m_scale.ResultCodeExtended);
        }

        #region IOposDevice,IScale,IDevice,IShareableDevice,ICustomProperty  Interface Implementation

        /// <summary>
        /// Exposes the control object itself, so changes made through it bypass the result checks
        /// in this class.
        /// </summary>
        public object OposControlObject { get { return m_scale; } }

        public int DeviceSharing { get { return m_deviceSharing; } set { m_deviceSharing = value; } }

        public void Dispose()
        {
            // Close is called only when the state is OPOS_S_IDLE; in any other state the control
            // is released without being closed.
            if (DeviceState == OposConstants.OPOS_S_IDLE) CloseDevice();
            Marshal.ReleaseComObject(m_scale);
        }

        #endregion
    }
}
