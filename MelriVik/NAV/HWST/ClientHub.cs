/*
 * Exposes point-of-sale hardware to SignalR clients under the hub name clientHub, so clients
 * invoke these methods by name over the connection. Every method resolves a driver through the
 * shared HardwareStation's DeviceService, mostly by device ID plus the caller's connection ID, and
 * forwards the call to that driver. LoadDevice turns a loosely typed client config into a typed
 * DeviceConfig and hands it over with the lookup. The other calls pass no config, apart from
 * DirectIO, which passes null, and one PrintBuffer overload, which passes a PrinterConfig.
 */
using System;
using System.Data;

using Microsoft.AspNet.SignalR.Hubs;
using Microsoft.AspNet.SignalR;
using MelriVik.NAV.Opos;
using MelriVik.NAV.Opos.Objects;

namespace MelriVik.NAV.HWST
{
    [HubName("clientHub")]
    public class ClientHub : Hub
    {
        private readonly HardwareStation _hardwareStation;

        /// <summary>
        /// SignalR builds hubs through this parameterless constructor, so by default every hub
        /// instance shares the single HardwareStation.Instance and its device state.
        /// </summary>
        public ClientHub()
            : this(HardwareStation.Instance)
        { }

        /// <summary>
        /// Lets a caller supply a different HardwareStation, for example a separate one in tests.
        /// </summary>
        public ClientHub(HardwareStation hardwareStation)
        {
            _hardwareStation = hardwareStation;
        }

        /// <summary>
        /// The client sends config as an untyped object; its DeviceType value picks the concrete
        /// config class to deserialize into.
        /// </summary>
        public void LoadDevice(dynamic config)
        {
            Type type = Config.DeviceTypeToConfigType(config.DeviceType.ToString());
            // Converts the whole client object into the class chosen above, so fields specific to
            // that device type are kept; the cast to DeviceConfig exposes DeviceType and DeviceID.
            var deviceConfig = (DeviceConfig)config.ToObject(type);

            // The returned driver is discarded; the call is made so the driver is looked up with
            // this config and this connection.
            _hardwareStation.DeviceService.GetDeviceDriver(deviceConfig.DeviceType, deviceConfig.DeviceID, this.Context.ConnectionId, deviceConfig);
        }

        [Obsolete("This function has been replaced with LoadDevice and should not be used", true)]
        public HWSTResponse ReloadDevice(dynamic config)
        {
            LoadDevice(config);
            return new HWSTResponse(HWSTResponseStatus.Success, "", null);
        }

        [Obsolete("This function has been replaced with LoadDevice and should not be used", true)]
        public HWSTResponse ReloadDevice(dynamic config, string user, bool takeOver = false)
        {
            LoadDevice(config);
            return new HWSTResponse(HWSTResponseStatus.Success, "", null);
        }

        /// <summary>
        /// Passes command-specific values straight to the driver; data and stringData go by ref, so
        /// the driver may overwrite them.
        /// </summary>
        public dynamic DirectIO(DeviceTypes deviceType, string deviceID, int command, int data, string stringData)
        {
            var device = _hardwareStation.DeviceService.GetDeviceDriver(deviceType, deviceID, this.Context.ConnectionId, null);
            device.DirectIO(command, ref data, ref stringData);

            // Sends both values back to the client as they stand after the driver call, as an
            // object with the properties data and stringData.
            return new { data, stringData };
        }

        public void OpenDrawer(string deviceID)
        {
            _hardwareStation.DeviceService.Drawer(deviceID, this.Context.ConnectionId).OpenDrawer();
        }

        public bool IsDrawerOpened(string deviceID)
        {
            // Looks up the drawer by device ID alone, without the caller's connection ID.
            return _hardwareStation.DeviceService.Drawer(deviceID).IsDrawerOpen();
        }

        public void WaitForDrawerToClose(string deviceID)
        {
            _hardwareStation.DeviceService.Drawer(deviceID, this.Context.ConnectionId).WaitForDrawerClose();
        }

        public void DisplayText(string deviceID, string text)
        {
            _hardwareStation.DeviceService.LineDisplay(deviceID, this.Context.ConnectionId).DisplayText(text);
        }

        public void DisplayTextEx(string deviceID, string text, string text2)
        {
            var device = _hardwareStation.DeviceService.LineDisplay(deviceID, this.Context.ConnectionId);
            device.DisplayTextEx(text, text2);
        }

        public void DisplayTextAt(string deviceID, string text, int row, int column, int attributes)
        {
            _hardwareStation.DeviceService.LineDisplay(deviceID, this.Context.ConnectionId).DisplayTextAt(row, column, text, attributes);
        }

        public void ClearText(string deviceID)
        {
            _hardwareStation.DeviceService.LineDisplay(deviceID, this.Context.ConnectionId).ClearText();
        }

        public void OpenDallasKeyDevice(string deviceID)
        {
            _hardwareStation.DeviceService.DallasKeyDevice(deviceID, this.Context.ConnectionId).OpenDevice();
        }

        public void CloseDallasKeyDevice(string deviceID)
        {
            _hardwareStation.DeviceService.DallasKeyDevice(deviceID, this.Context.ConnectionId).CloseDevice();
        }

        public void OpenKeylock(string deviceID)
        {
            _hardwareStation.DeviceService.KeyLockDevice(deviceID, this.Context.ConnectionId).OpenDevice();
        }

        public void CloseKeyLock(string deviceID)
        {
            _hardwareStation.DeviceService.KeyLockDevice(deviceID, this.Context.ConnectionId).CloseDevice();
        }

        public void OpenSerialPort(string deviceID)
        {
            _hardwareStation.DeviceService.SerialDevice(deviceID, this.Context.ConnectionId).OpenPort();
        }

        public void CloseSerialPort(string deviceID)
        {
            _hardwareStation.DeviceService.SerialDevice(deviceID).CloseDevice();
        }

        public void WriteToSerialPort(string deviceID, string text)
        {
            _hardwareStation.DeviceService.SerialDevice(deviceID, this.Context.ConnectionId).Write(text);
        }

        /// <summary>
        /// Returns whatever AddCustomProperty reports, so false reaches the client unchanged.
        /// </summary>
        public bool SetProperties(CustomProperty config)
        {
            return _hardwareStation.DeviceService.AddCustomProperty(config);
        }

        /// <summary>
        /// Uses the printer as already known for this device ID, with no new config.
        /// </summary>
        public bool PrintBuffer(string deviceID, DataTable buffer, bool verbosePrintBuffer, string printJobID)
        {
            return _hardwareStation.DeviceService.Printer(deviceID, this.Context.ConnectionId).PrintBuffer(buffer, verbosePrintBuffer);
        }

        /// <summary>
        /// Same as the other overload, but hands the client's PrinterConfig to the printer lookup.
        /// </summary>
        public bool PrintBuffer(string deviceID, PrinterConfig config, DataTable buffer, bool verbosePrintBuffer, string printJobID)
        {
            return _hardwareStation.DeviceService.Printer(deviceID, this.Context.ConnectionId, config).PrintBuffer(buffer, verbosePrintBuffer);
        }

        public bool PrintTest(string deviceID)
        {
            return _hardwareStation.DeviceService.Printer(deviceID).PrintTest();
        }

        public bool PrintTestPDF(string deviceID)
        {
            return _hardwareStation.DeviceService.Printer(deviceID).PrintTestPDF();
        }

        public bool PrintTestLabel(string deviceID)
        {
            return _hardwareStation.DeviceService.Printer(deviceID).PrintTestLabel();
        }

        public void EnableScan(string deviceID)
        {
            _hardwareStation.DeviceService.Scanner(deviceID,this.Context.ConnectionId).EnableScan();
        }

        public void DisableScan(string deviceID)
        {
            _hardwareStation.DeviceService.Scanner(deviceID, this.Context.ConnectionId).DisableScan();
        }

        public int GetDataCount(string deviceID)
        {
            return _hardwareStation.DeviceService.Scanner(deviceID, this.Context.ConnectionId).GetDataCount();
        }

        public void ClearInput(string deviceID)
        {
            _hardwareStation.DeviceService.Scanner(deviceID, this.Context.ConnectionId).ClearInput();
        }

        public void EnableSwipe(string deviceID)
        {
            _hardwareStation.DeviceService.MSR(deviceID, this.Context.ConnectionId).EnableMSR();
        }

        public void DisableSwipe(string deviceID)
        {
            _hardwareStation.DeviceService.MSR(deviceID).DisableMSR();
        }

        /// <summary>
        /// Returns an empty string when the driver's check passes, otherwise the error text it
        /// supplies; for example, a failing check at the given level that sets error to a message
        /// returns that message.
        /// </summary>
        public string CheckHealth(DeviceTypes deviceType, string deviceID, int level)
        {
            var error = "";
            if (_hardwareStation.DeviceService.GetDeviceDriver(deviceType, deviceID, this.Context.ConnectionId).CheckHealth(level, out error))
            {
                return "";
            }
            return error;
        }
    }
}
