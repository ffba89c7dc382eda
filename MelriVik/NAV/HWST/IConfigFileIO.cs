/*
 * Declares the storage contract for device and server configurations: loading them, looking them
 * up by type and id, by name or by type, and setting, updating, deleting and listing them.
 */
using System.Collections.Generic;
using MelriVik.NAV.Opos;

namespace MelriVik.NAV.HWST
{
    public interface IConfigFileIO
    {
        void LoadDeviceConfigs();

        DeviceConfig GetDeviceConfig(DeviceTypes deviceType, string deviceID);

        /// <summary>
        /// Takes a list of names and returns matching configs, with a second list handed back
        /// through the out parameter notFound.
        /// </summary>
        IEnumerable<DeviceConfig> GetDeviceConfigsByName(List<string> deviceNames, out List<string> notFound);

        void SetDeviceConfig(DeviceConfig dc);

        void UpdateDeviceConfig(IOposDevice device, DeviceConfig conf);

        /// <summary>
        /// The device's previous id is passed separately from conf; configFileName is optional and
        /// defaults to an empty string.
        /// </summary>
        void UpdateDeviceConfig(string oldDeviceID, DeviceConfig conf, string configFileName = "");
        ServerConfig GetServerConfig();
        void SetServerConfig(ServerConfig config);
        bool DeviceConfigExists(DeviceTypes deviceTypes, string deviceID);
        IEnumerable<DeviceInfo> GetAllDevicesInfo();
        void DeleteAllConfigs();

        IEnumerable<DeviceConfig> GetDeviceConfigByType(DeviceTypes deviceType);
        void DeleteDeviceConfig(DeviceTypes deviceType, string deviceID);

        List<DeviceConfig> GetAllDeviceConfigs();
    }
}
