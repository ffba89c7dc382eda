/*
 * Stores configuration as XML files under a root folder. A single server config sits in the root,
 * and each device has its own file in a "devices" subfolder. An in-memory manifest of DeviceInfo
 * entries is built by loading every device file. Public getters and setters first compare the
 * manifest with the folder and rebuild it from disk when they disagree. The comparison is either
 * cheap, by file count and computed names, or full, by loading each file and comparing fields.
 * Files that the normal loader rejects are read with a fallback loader and written back in the
 * current form.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Xml;
using MelriVik.NAV.Exceptions;
using MelriVik.NAV.Opos;

namespace MelriVik.NAV.HWST
{
    public class ConfigFileIO : IConfigFileIO
    {
        private readonly string _path;
        /// <summary>
        /// All device files are read, written and deleted in _devicePath. ScanForDeviceConfigs
        /// lists only the *.xml files in it.
        /// </summary>
        private readonly string _devicePath;
        private const string SERVER_CONFIG_FILENAME = "serverconfig.xml";
        /// <summary>
        /// The manifest holds only summary entries, not loaded configs, so every device read goes
        /// back to its file. It is empty until LoadDeviceConfigs or a failed integrity check fills
        /// it.
        /// </summary>
        private readonly Manifest _manifest = new Manifest();

        public ConfigFileIO(string path)
        {
            _path = path;
            _devicePath = _path + "\\devices";

            // CreateDirectory does nothing when the folder already exists, so constructing over an
            // existing store keeps its files. The manifest is not filled here.
            Directory.CreateDirectory(_path);
            Directory.CreateDirectory(_devicePath);
        }

        /// <summary>
        /// Rebuilds the manifest from disk. The getters also rebuild it lazily, because an empty
        /// manifest fails the quick check whenever the folder holds files.
        /// </summary>
        public void LoadDeviceConfigs() => GenerateManifest();

        /// <summary>
        /// Device files go first, so the manifest is emptied along with them. File.Delete does not
        /// throw when serverconfig.xml is already absent.
        /// </summary>
        public void DeleteAllConfigs()
        {
            DeleteAllDeviceConfigs();
            DeleteServerConfig();
        }

        #region Manifest

        /// <summary>
        /// Clearing first matters because Manifest.AddDevice skips any ID or name already present,
        /// so stale entries would otherwise stay in place of the files' values.
        /// </summary>
        private void GenerateManifest()
        {
            _manifest.ClearManifest();
            AddAllDeviceConfigsToManifest();
        }

        /// <summary>
        /// Rechecks the manifest before adding, so a stale manifest is rebuilt first. If the
        /// rebuild already lists this device because its file exists, AddDevice leaves that entry
        /// unchanged.
        /// </summary>
        private void AddToManifest(string deviceID, string deviceName, DeviceTypes deviceType, bool ignoreDevice, bool isVirtual, string fileName, bool winPrinter)
        {
            if (!QuickCheckForManifestIntegrity())
                GenerateManifest();

            _manifest.AddDevice(deviceID, deviceName, deviceType, ignoreDevice, isVirtual, fileName, winPrinter);
        }

        private void RemoveFromManifest(string deviceID) => _manifest.RemoveDevice(deviceID);

        /// <summary>
        /// Reads no file contents. It passes when the manifest count equals the number of *.xml
        /// files and each entry's computed name matches a file name exactly, case included. For
        /// example, a printer with ID prn1 must have OPOS_PRINTER_PRN1.xml. Changed fields inside a
        /// file go unnoticed.
        /// </summary>
        private bool QuickCheckForManifestIntegrity()
        {
            var manifestDevices = _manifest.GetAllDevices();
            var devices = ScanForDeviceConfigs().ToList();

            return manifestDevices.Count == devices.Count &&
                   manifestDevices.All(d =>
                       devices.Exists(x => x.Name == CreateDeviceConfigFilename(d.DeviceType, d.DeviceID)));
        }

        /// <summary>
        /// Loads every file and drops those that fail to load. It passes only when the count
        /// matches the manifest and each loaded config has an entry with the same ID, name, type,
        /// ignore flag, virtual flag and scanned file name. WinPrinter is not compared.
        /// </summary>
        private bool CheckForManifestIntegrity()
        {
            var devices = GetAllDeviceConfigsTuple().Where(w => w.Item1 != null).ToList();

            if (_manifest.GetAllDevices().Count == devices.Count)
                return !devices
                    .Select(device => new { device, d = _manifest.GetDeviceByID(device.Item1.DeviceID) })
                    .Where(d => d.d == null || 
                                d.d.DeviceID != d.device.Item1.DeviceID || 
                                d.d.DeviceName != d.device.Item1.DeviceName || 
                                d.d.DeviceType != d.device.Item1.DeviceType || 
                                d.d.IgnoreDevice != d.device.Item1.IgnoreDevice || 
                                d.d.Virtual != d.device.Item1.Virtual || 
                                d.d.FileName != d.device.Item2)
                    .Select(d => d.device)
                    .Any();

            return false;
        }

        private void AddAllDeviceConfigsToManifest()
        {
            foreach (var device in GetAllDeviceConfigsTuple())
            {
                // Files that fail to load give null and are left out. The folder then has more
                // files than the manifest has entries, so the quick check keeps failing and
                // rebuilding until such a file is removed.
                if (device.Item1 != null)
                {
                    var winPrinter = false;
                    // WinPrinter is true only for a printer config whose PrinterType is WinPrinter.
                    // Every other device gets false.
                    if (device.Item1 is PrinterConfig conf)
                        winPrinter = conf.PrinterType == (int)PrinterType.WinPrinter;

                    _manifest.AddDevice(device.Item1.DeviceID, device.Item1.DeviceName, device.Item1.DeviceType, device.Item1.IgnoreDevice, device.Item1.Virtual, device.Item2, winPrinter);
                }
            }
        }

        #endregion

        #region ServerConfig

        /// <summary>
        /// Checks only the current file name. A file under the older SERVER_CONFIG.xml name is
        /// moved over by GetServerConfig.
        /// </summary>
        public bool ServerConfigExists() => File.Exists(_path + "\\" + SERVER_CONFIG_FILENAME);

        public ServerConfig GetServerConfig()
        {
            try
            {
                // The older file is renamed only when the current name is free, so an existing
                // serverconfig.xml is not replaced by it.
                var serverConfigPath = _path + "\\SERVER_CONFIG.xml";
                if (File.Exists(serverConfigPath) && !ServerConfigExists())
                    File.Move(serverConfigPath, _path + "\\" + SERVER_CONFIG_FILENAME);

                // A missing file is not handled here; the exception from File.ReadAllText reaches
                // the caller.
                var xmlText = File.ReadAllText(_path + "\\" + SERVER_CONFIG_FILENAME);
                var conf = (ServerConfig)Config.LoadFromXml(xmlText, typeof(ServerConfig));
                return conf;
            }
            catch (SerializationException)
            {
                // Content that the normal loader rejects is parsed with the fallback loader and
                // saved back through SetServerConfig. The file on disk is thereby replaced by the
                // ToXml output of the result.
                var xmlText = File.ReadAllText(_path + "\\" + SERVER_CONFIG_FILENAME);
                var conf = (ServerConfig)Config.LoadFromXmlFallback(xmlText, typeof(ServerConfig));
                SetServerConfig(conf);
                return conf;
            }
        }

        public void SetServerConfig(ServerConfig conf)
        {
            SaveToXml(conf, _path + "\\" + SERVER_CONFIG_FILENAME);
        }

        private void DeleteServerConfig() => File.Delete(_path + "\\" + SERVER_CONFIG_FILENAME);

        #endregion

        #region DeviceConfig

        public bool DeviceConfigExists(DeviceTypes deviceType, string deviceID) => DeviceConfigExists(CreateDeviceConfigFilename(deviceType, deviceID));

        /// <summary>
        /// Takes a bare file name inside the devices folder, not a path.
        /// </summary>
        public bool DeviceConfigExists(string configFileName) => File.Exists(_devicePath + "\\" + configFileName);

        /// <summary>
        /// The manifest is only refreshed here, not used for the lookup. The result is null when
        /// the file cannot be loaded.
        /// </summary>
        public DeviceConfig GetDeviceConfig(DeviceTypes deviceType, string deviceID)
        {
            if (!QuickCheckForManifestIntegrity())
                GenerateManifest();

            return GetDeviceConfigByFilename(CreateDeviceConfigFilename(deviceType, deviceID));
        }

        /// <summary>
        /// Loads every file in the folder. An entry is null for each file that failed to load.
        /// </summary>
        public List<DeviceConfig> GetAllDeviceConfigs() => GetAllDeviceConfigsTuple().Select(x => x.Item1).ToList();

        /// <summary>
        /// The manifest entry is added before the file is written. Because AddDevice ignores an ID
        /// or name already listed, saving a known device with a changed name or flags keeps the old
        /// entry until a rebuild.
        /// </summary>
        public void SetDeviceConfig(DeviceConfig conf)
        {
            if (!QuickCheckForManifestIntegrity())
                GenerateManifest();

            var winPrinter = false;
            if (conf is PrinterConfig printerConfig)
                winPrinter = printerConfig.PrinterType == (int)PrinterType.WinPrinter;

            // The file name always comes from type and ID. Changing either one writes a new file
            // and leaves any file under the old name in place.
            var fileName = CreateDeviceConfigFilename(conf.DeviceType, conf.DeviceID);
            AddToManifest(conf.DeviceID, conf.DeviceName, conf.DeviceType, conf.IgnoreDevice, conf.Virtual, fileName, winPrinter);
            SaveToXml(conf, _devicePath + "\\" + fileName);
        }

        /// <summary>
        /// Removes the manifest entry before the file. When no file exists, it only logs and leaves
        /// the manifest unchanged.
        /// </summary>
        public void DeleteDeviceConfig(DeviceTypes deviceType, string deviceID)
        {
            if (!DeviceConfigExists(deviceType, deviceID))
            {
                Log.Instance.Info("Configuration file for device " + deviceID + " cannot be found and cannot be deleted");
                return;
            }

            var filename = CreateDeviceConfigFilename(deviceType, deviceID);
            RemoveFromManifest(deviceID);
            File.Delete(_devicePath + "\\" + filename);
        }

        /// <summary>
        /// Deletes only the file. Any manifest entry stays until the next quick check finds the
        /// count changed and rebuilds.
        /// </summary>
        public void DeleteDeviceConfig(string configFileName)
        {
            if (File.Exists(_devicePath + "\\" + configFileName))
                File.Delete(_devicePath + "\\" + configFileName);
        }

        /// <summary>
        /// The old file name is built from the new config's type and the old device's ID. A change
        /// of type therefore looks for the old file under the new type.
        /// </summary>
        public void UpdateDeviceConfig(IOposDevice oldDevice, DeviceConfig conf) =>
            UpdateDeviceConfig(oldDevice.GetDeviceID(), conf, conf == null ? "" : CreateDeviceConfigFilename(conf.DeviceType, oldDevice.GetDeviceID()));

        /// <summary>
        /// Replaces a device's file in this order: settle the name, delete the file at
        /// configFileName, fill an empty ID, save under the computed name, then run the full check.
        /// A null conf only logs.
        /// </summary>
        public void UpdateDeviceConfig(string oldDeviceID, DeviceConfig conf, string configFileName = "")
        {
            if (conf == null)
            {
                Log.Instance.Info("Config is null and cannot be updated");
                return;
            }

            // Throws only when the ID changes while a file still exists at configFileName.
            if (oldDeviceID != conf.DeviceID && DeviceConfigExists(configFileName))
            {
                Log.Instance.Info("Original device id " + oldDeviceID + " and current device id " + conf.DeviceID + " are not the same. Config file cannot be loaded");
                throw new OverwriteDeviceConfigException();
            }

            // A manifest entry for the new ID decides the name. Without one, an empty name falls
            // back to oldDeviceID: with no entry, an empty DeviceName and oldDeviceID PRN1,
            // DeviceName becomes PRN1.
            var deviceInfo = _manifest.GetDeviceByID(conf.DeviceID);
            var deviceName = deviceInfo == null
                ? string.IsNullOrEmpty(conf.DeviceName) ? oldDeviceID : conf.DeviceName
                : deviceInfo.DeviceName;

            if (string.IsNullOrEmpty(conf.DeviceName) || conf.DeviceName != deviceName)
                conf.DeviceName = deviceName;

            if (DeviceConfigExists(configFileName))
                DeleteDeviceConfig(configFileName);

            // Runs after the name is settled, so an empty ID takes the final name, which may be
            // oldDeviceID from the step above.
            if (string.IsNullOrEmpty(conf.DeviceID) && !string.IsNullOrEmpty(conf.DeviceName))
            {
                conf.DeviceID = conf.DeviceName;
                Log.Instance.Info("No device ID in configuration file. Device name set as device ID: " + conf.DeviceName);
            }

            SetDeviceConfig(conf);

            // SetDeviceConfig does not replace existing manifest entries. This field-by-field
            // check rebuilds the manifest when the saved values differ from it.
            if (!CheckForManifestIntegrity())
                GenerateManifest();
        }

        /// <summary>
        /// The full check runs only when the quick one fails. No entry with the name throws
        /// DeviceNotFoundInManifestException; matching follows Manifest.GetDeviceByName.
        /// </summary>
        public DeviceConfig GetDeviceConfigByName(string deviceName)
        {
            if (!QuickCheckForManifestIntegrity() && !CheckForManifestIntegrity())
                GenerateManifest();

            var device = _manifest.GetDeviceByName(deviceName);
            if (device == null)
                throw new DeviceNotFoundInManifestException(deviceName);

            return GetDeviceConfig(device.DeviceType, device.DeviceID);
        }

        /// <summary>
        /// Names without an entry go into notFound instead of throwing. Found configs keep input
        /// order, and each load repeats the quick check inside GetDeviceConfig.
        /// </summary>
        public IEnumerable<DeviceConfig> GetDeviceConfigsByName(List<string> deviceNames, out List<string> notFound)
        {
            notFound = new List<string>();

            if (!QuickCheckForManifestIntegrity() && !CheckForManifestIntegrity())
                GenerateManifest();

            var result = new List<DeviceConfig>();
            foreach (var deviceName in deviceNames)
            {
                var device = _manifest.GetDeviceByName(deviceName);
                if (device == null)
                    notFound.Add(deviceName);
                else
                    result.Add(GetDeviceConfig(device.DeviceType, device.DeviceID));
            }

            return result;
        }

        /// <summary>
        /// Only the quick check runs here. An item is null if its file fails to load at this point.
        /// </summary>
        public IEnumerable<DeviceConfig> GetDeviceConfigByType(DeviceTypes deviceType)
        {
            if (!QuickCheckForManifestIntegrity())
                GenerateManifest();

            var deviceInfos = _manifest.GetDevicesByType(deviceType);
            var result = new List<DeviceConfig>();

            foreach (var device in deviceInfos)
                result.Add(GetDeviceConfig(deviceType, device.DeviceID));

            return result;
        }

        /// <summary>
        /// Returns the manifest's sorted copy, so callers may change the manifest while iterating
        /// the result.
        /// </summary>
        public IEnumerable<DeviceInfo> GetAllDevicesInfo()
        {
            if (!QuickCheckForManifestIntegrity())
                GenerateManifest();

            return _manifest.GetAllDevices();
        }

        public void DeleteAllDeviceConfigs()
        {
            // GetAllDevicesInfo returns a copy, so removing manifest entries inside the loop is
            // allowed. Directory.Delete is recursive, so files missing from the manifest are removed
            // too, and the empty folder is created again for later scans.
            foreach (var device in GetAllDevicesInfo())
            {
                RemoveFromManifest(device.DeviceID);
                File.Delete(_devicePath + "\\" + device.FileName);
            }
            Directory.Delete(_devicePath, true);
            Directory.CreateDirectory(_devicePath);
        }

        /// <summary>
        /// Lists all device config files in the 'devices' directory.
        /// </summary>
        /// <returns> Enumeration of FileInfo objects or empty enumeration if none are found</returns>
        private IEnumerable<FileInfo> ScanForDeviceConfigs()
        {
            // Only *.xml files directly in the folder count. Subfolders and other extensions are
            // ignored by both integrity checks.
            var d = new DirectoryInfo(_devicePath);
            return d.GetFiles("*.xml");
        }

        /// <summary>
        /// ToList loads every file at once, so each call reads and parses the whole folder.
        /// </summary>
        private IEnumerable<Tuple<DeviceConfig, string>> GetAllDeviceConfigsTuple() => ScanForDeviceConfigs().Select(file => new Tuple<DeviceConfig, string>(GetDeviceConfigByFilename(file.Name), file.Name)).ToList();

        /// <summary>
        /// Loads the device config file with the given name into a DeviceConfig object.
        /// </summary>
        /// <param name="filename"> name of the config file in the 'devices' directory </param>
        /// <returns> DeviceConfig object </returns>
        private DeviceConfig GetDeviceConfigByFilename(string filename)
        {
            var type = DeviceTypes.None;
            try
            {
                // File names follow STANDARD_TYPE_ID.xml, so the second underscore-separated part
                // names the type. OPOS_PRINTER_MAIN_PRINTER.xml gives PRINTER even though the ID
                // holds an underscore. A name with no underscore throws and lands in the general
                // handler.
                type = Config.StringToDeviceType(filename.Split('_')[1]);
                var conf = (DeviceConfig)Config.LoadFromXml(File.ReadAllText(_devicePath + "\\" + filename), Config.DeviceTypeToConfigType(type));

                // A null or empty config is only logged and is still returned.
                // AddAllDeviceConfigsToManifest drops only null.
                if (conf == null || conf.Empty())
                    Log.Instance.Info("Device configuration in " + filename + " is not supported. Configuration file is ignored");

                return conf;
            }
            catch (SerializationException)
            {
                // The fallback result goes through UpdateDeviceConfig, which deletes this file and
                // saves under the computed name. A file whose name differs from its type and ID is
                // therefore renamed. A null result is only logged there.
                var conf = (DeviceConfig)Config.LoadFromXmlFallback(File.ReadAllText(_devicePath + "\\" + filename), Config.DeviceTypeToConfigType(type));
                UpdateDeviceConfig(conf?.DeviceID ?? "", conf, filename);
                return conf;
            }
            catch (Exception)
            {
                // Any other failure, such as an unreadable file or a bad name, yields null.
                Log.Instance.Info("Device configuration in " + filename + " could not be loaded. Configuration file is ignored");
                return null;
            }
        }

        #endregion

        #region Helper Methods

        /// <summary>
        /// Reparses the ToXml string so it can be written indented. An existing file at path is
        /// overwritten.
        /// </summary>
        private static void SaveToXml(Config conf, string path)
        {
            var doc = new XmlDocument();
            doc.LoadXml(conf.ToXml());

            using (var xtw = new XmlTextWriter(path, null))
            {
                xtw.Formatting = Formatting.Indented;
                doc.Save(xtw);
            }
        }

        /// <summary>
        /// Builds STANDARD_TYPE_ID.xml in upper case. Only the standard and the ID pass through
        /// SanitizeFilename.
        /// </summary>
        private static string CreateDeviceConfigFilename(DeviceTypes deviceType, string deviceID, string standard = "OPOS")
        {
            return SanitizeFilename(standard.ToUpper()) + "_" +
                   deviceType.ToString().ToUpper() + "_" +
                   SanitizeFilename(deviceID.ToUpper()) + ".xml";
        }

        /// <summary>
        /// Spaces become underscores, invalid file name characters are dropped and trailing dots
        /// are trimmed. Example: ID Till 2/A. is upper-cased to TILL 2/A., then becomes TILL_2/A.,
        /// then TILL_2A., and finally TILL_2A.
        /// </summary>
        private static string SanitizeFilename(string filename)
        {
            var invalids = Path.GetInvalidFileNameChars();
            filename = filename.Replace(" ", "_");
            return String.Join("", filename.Split(invalids, StringSplitOptions.RemoveEmptyEntries)).TrimEnd('.');
        }

        #endregion

        /// <summary>
        /// Holds at most one DeviceInfo per ID and per name. Lookups match the stored value against
        /// the argument as given or upper-cased.
        /// </summary>
        public class Manifest
        {
            private readonly List<DeviceInfo> _devices = new List<DeviceInfo>();

            public void AddDevice(string deviceID, string deviceName, DeviceTypes deviceType, bool ignoreDevice, bool isVirtual, string fileName, bool winPrinter)
            {
                // A device whose ID or name is already listed is skipped silently, so the first
                // one added is kept.
                if (GetDeviceByID(deviceID) != null || GetDeviceByName(deviceName) != null)
                    return;

                _devices.Add(new DeviceInfo() { DeviceID = deviceID, DeviceName = deviceName, DeviceType = deviceType, FileName = fileName, Virtual = isVirtual, IgnoreDevice = ignoreDevice, WinPrinter = winPrinter});
            }

            public void RemoveDevice(string deviceID)
            {
                if (GetDeviceByID(deviceID) != null)
                    _devices.Remove(_devices.Find(d => d.DeviceID == deviceID));
            }

            /// <summary>
            /// Compares only with the argument and its upper-case form: stored PRN is found by prn,
            /// stored Prn is not.
            /// </summary>
            public DeviceInfo GetDeviceByName(string deviceName) => _devices.Find(d => d.DeviceName == deviceName || d.DeviceName == deviceName.ToUpper());

            public DeviceInfo GetDeviceByID(string deviceID) => _devices.Find(d => d.DeviceID == deviceID || d.DeviceID == deviceID.ToUpper());

            public List<DeviceInfo> GetDevicesByType(DeviceTypes deviceType) => _devices.FindAll(d => d.DeviceType == deviceType);

            /// <summary>
            /// Returns a new list sorted by type name, then ID, so changes to it do not touch
            /// _devices.
            /// </summary>
            public List<DeviceInfo> GetAllDevices() => _devices.OrderBy(d => d.DeviceType.ToString()).ThenBy(d => d.DeviceID).ToList();

            public void ClearManifest() => _devices.Clear();
        }
    }

    /// <summary>
    /// One manifest row per device. FileName is the bare name inside the devices folder.
    /// </summary>
    public class DeviceInfo
    {
        public string DeviceID;
        public string DeviceName;
        public DeviceTypes DeviceType;
        public string FileName;
        public bool Virtual;
        public bool IgnoreDevice;
        public bool WinPrinter;
    }
}
