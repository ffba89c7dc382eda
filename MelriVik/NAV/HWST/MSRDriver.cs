/*
 * Loads an MSR from one of three sources: a mock, the virtual client, or an OPOS instance. It
 * configures the device and opens it through OpenDevice. Data events, from either the device or
 * the virtual client, pass through OnDataEvent to ClientHub clients, going either to the last
 * connection or to all clients. EnableMSR and DisableMSR switch swiping on and off and turn a
 * false result into an OposDeviceException. RegisterEvent and DeRegisterEvent pick the event
 * source by the Virtual flag.
 */
using MelriVik.NAV.Exceptions;
using MelriVik.NAV.Opos;
using System;

namespace MelriVik.NAV.HWST
{
    public class MSRDriver : OPOSDriver, IDataEvent<MSREventArgs>
    {
        private IMSR MSR
        {
            get { return (IMSR)Device; }
        }

        public MSRDriver(string deviceID, string deviceName, bool virtualDevice, bool isMock) :
            base(DeviceTypes.MSR, deviceID, deviceName, virtualDevice, isMock)
        {
        }

        public override bool CompareConfig(DeviceConfig config)
        {
            return ((MSRConfig)Config).Equals((MSRConfig)config);
        }

        public override void RegisterEvent()
        {
            Log.Instance.Debug("");

            if (Virtual)
            {
                if (VirtualClient != null)
                {
                    // Removing before adding leaves exactly one subscription however often
                    // RegisterEvent runs, since removing a handler that is not attached has no
                    // effect.
                    VirtualClient.VirtualMSRDataEvent -= OnDataEvent;
                    VirtualClient.VirtualMSRDataEvent += OnDataEvent;
                }
                else
                    Log.Instance.Warn("Virtual Client is null. Can't register event");
            }
            else
            {
                MSR.OnDataEvent -= OnDataEvent;
                MSR.OnDataEvent += OnDataEvent;
            }
        }

        public override void DeRegisterEvent()
        {
            Log.Instance.Debug("");

            // In virtual mode with no client, only a warning is logged, and the device's own event
            // is left untouched.
            if (Virtual)
            {
                if (VirtualClient != null)
                    VirtualClient.VirtualMSRDataEvent -= OnDataEvent;
                else
                    Log.Instance.Warn("Virtual Client is null. Can't register event");
            }
            else
                MSR.OnDataEvent -= OnDataEvent;
        }

        public void OnDataEvent(object sender, MSREventArgs eventArgs)
        {
            // Track data is logged only when a device is loaded and it reports that track logging
            // is on.
            if (MSR != null && MSR.GetLogTrackInformation())
            {
                Log.Instance.Debug("TrackOneData:" + eventArgs.TrackOneData);
                Log.Instance.Debug("TrackTwoData:" + eventArgs.TrackTwoData);
                Log.Instance.Debug("TrackThreeData:" + eventArgs.TrackThreeData);
                Log.Instance.Debug("TrackFourData:" + eventArgs.TrackFourData);
            }

            // A null or empty LastConnectionID sends the data to every ClientHub client; otherwise
            // only that one connection receives it.
            if (string.IsNullOrEmpty(LastConnectionID))
                ClientHubClients.All.msrDataEvent(sender, eventArgs);
            else
                ClientHubClients.Client(LastConnectionID).msrDataEvent(sender, eventArgs);
        }

        public override bool LoadDevice()
        {
            try
            {
                Log.Instance.Debug("");

                IMSR msr = null;
                MSRConfig cfg = (MSRConfig)this.Config;

                // The mock takes precedence over virtual, and a virtual config with no
                // VirtualClient ends the load with false.
                if (IsMockDevice)
                {
                    msr = new MockMSR();
                }
                else if(cfg.Virtual)
                {
                    if (VirtualClient == null)
                        return false;

                    msr = (IMSR)VirtualClient.GetDevice(cfg.DeviceType, cfg.DeviceID);
                }
                else
                {
                    Log.Instance.Debug("Loading MSR device: DeviceID - " + cfg.DeviceID + ", DeviceName - " + cfg.DeviceName);
                    msr = (IMSR)CreateOPOSDeviceInstance(cfg);
                }

                if (msr == null)
                    return false;


                // The setup path depends on cfg.Virtual alone, so a mock under a virtual config
                // also gets the XML instead of the individual properties.
                if (cfg.Virtual)
                    msr.LoadConfigXml(cfg.ToXml());
                else
                {
                    msr.AutoDisable = cfg.AutoDisable;
                    msr.DeviceID = cfg.DeviceID;
                    msr.TracksToRead = cfg.TracksToRead;
                    msr.LogTrackInformation = cfg.LogTrackInformation;

                    int timeout = cfg.ClaimTimeoutSec;

                    // Seconds become milliseconds, so 5 gives 5000. A value of 0 or less leaves
                    // ClaimTimeout untouched, and a value above 10, such as 15, only logs a
                    // warning and still sets 15000.
                    if (timeout > 0)
                    {
                        if (timeout > 10)
                            Log.Instance.Warn("MSR Claim timout is set to longer than 10 seconds...");

                        msr.ClaimTimeout = timeout * 1000;
                    }
                }

                return OpenDevice(msr);
            }
            catch (Exception ex)
            {
                Log.Instance.Error(ex);
                throw;
            }
            
        }

        public void EnableMSR()
        {
            try
            {
                Log.Instance.Debug("");

                // A false result becomes an OposDeviceException built from Device, which the catch
                // below logs and rethrows like any other error.
                if (!MSR.EnableForSwipe())
                    throw new OposDeviceException(Device);
            }
            catch (Exception ex)
            {
                Log.Instance.Error(ex);
                throw;
            }
        }

        public void DisableMSR()
        {
            try
            {
                Log.Instance.Debug("");

                // Mirrors EnableMSR: a false result from DisableForSwipe is thrown, logged and
                // rethrown.
                if (!MSR.DisableForSwipe())
                    throw new OposDeviceException(Device);
            }
            catch (Exception ex)
            {
                Log.Instance.Error(ex);
                throw;
            }
        }
    }
}
