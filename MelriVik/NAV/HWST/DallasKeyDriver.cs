/*
 * Connects a Dallas key reader to the driver framework and relays what it reads to hub clients.
 * LoadDevice picks a mock, a device fetched from the virtual client, or an OPOS instance,
 * configures it from the DallasKeyConfig in Config, and hands it to OpenDevice. RegisterEvent then
 * attaches OnDataEvent either to the virtual client's Dallas key event or to the device's own
 * event. OnDataEvent forwards each data string to one connection or to all of them.
 */
using MelriVik.NAV.Opos;
using System;

namespace MelriVik.NAV.HWST
{
    public class DallasKeyDriver : OPOSDriver, IDataEvent<DallasKeyEventArgs>
    {
        /// <summary>
        /// Device is cast on every access, so the non-virtual event wiring below needs LoadDevice
        /// to have set Device to an IDallasKey first.
        /// </summary>
        private IDallasKey DallasKeyDevice => (IDallasKey)Device;

        public DallasKeyDriver(string deviceID, string deviceName, bool virtualDevice, bool isMock) 
            : base(DeviceTypes.DallasKey, deviceID, deviceName, virtualDevice, isMock)
        { }

        public override bool CompareConfig(DeviceConfig config)
        {
            return ((DallasKeyConfig)Config).Equals((DallasKeyConfig)config);
        }

        public override void RegisterEvent()
        {
            Log.Instance.Debug("");

            if (Virtual)
            {
                if (VirtualClient != null)
                {
                    // Removing the handler before adding it makes repeated registration harmless:
                    // removing a delegate that is not attached does nothing, so exactly one
                    // subscription remains and events are not sent twice.
                    VirtualClient.VirtualDallasKeyDataEvent -= OnDataEvent;
                    VirtualClient.VirtualDallasKeyDataEvent += OnDataEvent;
                }
                else
                {
                    Log.Instance.Warn("Virtual Client is null. Can't register event");
                    return;
                }
            }
            else
            {
                DallasKeyDevice.OnDataEvent -= OnDataEvent;
                DallasKeyDevice.OnDataEvent += OnDataEvent;
            }
        }

        public override void DeRegisterEvent()
        {
            Log.Instance.Debug("");

            if (Virtual)
            {
                if (VirtualClient != null)
                {
                    VirtualClient.VirtualDallasKeyDataEvent -= OnDataEvent;
                }
                else
                {
                    Log.Instance.Warn("Virtual Client is null. Can't register event");
                    return;
                }
            }
            else
            {
                DallasKeyDevice.OnDataEvent -= OnDataEvent;
            }
        }
 
        /// <summary>
        /// A null or empty LastConnectionID means the data goes to every hub client; otherwise it
        /// goes only to that connection. Only eventArgs.Data is sent, while the drawer and key lock
        /// drivers send the whole event args.
        /// </summary>
        public void OnDataEvent(object sender, DallasKeyEventArgs eventArgs)
        {        
            Log.Instance.Debug(eventArgs.Data);

            //Send back the event.
            if (string.IsNullOrEmpty(LastConnectionID))
            {
                ClientHubClients.All.dallasKeyDataEvent(sender, eventArgs.Data);
            }
            else
            {
                ClientHubClients.Client(LastConnectionID).dallasKeyDataEvent(sender, eventArgs.Data);
            }
        }

        public override bool LoadDevice()
        {
            try
            {
                Log.Instance.Debug("");

                DallasKeyConfig dallasKeyConfig = (DallasKeyConfig)Config;

                IDallasKey dallasKeyDevice;
                // The mock is tested first, so a mock is used even when the config is marked
                // virtual.
                if (IsMockDevice)
                {
                    dallasKeyDevice = new MockDallasKey();
                }
                else if (dallasKeyConfig.Virtual)
                {
                    // Without a virtual client there is nothing to fetch the device from, so
                    // loading reports false instead of throwing.
                    if (VirtualClient == null)
                    {
                        return false;
                    }

                    dallasKeyDevice = (IDallasKey)VirtualClient.GetDevice(dallasKeyConfig.DeviceType, dallasKeyConfig.DeviceID);
                }
                else
                {
                    Log.Instance.Debug("Loading dallas key device: DeviceID - " + dallasKeyConfig.DeviceID + ", DeviceName - " + dallasKeyConfig.DeviceName + ", PortName - " + dallasKeyConfig.PortName);
                    dallasKeyDevice = (IDallasKey)CreateOPOSDeviceInstance(dallasKeyConfig);
                }

                if (dallasKeyDevice == null)
                {
                    return false;
                }
                
                // This tests the config's Virtual flag, not how the device was built, so a mock
                // made from a virtual config also receives the XML, and a mock from a non-virtual
                // config gets the serial settings below.
                if (dallasKeyConfig.Virtual)
                {
                    dallasKeyDevice.LoadConfigXml(dallasKeyConfig.ToXml());
                }
                else
                {
                    dallasKeyDevice.Parity = dallasKeyConfig.Parity;
                    dallasKeyDevice.DataBits = dallasKeyConfig.DataBits;
                    dallasKeyDevice.Handshake = dallasKeyConfig.Handshake;
                    dallasKeyDevice.BaudRate = dallasKeyConfig.BaudRate;
                    dallasKeyDevice.PortName = dallasKeyConfig.PortName;
                    dallasKeyDevice.StopBits = dallasKeyConfig.StopBits;

                    dallasKeyDevice.DeviceID = dallasKeyConfig.DeviceID;
                    dallasKeyDevice.DeviceName = dallasKeyConfig.DeviceName;
                }
                
                return OpenDevice(dallasKeyDevice);
            }
            catch (Exception ex)
            {
                // The exception is logged and rethrown with throw;, which keeps the original stack
                // trace for the caller.
                Log.Instance.Error(ex);
                throw;
            }
        }
    }
}
