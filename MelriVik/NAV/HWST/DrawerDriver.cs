/*
 * Drives a cash drawer. LoadDevice builds a mock, virtual or OPOS drawer and, for non-virtual
 * configs, applies sharing, claim timeout, open text, alert and beep settings from the
 * DrawerConfig, then opens it unless sharing was raised above exclusive. RegisterEvent ties
 * OnDataEvent to either the virtual client's position update event or the drawer's status update
 * event, and each change is forwarded with its full event args to hub clients. OpenDrawer,
 * IsDrawerOpen and WaitForDrawerClose act on whatever drawer Device holds, so they need a
 * successful load first.
 */
using MelriVik.NAV.Opos;
using System;

namespace MelriVik.NAV.HWST
{
    public class DrawerDriver : OPOSDriver, IDataEvent<DrawerEventArgs>
    {
        private IDrawer Drawer => (IDrawer)Device;
        public DrawerDriver(string deviceID, string deviceName, bool virtualDevice, bool isMock)
            : base(DeviceTypes.Drawer, deviceID, deviceName, virtualDevice, isMock)
        { }

        public override bool CompareConfig(DeviceConfig config)
        {
            return ((DrawerConfig)Config).Equals((DrawerConfig)config);
        }

        public override void RegisterEvent()
        {
            Log.Instance.Debug("");

            if (Virtual)
            {
                if (VirtualClient != null)
                {
                    // Removing before adding keeps a single subscription if registration runs more
                    // than once.
                    VirtualClient.VirtualDrawerPositionUpdateEvent -= OnDataEvent;
                    VirtualClient.VirtualDrawerPositionUpdateEvent += OnDataEvent;
                }
                else
                {
                    Log.Instance.Warn("Virtual Client is null. Can't register event");
                    return;
                }
            }
            else
            {
                Drawer.OnStatusUpdateEvent -= OnDataEvent;
                Drawer.OnStatusUpdateEvent += OnDataEvent;
            }
        }

        public override void DeRegisterEvent()
        {
            Log.Instance.Debug("");

            if (Virtual)
            {
                if (VirtualClient != null)
                {
                    VirtualClient.VirtualDrawerPositionUpdateEvent -= OnDataEvent;
                }
                else
                {
                    Log.Instance.Warn("Virtual Client is null. Can't register event");
                    return;
                }
            }
            else
            {
                Drawer.OnStatusUpdateEvent -= OnDataEvent;
            }
        }
 
        /// <summary>
        /// Only the key position is logged, but the whole DrawerEventArgs is sent; an empty
        /// LastConnectionID means every client receives it.
        /// </summary>
        public void OnDataEvent(object sender, DrawerEventArgs eventArgs)
        {
            Log.Instance.Debug(eventArgs.KeyPosition.ToString());

            //Send back the event.
            if (string.IsNullOrEmpty(LastConnectionID))
            {
                ClientHubClients.All.drawerStatusUpdateEvent(sender, eventArgs);
            }
            else
            {
                ClientHubClients.Client(LastConnectionID).drawerStatusUpdateEvent(sender, eventArgs);
            }
        }

        public override bool LoadDevice()
        {
            try
            {
                Log.Instance.Debug("");

                DrawerConfig drawerConfig = (DrawerConfig)Config;

                IDrawer drawerDevice;
                if (IsMockDevice)
                {
                    drawerDevice = new MockDrawer();
                }
                else if (drawerConfig.Virtual)
                {
                    if (VirtualClient == null)
                    {
                        return false;
                    }
                    drawerDevice = (IDrawer)VirtualClient.GetDevice(drawerConfig.DeviceType, drawerConfig.DeviceID);
                }
                else
                {
                    drawerDevice = (IDrawer)CreateOPOSDeviceInstance(drawerConfig);
                }

                if (drawerDevice == null)
                {
                    return false;
                }

                // A virtual config only receives its XML; the sharing, timeout, text and beep
                // settings below apply to OPOS drawers and to mocks built from non-virtual
                // configs.
                if (drawerConfig.Virtual)
                {
                    drawerDevice.LoadConfigXml(drawerConfig.ToXml());
                }
                else
                {
                    // Exclusive is the default and ShareDevice switches it to shared, which also
                    // decides further down whether the drawer is opened here.
                    drawerDevice.DeviceSharing = OposDeviceProperty.Exlusive;
                    if (drawerConfig.ShareDevice)
                    {
                        drawerDevice.DeviceSharing = OposDeviceProperty.Shared;
                    }

                    // The timeout is configured in seconds and stored in milliseconds, so 5
                    // becomes 5000. Zero or negative leaves the device's own value, and values
                    // over 10 only draw a warning, so 15 still becomes 15000.
                    int timeout = drawerConfig.ClaimTimeoutSec;
                    if (timeout > 0)
                    {
                        if (timeout > 10)
                        {
                            Log.Instance.Warn("Drawer Claim Timeout is set to longer than 10 seconds...");
                        }

                        drawerDevice.ClaimTimeout = timeout * 1000;
                    }

                    drawerDevice.DeviceID = drawerConfig.DeviceID;
                    drawerDevice.DrawerStatus = drawerConfig.DrawerStatus;
                    drawerDevice.DrawerOpenText = drawerConfig.DrawerOpenText;
                    // A null or empty configured text falls back to "Drawer Open".
                    if (string.IsNullOrEmpty(drawerDevice.DrawerOpenText))
                    {
                        drawerDevice.DrawerOpenText = "Drawer Open";
                    }
                    drawerDevice.DrawerAlertType = drawerConfig.DrawerAlertType;

                    // Each beep setting is written only when positive, so 0 in the config keeps
                    // the device's existing value instead of writing zero.
                    int valTemp = drawerConfig.DrawerBeepTimeout;
                    if (valTemp > 0)
                    {
                        drawerDevice.BeepTimeout = valTemp;
                    }
                    valTemp = drawerConfig.DrawerBeepDelay;
                    if (valTemp > 0)
                    {
                        drawerDevice.BeepDelay = valTemp;
                    }
                    valTemp = drawerConfig.DrawerBeepFrequency;
                    if (valTemp > 0)
                    {
                        drawerDevice.BeepFrequency = valTemp;
                    }
                    valTemp = drawerConfig.DrawerBeepDuration;
                    if (valTemp > 0)
                    {
                        drawerDevice.BeepDuration = valTemp;
                    }

                    // A sharing mode above exclusive ends loading with true without passing the
                    // drawer to OpenDevice, so this method does not open it.
                    if (drawerDevice.DeviceSharing > OposDeviceProperty.Exlusive)
                    {
                        return true;
                    }
                }

                return OpenDevice(drawerDevice);
            }
            catch (Exception ex)
            {
                Log.Instance.Error(ex);
                throw;
            }
        }

        /// <summary>
        /// A false result from the drawer becomes an OposDeviceException built from the drawer; the
        /// catch logs it and rethrows, so callers see an exception, not a false.
        /// </summary>
        public void OpenDrawer()
        {
            Log.Instance.Debug("");

            try
            {
                if (!Drawer.OpenDrawer())
                {
                    throw new OposDeviceException(Drawer);
                }
            }
            catch (Exception ex)
            {
                Log.Instance.Error(ex);
                throw;
            }
        }

        /// <summary>
        /// Unlike the other two calls, failures here are neither caught nor logged, and the
        /// drawer's answer is returned as is.
        /// </summary>
        public bool IsDrawerOpen()
        {
            Log.Instance.Debug("");
            return Drawer.IsDrawerOpen();
        }

        /// <summary>
        /// Same pattern as OpenDrawer: a false from the drawer becomes an exception that is logged
        /// and rethrown.
        /// </summary>
        public void WaitForDrawerClose()
        {
            Log.Instance.Debug("");

            try
            {
                if (!Drawer.WaitForDrawerClose())
                {
                    throw new OposDeviceException(Drawer);
                }
            }
            catch (Exception ex)
            {
                Log.Instance.Error(ex);
                throw;
            }
        }
    }
}
