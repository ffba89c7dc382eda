/*
 * Gives SignalR clients calls to inspect and configure the hardware station: reading the log,
 * listing, creating, reloading and deleting devices, reading and saving server and device
 * settings, stepping a device through its OPOS lifecycle, and listing printers, drivers, COM ports
 * and payment providers. Most methods delegate to HardwareStation's DeviceService, ConfigIO or its
 * own helpers and find devices by type and ID. The hub keeps no state beyond the HardwareStation
 * it holds.
 */
using MelriVik.NAV.Opos;
using MelriVik.NAV.Opos.Objects;
using Microsoft.AspNet.SignalR;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing.Printing;

namespace MelriVik.NAV.HWST
{
    public class ManagementHub : Hub
    {
        private readonly HardwareStation _hardwareStation;

        /// <summary>
        /// SignalR's default hub activation needs a parameterless constructor; this one binds the
        /// hub to the shared HardwareStation.Instance.
        /// </summary>
        public ManagementHub() : this(HardwareStation.Instance) { }

        public ManagementHub(HardwareStation hardwareStation)
        {
            _hardwareStation = hardwareStation;
        }

        public string GetLog() => Log.GetCurrentLog();
        public List<DeviceInfoDTO> GetDeviceList() => _hardwareStation.DeviceService.GetAllDevicesInfo();
        public DeviceInfoDTO GetDeviceInformation(string deviceID) => _hardwareStation.DeviceService.GetDeviceInfo(deviceID);

        public Dictionary<string, string> GetDeviceStatus(DeviceTypes deviceType, string deviceID)
        {
            // Returns an empty dictionary when there is no driver for the type and ID, or the
            // driver has no underlying Device, so the caller never gets null.
            OPOSDriver driver = _hardwareStation.DeviceService.GetDeviceDriver(deviceType, deviceID);

            if (driver == null || driver.Device == null)
                return new Dictionary<string, string>();

            return driver.GetProperties();
        }

        public List<DeviceInfoDTO> ReloadDevices()
        {
            // Reloads first, so the returned list reflects the devices as they are after the
            // reload.
            _hardwareStation.DeviceService.ReloadAllDevices();
            return _hardwareStation.DeviceService.GetAllDevicesInfo();
        }

        public void CreateEFTDevice(string id, EFTConfig.EFTType type, string implDll, string implType, int paymentProvider)
            => _hardwareStation.DeviceService.CreateEFTDevice(id, type, implDll, implType, paymentProvider);

        /// <summary>
        /// The one name serves as both the ID and the name of the new Forecourt device.
        /// </summary>
        public void CreateForecourtDevice(string name) => _hardwareStation.DeviceService.CreateDevice(DeviceTypes.Forecourt, name, name, false, false);
        /// <summary>
        /// Parameters are reordered for DeviceService.CreateDevice. The device type comes first,
        /// converted from its string by Config.StringToDeviceType, and winPrinter comes last.
        /// </summary>
        public void CreateDevice(string id, string name, string deviceType, bool winPrinter, bool useCustomDLL, string implementationDLL, string implementationType) => _hardwareStation.DeviceService.CreateDevice(Config.StringToDeviceType(deviceType), id, name, useCustomDLL, implementationDLL, implementationType, winPrinter);

        /// <summary>
        /// Same as the longer overload with useCustomDLL false and an empty implementation DLL and
        /// type.
        /// </summary>
        public void CreateDevice(string id, string name, string deviceType, bool winPrinter) => _hardwareStation.DeviceService.CreateDevice(Config.StringToDeviceType(deviceType), id, name, false, "", "", winPrinter);

        public ServerConfig GetServerConfig() => _hardwareStation.ConfigIO.GetServerConfig();

        public void SetServerConfig(ServerConfig conf)
        {
            // Saves first, then applies the virtual-station flag, log level and log file limit to
            // the running process, so the stored and live settings agree after the call.
            _hardwareStation.ConfigIO.SetServerConfig(conf);
            _hardwareStation.DeviceService.SetVirtual(conf.LoadVirtualStation);
            // Logging must be updated accordingly to the new ServerConfig settings
            Log.SetLogLevel(conf.LogLevel);
            Log.SetMaxFiles(conf.MaxLogFilesToKeep);
        }

        public bool DeviceConfigExists(DeviceTypes deviceTypes, string deviceID) => _hardwareStation.ConfigIO.DeviceConfigExists(deviceTypes, deviceID);
        
        public DeviceConfig GetDeviceConfig(DeviceTypes deviceType, string deviceID) => _hardwareStation.DeviceService.GetConfig(deviceType, deviceID);

        public void SetDeviceConfig(Newtonsoft.Json.Linq.JObject conf)
        {
            // The JSON's DeviceType string picks the concrete DeviceConfig subclass, so ToObject
            // fills that type's own fields and not just the base ones. The device is then reloaded
            // with the result.
            var type = Config.DeviceTypeToConfigType((string)(conf["DeviceType"]));
            var config = (DeviceConfig)conf.ToObject(type);
            _hardwareStation.DeviceService.ReloadDevice(config);
        }

        /// <summary>
        /// Under OPOS a device is normally opened, claimed and enabled in that order, then
        /// disabled, released and closed in reverse. Each step here calls the driver with no null
        /// check, so if GetDeviceDriver returns null the call throws.
        /// </summary>
        public void OpenDevice(DeviceTypes deviceType, string deviceID) => _hardwareStation.DeviceService.GetDeviceDriver(deviceType, deviceID).OpenDevice();

        public void ClaimDevice(DeviceTypes deviceType, string deviceID) => _hardwareStation.DeviceService.GetDeviceDriver(deviceType, deviceID).ClaimDevice();

        public void ReleaseDevice(DeviceTypes deviceType, string deviceID) => _hardwareStation.DeviceService.GetDeviceDriver(deviceType, deviceID).ReleaseDevice();

        public void CloseDevice(DeviceTypes deviceType, string deviceID) => _hardwareStation.DeviceService.GetDeviceDriver(deviceType, deviceID).CloseDevice();

        public void EnableDevice(DeviceTypes deviceType, string deviceID) => _hardwareStation.DeviceService.GetDeviceDriver(deviceType, deviceID).EnableDevice();

        public void DisableDevice(DeviceTypes deviceType, string deviceID) => _hardwareStation.DeviceService.GetDeviceDriver(deviceType, deviceID).DisableDevice();

        /// <summary>
        /// The true flag makes any compiled reference to this method an error.
        /// </summary>
        [Obsolete("Function has been deprecated", true)]
        public void LoadDeviceType(string type) => _hardwareStation.LoadDeviceType(type);

        public void DeleteDevice(DeviceTypes deviceType, string deviceID) => _hardwareStation.DeviceService.DeleteDevice(deviceType, deviceID);

        /// <summary>
        /// deviceType is not used; the list holds every printer installed on this machine.
        /// </summary>
        public List<string> GetWindowsPrinterList(string deviceType) { return PrinterSettings.InstalledPrinters.Cast<string>().ToList(); }

        public List<string> GetDriverList(string deviceType, DeviceListType listType)
        {
            // WindowsPrinters selects the installed-printer list. Every other list type asks
            // HardwareStation for the drivers of the device type.
            return listType == DeviceListType.WindowsPrinters ? GetWindowsPrinterList(deviceType) : _hardwareStation.GetAvailableDriverList(deviceType);
        }

        public List<string> GetCOMPortList(string deviceType) => _hardwareStation.GetAvailableCOMPortList(deviceType);
        /// <summary>
        /// Returns the avaialble payment providers for the given implementation
        /// </summary>
        /// <param name="type"></param>
        /// <param name="implDll"></param>
        /// <param name="implType"></param>
        /// <returns>A map of the name of the provider and its number</returns>
        public Dictionary<string, int> GetEFTPaymentProviders(EFTConfig.EFTType type, string implDll, string implType) 
            => _hardwareStation.GetPaymentProviders(type, implDll, implType);
    }
}
