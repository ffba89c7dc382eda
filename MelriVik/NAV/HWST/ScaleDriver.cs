/*
 * Drives a scale through the shared OPOS driver base. LoadDevice picks a mock, virtual or
 * reflection-built scale and wraps it in a CertifiedScale, which must accept it before the scale
 * is configured and opened. CertScale then answers readiness and legal-info queries. The
 * ReadWeight methods go straight to the stored Device viewed as IScale. Every query apart from
 * GetLegalInfo needs a loaded device.
 */
using System;
using System.Data.SqlTypes;
using System.Web.Http.Hosting;
using NLog;
using MelriVik.NAV;
using System.Windows.Forms;
using MelriVik.NAV.Opos;
using MelriVik.NAV.Opos.Objects;

namespace MelriVik.NAV.HWST
{
    public class ScaleDriver : OPOSDriver
    {
        /// <summary>
        /// Replaced on every LoadDevice call.
        /// </summary>
        public ICertifiedScale CertScale;

        /// <summary>
        /// Cast on each access; a null Device gives null, which the read methods check for.
        /// </summary>
        private IScale Scale => (IScale) Device;


        public ScaleDriver(string deviceID, string deviceName, bool virtualDevice, bool isMock)
            : base(DeviceTypes.Scale, deviceID, deviceName, virtualDevice, isMock)
        {
        }

        public override bool CompareConfig(DeviceConfig config)
        {
            // Both configs must be ScaleConfig instances or the cast throws.
            return ((ScaleConfig) Config).Equals((ScaleConfig) config);
        }

        public override bool LoadDevice()
        {
            try
            {
                Log.Instance.Debug("");

                IScale scale;
                var deviceConfig = (ScaleConfig)Config;

                if (IsMockDevice)
                {
                    scale = new MockScale();
                }
                else if (deviceConfig.Virtual)
                {
                    // VirtualClient reads the station singleton on each access; a missing client
                    // makes the load fail without throwing.
                    if (VirtualClient == null)
                        return false;
                    scale = (IScale)VirtualClient.GetDevice(deviceConfig.DeviceType, deviceConfig.DeviceID);
                }
                else
                {
                    Log.Instance.Debug("Loading scale device: DeviceID - " + deviceConfig.DeviceID +
                                       ", DeviceName - " + deviceConfig.DeviceName);
                    
                    scale = (IScale)CreateOPOSDeviceInstance(deviceConfig);
                    
                }

                if (scale == null)
                    return false;
                
                Log.Instance.Debug("Creating certified scale");

                // CertScale is replaced before LoadScale is checked, so a rejected scale leaves
                // the new instance in CertScale while the scale is neither configured nor opened.
                CertScale = new CertifiedScale();

                if (!CertScale.LoadScale(scale))
                {
                    Log.Instance.Debug("Certified scale not loaded, no further action taken");
                    return false;
                }

                // A virtual scale receives the whole config as XML; a local scale gets only its
                // read timeout.
                if (deviceConfig.Virtual)
                    scale.LoadConfigXml(deviceConfig.ToXml());
                else if (!deviceConfig.Virtual)
                {
                    scale.ReadWeightTimeoutSeconds = deviceConfig.ReadWeightTimeoutSeconds;
                    Log.Instance.Debug("Scale - ReadWeightTimeoutSeconds set to : " +
                                       scale.GetReadWeightTimeoutSeconds());
                }

                // The base OpenDevice stores the scale as Device and sets Loaded only on success.
                return OpenDevice(scale);
            }
            catch (Exception e)
            {
                Log.Instance.Error(e);
                throw;
            }
        }

        public ICertifiedScale GetCertifiedScale(IScale scale)
        {
            // The scale argument is used only for this null check and the error message; the
            // driver's own CertScale is returned regardless.
            if (scale == null)
                throw new Exception("GetCertifiedScale: Scale object is not found");
            if (CertScale == null)
                throw new Exception("GetCertifiedScale: No associated certified scale: " +
                                    scale.DeviceName);
            return CertScale;
        }

        public int ReadWeight()
        {
            try
            {
                Log.Instance.Debug("Scale (Uncertified)");
                var weight = 0;
                if (Scale == null)
                {
                    Log.Instance.Debug("Device [" + DeviceID + "] has not been loaded");
                    throw new OposDeviceException("Device [" + DeviceID + "] has not been loaded");
                }
                // Uses the timeout stored on the scale itself; a false result becomes an exception
                // built from the device.
                if (!Scale.ReadWeight(out weight, Scale.GetReadWeightTimeoutSeconds()))
                    throw new OposDeviceException(Device);
                Log.Instance.Debug($"Weight entered: {weight}");

                return weight;
            }
            catch (Exception e)
            {
                Log.Instance.Error(e);
                throw;
            }
        }

        public WeightInfo ReadWeightEx(int timeout, string weightUnit, string description, decimal unitPrice, int tareWeight)
        {
            // The unit string is converted through the stored Scale, so this overload needs the
            // device loaded before the other overload's loaded check runs.
            WeightUnit unitOfWeight = Scale.AsWeightUnit(weightUnit);
            return ReadWeightEx(timeout, unitOfWeight, description, unitPrice, tareWeight);
        }

        public WeightInfo ReadWeightEx(int timeout, WeightUnit weightUnit, string description, decimal unitPrice, int tareWeight)
        {
            try
            {
                Log.Instance.Debug("(Uncertified)");

                if (Scale == null)
                {
                    Log.Instance.Debug("Device [" + DeviceID + "] has not been loaded");
                    throw new OposDeviceException("Device [" + DeviceID + "] has not been loaded");
                }

                var weightInfo = Scale.ReadWeightEx(timeout, weightUnit, description, unitPrice, tareWeight);

                // An unsuccessful weighing is returned rather than thrown, so callers must check
                // Successful and ErrorText.
                if (!weightInfo.Successful)
                {
                    Log.Instance.Debug("Weighing was not successful: + " + weightInfo.ErrorText);
                    return weightInfo;
                }
                
                Log.Instance.Debug($"Weight entered: {weightInfo.Weight}, Sales price returned {weightInfo.SalesPrice}");
                return weightInfo;
            }
            catch (Exception e)
            {
                Log.Instance.Error(e);
                throw;
            }
        }

        public ScaleLegalInfo GetLegalInfo()
        {
            try
            {
                Log.Instance.Debug("");
                // Without a certified scale, an empty ScaleLegalInfo is returned instead of an
                // error.
                return CertScale != null
                    ? CertScale.GetScaleLegalInfo()
                    : new ScaleLegalInfo();
            }
            catch (Exception e)
            {
                Log.Instance.Error(e);
                throw;
            }
        }

        public bool IsReady()
        {
            try
            {
                Log.Instance.Debug("");
                // Checks run in order: no device gives false, no certified scale gives false, a
                // virtual scale gives true without asking the certified scale, and otherwise the
                // certified scale decides.
                if (Scale == null)
                {
                    Log.Instance.Debug("Device [" + DeviceID + "] has not been loaded");
                    return false;
                }
                if (CertScale == null)
                {
                    Log.Instance.Debug("Device [" + DeviceID + "] has not been properly loaded - CertificationScale is null");
                    return false;
                }

                if (Scale.IsVirtual())
                {
                    Log.Instance.Debug("Device [" + DeviceID + "] is a virtual device");
                    return true;
                }

                return CertScale.Ready();
            }
            catch (Exception e)
            {
                Log.Instance.Error(e);
                throw;
            }
        }
    }
}
