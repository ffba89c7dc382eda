/*
 * Drives a serial device through the OPOS driver base. LoadDevice builds a real or mock device
 * from the stored SerialDeviceConfig, copies its port settings and opens it through the base
 * class. RegisterEvent hooks the device's data events, which OnDataEvent forwards to SignalR
 * clients, either to the last connection or to all of them. OpenPort and Write act on the device
 * the base class holds, log failures and surface them as OposDeviceException. These calls cast the
 * base Device property, so it must already hold an ISerialDevice.
 */
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using MelriVik.NAV.Opos;

namespace MelriVik.NAV.HWST
{
    public class SerialDeviceDriver : OPOSDriver, IDataEvent<SerialDeviceEventArgs>
    {
        private ISerialDevice SerialDevice
        {
            // Throws InvalidCastException if the base Device is not an ISerialDevice, and yields
            // null when Device is null.
            get { return (ISerialDevice)Device; }
        }

        public SerialDeviceDriver(string deviceID, string deviceName, bool virtualDevice, bool isMock)
            : base(DeviceTypes.SerialDevice, deviceID, deviceName, virtualDevice, isMock)
        {
        }

        public override bool CompareConfig(DeviceConfig config)
        {
            // Both configs are cast, so a config of another type throws InvalidCastException
            // instead of returning false.
            return ((SerialDeviceConfig)Config).Equals((SerialDeviceConfig)config);
        }

        public override void RegisterEvent()
        {
            Log.Instance.Debug("");
            // Removing first means repeated calls leave a single subscription, because removing a
            // handler that is not attached does nothing.
            SerialDevice.OnDataEvent -= OnDataEvent;
            SerialDevice.OnDataEvent += OnDataEvent;
        }

        public override void DeRegisterEvent()
        {
            Log.Instance.Debug("");
            SerialDevice.OnDataEvent -= OnDataEvent;
        }

        public void OnDataEvent(object sender, SerialDeviceEventArgs eventArgs)
        {
            Log.Instance.Debug(eventArgs.Data);

            // With no recorded connection, the data is broadcast to every client; otherwise only
            // that connection receives it.
            if (string.IsNullOrEmpty(LastConnectionID))
            {
                ClientHubClients.All.serialDeviceDataEvent(sender, eventArgs.Data);
            }
            else
            {
                ClientHubClients.Client(LastConnectionID).serialDeviceDataEvent(sender, eventArgs.Data);
            }
        }

        public override bool LoadDevice()
        {
            try
            {
                Log.Instance.Debug("");
                SerialDeviceConfig serialDeviceConfig = (SerialDeviceConfig)Config;
                // A virtual serial config is rejected by returning false rather than by throwing.
                if (serialDeviceConfig.Virtual)
                {
                    Log.Instance.Error("Serial device " + serialDeviceConfig.DeviceID + " is marked as virtual in configuration. The Hardware station does not support a virtual serial device");
                    return false;
                }

                Log.Instance.Debug("Loading serial device: DeviceID - " + serialDeviceConfig.DeviceID +
                    ", DeviceName - " + serialDeviceConfig.DeviceName + ", SerialPortName - " + serialDeviceConfig.SerialPortName);
                // Mock mode substitutes MockSerialDevice, so no OPOS instance is created; a null
                // from CreateOPOSDeviceInstance makes the load return false.
                ISerialDevice serialDevice = IsMockDevice
                    ? (ISerialDevice)new MockSerialDevice()
                    : (ISerialDevice)CreateOPOSDeviceInstance(serialDeviceConfig);
                if (serialDevice == null)
                {
                    return false;
                }

                serialDevice.PortName = serialDeviceConfig.SerialPortName;
                serialDevice.BaudRate = serialDeviceConfig.SerialBaudRate;
                // Parity and Handshake are config enums passed as their integer values; the other
                // settings are copied as they are.
                serialDevice.Parity = (int)serialDeviceConfig.SerialParity;
                serialDevice.DataBits = serialDeviceConfig.SerialDataBits;
                serialDevice.StopBits = serialDeviceConfig.SerialStopBits;
                serialDevice.Handshake = (int)serialDeviceConfig.SerialHandshake;
                serialDevice.RTSEnable = serialDeviceConfig.SerialRTS;
                serialDevice.DTREnable = serialDeviceConfig.SerialDTR;
                // The base OpenDevice result becomes the load result; any exception along the way
                // is logged and rethrown unchanged.
                return OpenDevice(serialDevice);
            }
            catch (System.Exception ex)
            {
                Log.Instance.Error(ex);
                throw;
            }
        }

        public void OpenPort()
        {
            try
            {
                // A false result from OpenDevice is turned into an OposDeviceException built from
                // the device.
                if (!SerialDevice.OpenDevice())
                {
                    throw new OposDeviceException(SerialDevice);
                }
            }
            catch (OposDeviceException ex)
            {
                // This catch is listed first, so an OposDeviceException, including the one thrown
                // above, is logged and rethrown without wrapping; IOException and every other
                // exception are wrapped with the device.
                Log.Instance.Error(ex);
                throw;
            }
            catch (System.IO.IOException ex)
            {
                Log.Instance.Error(ex);
                throw new OposDeviceException(SerialDevice, ex);
            }
            catch (System.Exception ex)
            {
                Log.Instance.Error(ex);
                throw new OposDeviceException(SerialDevice, ex);
            }
        }

        public void Write(string text)
        {
            try
            {
                // Handled the same way as OpenPort: OposDeviceException passes through, and
                // anything else is logged and wrapped with the device.
                SerialDevice.Write(text);
            }
            catch (OposDeviceException ex)
            {
                Log.Instance.Error(ex);
                throw;
            }
            catch (System.IO.IOException ex)
            {
                Log.Instance.Error(ex);
                throw new OposDeviceException(SerialDevice, ex);
            }
            catch (System.Exception ex)
            {
                Log.Instance.Error(ex);
                throw new OposDeviceException(SerialDevice, ex);
            }
        }

        public static List<string> GetCOMPortList()
        {
            // Raw OS port names with no config filtering, unlike
            // HardwareStation.GetAvailableCOMPortList.
            return SerialPort.GetPortNames().ToList();
        }
    }
}
