/*
 * Connects a key lock to the framework. LoadDevice picks a mock, a device from the virtual client,
 * or an OPOS instance based on the KeyLockConfig and opens it, and RegisterEvent attaches
 * OnDataEvent to the matching event source. Key lock events are forwarded whole to one hub
 * connection or to all. Unlike the Dallas key and drawer drivers, no port or device settings are
 * copied onto a non-virtual key lock before it is opened.
 */
using MelriVik.NAV.Opos;
using System;

namespace MelriVik.NAV.HWST
{
    public class KeyLockDriver : OPOSDriver, IDataEvent<KeyLockEventArgs>
    {
        private IKeyLock KeyLock => (IKeyLock)Device;

        public KeyLockDriver(string deviceID, string deviceName, bool virtualDevice, bool isMock) 
            : base(DeviceTypes.KeyLock, deviceID, deviceName, virtualDevice, isMock)
        { }

        public override bool CompareConfig(DeviceConfig config)
        {
            return ((KeyLockConfig)Config).Equals((KeyLockConfig)config);
        }

        public override void RegisterEvent()
        {
            Log.Instance.Debug("");

            if (Virtual)
            {
                if (VirtualClient != null)
                {
                    // Unsubscribing before subscribing keeps exactly one handler attached when
                    // registration is repeated.
                    VirtualClient.VirtualKeyLockDataEvent -= OnDataEvent;
                    VirtualClient.VirtualKeyLockDataEvent += OnDataEvent;
                }
                else
                {
                    Log.Instance.Warn("Virtual Client is null. Can't register event");
                    return;
                }
            }
            else
            {
                KeyLock.OnDataEvent -= OnDataEvent;
                KeyLock.OnDataEvent += OnDataEvent;
            }
        }

        public override void DeRegisterEvent()
        {
            Log.Instance.Debug("");

            if (Virtual)
            {
                if (VirtualClient != null)
                {
                    VirtualClient.VirtualKeyLockDataEvent -= OnDataEvent;
                }
                else
                {
                    Log.Instance.Warn("Virtual Client is null. Can't register event");
                    return;
                }
            }
            else
            {
                KeyLock.OnDataEvent -= OnDataEvent;
            }
        }
 
        /// <summary>
        /// The whole KeyLockEventArgs is sent, not just Data, and with no LastConnectionID every
        /// client gets it.
        /// </summary>
        public void OnDataEvent(object sender, KeyLockEventArgs eventArgs)
        {
            Log.Instance.Debug(eventArgs.Data);

            //Send back the event.
            if (string.IsNullOrEmpty(LastConnectionID))
            {
                ClientHubClients.All.keyLockDataEvent(sender, eventArgs);
            }
            else
            {
                ClientHubClients.Client(LastConnectionID).keyLockDataEvent(sender, eventArgs);
            }
        }

        public override bool LoadDevice()
        {
            try
            {
                Log.Instance.Debug("");

                IKeyLock keyLockDevice;
                KeyLockConfig keyLockConfig = (KeyLockConfig)Config;
                // The mock is tested before the virtual flag, so it wins even for a virtual
                // config.
                if (IsMockDevice)
                {
                    keyLockDevice = new MockKeyLock();
                }
                else if (keyLockConfig.Virtual)
                {
                    // With no virtual client the device cannot be obtained, so loading reports
                    // false.
                    if (VirtualClient == null)
                    {
                        return false;
                    }

                    keyLockDevice = (IKeyLock)VirtualClient.GetDevice(keyLockConfig.DeviceType, keyLockConfig.DeviceID);
                }
                else
                {
                    Log.Instance.Debug("Loading keylock device: DeviceID - " + keyLockConfig.DeviceID + ", DeviceName - " + keyLockConfig.DeviceName);
                    keyLockDevice = (IKeyLock)CreateOPOSDeviceInstance(keyLockConfig);
                }

                if (keyLockDevice == null)
                {
                    return false;
                }

                // The XML is pushed to the device only when the config is virtual, and that
                // includes a mock built from such a config; in every other case the device is
                // opened as created.
                if (keyLockConfig.Virtual)
                {
                    keyLockDevice.LoadConfigXml(keyLockConfig.ToXml());
                }

                return OpenDevice(keyLockDevice);
            }
            catch (Exception ex)
            {
                // The exception is logged and rethrown unchanged, so the caller still sees the
                // original failure.
                Log.Instance.Error(ex);
                throw;
            }
        }
    }
}
