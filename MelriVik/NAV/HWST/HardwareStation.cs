/*
 * Holds one process-wide hardware station that owns the config file access, the device service and
 * a virtual station client. GetInstance creates it lazily with the default config folder and mock
 * mode off. SetInstance instead creates it with a caller-supplied config source and mock flag, so
 * it has to run before the first GetInstance or Instance call. Construction reads the server
 * config, writes a default back if reading fails, and applies its language before building the
 * device service. Start and Stop load and unload all devices through that service, while the list
 * methods pass OS or registry names through the config layer.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using MelriVik.NAV.Exceptions;

namespace MelriVik.NAV.HWST
{
    public class HardwareStation
    {
        /// <summary>
        /// Assigned once, by whichever of GetInstance or SetInstance first gets past the lock;
        /// nothing shown resets it.
        /// </summary>
        private static HardwareStation _instance;
        private static readonly object Lock = new object();
        /// <summary>
        /// Used only by the parameterless constructor, so it only matters when the instance comes
        /// from GetInstance.
        /// </summary>
        private static readonly string AppDataFolder = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData)
                                                        + @"\MelriVik\BrateNo";

        public readonly IConfigFileIO ConfigIO;
        public readonly DeviceService DeviceService;
        public readonly VirtualStationClient VirtualStationClient;

        public static HardwareStation GetInstance()
        {
            // Double-checked locking: the outer test skips the lock once the instance exists, and
            // the inner test stops two threads that both saw null from each building one.
            if (_instance == null)
            {
                lock (Lock)
                {
                    if (_instance == null)
                    {
                        _instance = new HardwareStation();
                    }
                }
            }
            return _instance;
        }

        public static HardwareStation Instance
        {
            get
            {
                return GetInstance();
            }
        }

        public static void SetInstance(IConfigFileIO configFileIO, bool mockMode)
        {
            // An instance that already exists before the call leads to the exception below; if
            // another thread creates it while this one waits on the lock, the inner test makes
            // this call return without changing anything.
            if (_instance == null)
            {
                lock (Lock)
                {
                    if (_instance == null)
                    {
                        _instance = new HardwareStation(configFileIO, mockMode);
                    }
                }
            }
            else
            {
                throw new SingletonInstanceException("BrateNo");
            }
        }

        private HardwareStation()
            : this(new ConfigFileIO(AppDataFolder), false)
        {
        }

        private HardwareStation(IConfigFileIO configFileIO, bool mockMode)
        {
            ConfigIO = configFileIO;
            ServerConfig serverConfig;
            // A failed read of any exception type is replaced by a default config, which is also
            // written back through SetServerConfig.
            try
            {
                serverConfig = ConfigIO.GetServerConfig();
            }
            catch (Exception)
            {
                serverConfig = new ServerConfig();
                ConfigIO.SetServerConfig(serverConfig);
            }

            // Culture is set on the current thread only, the one that triggered construction; a
            // null or empty Language leaves it unchanged.
            if (!string.IsNullOrEmpty(serverConfig.Language))
            {
                try
                {
                    Thread.CurrentThread.CurrentUICulture = new CultureInfo(serverConfig.Language);
                    Thread.CurrentThread.CurrentCulture = new CultureInfo(serverConfig.Language);
                }
                catch (Exception ex)
                {
                    Log.Instance.Error(ex, "Language in server config not recognized [" + serverConfig.Language + "] - English is set as default language");
                    // The fallback to en changes only this in-memory config; it is not written
                    // back with SetServerConfig.
                    serverConfig.Language = "en";
                    Thread.CurrentThread.CurrentUICulture = new CultureInfo(serverConfig.Language);
                    Thread.CurrentThread.CurrentCulture = new CultureInfo(serverConfig.Language);
                }
            }

            VirtualStationClient = new VirtualStationClient();
            DeviceService = new DeviceService(configFileIO, mockMode);
        }

        public void Start(bool loadVirtualDevices)
        {
            Log.Instance.Debug("");
            try
            {
                // Virtual mode is handed to the service before the load is started; exceptions are
                // logged and swallowed here, unlike GetPaymentProviders, which rethrows.
                DeviceService.SetVirtual(loadVirtualDevices);
                DeviceService.LoadAllDevicesAsync();
            }
            catch (Exception ex)
            {
                Log.Instance.Error(ex);
            }
        }

        public void Stop()
        {
            Log.Instance.Debug("");
            try
            {
                DeviceService.UnloadAllDevices();
            }
            catch (Exception ex)
            {
                Log.Instance.Error(ex);
            }
        }

        public string GetVersion()
        {
            return GetType().Assembly.GetName().Version.ToString();
        }

        public List<string> GetAvailableCOMPortList(string deviceType)
        {
            Log.Instance.Debug("");
            // The deviceType argument is not used; the OS port names go to the config layer, and
            // its out list, not the raw names, is returned.
            List<string> comPortWindowsCollection = SerialPort.GetPortNames().ToList();
            List<string> availableComPortsList;
            ConfigIO.GetDeviceConfigsByName(comPortWindowsCollection, out availableComPortsList);
            return availableComPortsList;
        }

        public Dictionary<string, int> GetPaymentProviders(EFTConfig.EFTType type, string implDll, string implType)
        {
            try
            {
                Log.Instance.Debug(string.Format("type={0}, implDll={1}, implType={2}", type, implDll, implType));
                // The enum is passed as its integer value; failures are logged and rethrown to the
                // caller.
                return DeviceService.GetEFTPaymentProviderTypes((int)type, implDll, implType);
            }
            catch (Exception ex)
            {
                Log.Instance.Error(ex, "Failed to retrieve Payment providers");
                throw;
            }
        }

        public List<string> GetAvailableDriverList(string deviceType)
        {
            Log.Instance.Debug("");
            // Registry names for the device type are passed through the config layer the same way
            // as the COM ports above.
            List<string> allDeviceTypes = DeviceService.GetRegistryStrings(deviceType);
            List<string> availableDrivers;
            ConfigIO.GetDeviceConfigsByName(allDeviceTypes, out availableDrivers);
            return availableDrivers;
        }

        public void LoadDeviceType(string type)
        {
        }
    }
}
