/*
 * Manages the OPOS device drivers. It keeps each driver in an in-memory list keyed by device type
 * and ID, mirrors driver configurations to the config store through IConfigFileIO, and loads,
 * unloads, reloads and deletes the underlying devices. The constructor rebuilds the driver list
 * from all stored configurations; callers then load devices one by one, all at once or in
 * parallel, and fetch them through typed accessors that load or reload a device on demand. Most
 * per-device operations take a lock object chosen by type and ID from the nested DeviceLock, so
 * calls on different devices don't block each other. Nested calls re-take the same lock on the
 * same thread, which C# locks allow. Custom properties gathered through AddCustomProperty are
 * shared by all drivers and attached when a driver is handed out.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.Win32;
using MelriVik.NAV.Exceptions;
using MelriVik.NAV.Opos;
using MelriVik.NAV.Opos.Objects;

namespace MelriVik.NAV.HWST
{
    public class DeviceService
    {
        /// <summary>
        /// Persistent store for device configurations: written on create, set-config and reload,
        /// removed on delete, read in bulk by the constructor and used as the fallback in
        /// GetConfig.
        /// </summary>
        private readonly IConfigFileIO _configIO;
        /// <summary>
        /// In-memory registry of drivers, looked up by type and ID (or by ID alone in
        /// GetDeviceInfo); for this class a device exists only once its driver is in here.
        /// </summary>
        private readonly DeviceDriverList _deviceDrivers = new DeviceDriverList();
        private readonly DeviceLock _deviceLock = new DeviceLock(); // Used to stop multiple threads from changing the same device at the same time.

        /// <summary>
        /// Shared by all drivers: filled through AddCustomProperty and passed to a driver in
        /// GetDriver whenever that method reaches its final return path.
        /// </summary>
        private readonly List<CustomProperty> _customProperties = new List<CustomProperty>();
        private readonly bool _mockMode; // for unit tests. Creates a MockPay instead of a real payment instance

        /// <summary>
        /// Replaces the live configuration of an existing driver and then persists it. For an
        /// unknown type and ID it only logs a warning and persists nothing, so it cannot be used to
        /// create a device. Exceptions are logged and rethrown. ReloadDevice calls it while already
        /// holding the same lock.
        /// </summary>
        public void SetConfig(DeviceConfig deviceConfig)
        {
            Log.Instance.Debug($"[{deviceConfig.DeviceType}:{deviceConfig.DeviceID}]");
            lock (_deviceLock[DeviceLock.GetLockString(deviceConfig.DeviceType, deviceConfig.DeviceID)])
            {
                try
                {
                    var driver = _deviceDrivers.GetDriver(deviceConfig.DeviceType, deviceConfig.DeviceID);

                    if (driver == null)
                    {
                        Log.Instance.Warn($"[{deviceConfig.DeviceType}:{deviceConfig.DeviceID}] not found, config not set.");
                        return;
                    }

                    // The driver is updated before the store, so if the store write throws, the
                    // driver already holds the new config while the store keeps the old one.
                    driver.Config = deviceConfig;

                    _configIO.SetDeviceConfig(deviceConfig);
                }
                catch (Exception ex)
                {
                    Log.Instance.Error(ex, $"[{deviceConfig.DeviceType}:{deviceConfig.DeviceID}]");
                    throw;
                }
            }
        }

        /// <summary>
        /// Prefers the config held by a registered driver and falls back to the config store when
        /// the driver is missing or its Config is null, all under the device's lock.
        /// </summary>
        public DeviceConfig GetConfig(DeviceTypes deviceType, string deviceID)
        {
            Log.Instance.Debug($"[{deviceType}:{deviceID}]");
            lock (_deviceLock[DeviceLock.GetLockString(deviceType, deviceID)])
            {
                try
                {
                    return _deviceDrivers.GetDriver(deviceType, deviceID)?.Config ??
                           _configIO.GetDeviceConfig(deviceType, deviceID);
                }
                catch (Exception ex)
                {
                    Log.Instance.Error(ex, $"[{deviceType}:{deviceID}]");
                    throw;
                }
            }
        }

        /// <summary>
        /// Convenience overload that passes useCustomDLL false and empty implementation strings, so
        /// the config class always supplies its default implementation DLL and type.
        /// </summary>
        public void CreateDevice(DeviceTypes deviceType, string deviceID, string deviceName, bool winPrinter = false, bool virtualDevice = false)
        {
            CreateDevice(deviceType, deviceID, deviceName, false, "", "", winPrinter, virtualDevice);
        }

        /// <summary>
        /// Builds a new config of the class matching deviceType, fills in ID, name and
        /// type-specific fields, and hands it to CreateDevice(DeviceConfig). Missing names cascade:
        /// with both deviceName and deviceID empty for a Printer, the name becomes "Printer", the
        /// ID becomes "Printer" too, and upper-casing then stores the ID as "PRINTER".
        /// </summary>
        public void CreateDevice(DeviceTypes deviceType, string deviceID, string deviceName, bool useCustomDLL, string implementationDLL, string implementationType, bool winPrinter = false, bool virtualDevice = false)
        {
            if (string.IsNullOrEmpty(deviceName))
                deviceName = deviceType.ToString();
            if (string.IsNullOrEmpty(deviceID))
                deviceID = deviceName;

            Log.Instance.Debug($"[{deviceType}:{deviceID}] deviceName:{deviceName}, " +
                      $"useCustomDLL:{useCustomDLL}, implementationDLL:{implementationDLL}, " +
                      "implementationType:" + implementationType + ", " +
                      (winPrinter ? "winPrinter" : "") + " " + (virtualDevice ? "virtualDevice" : ""));

            try
            {
                // Activator.CreateInstance needs the class returned by DeviceTypeToConfigType to
                // have a public parameterless constructor, and the cast throws if that class does
                // not derive from DeviceConfig.
                DeviceConfig config = (DeviceConfig)Activator.CreateInstance(Config.DeviceTypeToConfigType(deviceType));
                // IDs are stored upper-case while the name keeps its case. The lock key built
                // later from config.DeviceID therefore uses the upper-case form.
                config.DeviceID = deviceID.ToUpper();
                config.DeviceName = deviceName;
                config.Virtual = virtualDevice;

                // Only printers, serial devices and Dallas keys get extra fields here; other
                // config types pass through unchanged. For serial and Dallas key configs the
                // device name doubles as the port name, so a name "com3" yields port "COM3".
                switch (config)
                {
                    case PrinterConfig printerConfig:
                        // winPrinter only matters for printers; it is ignored for every other
                        // device type.
                        printerConfig.PrinterType = winPrinter ? (int)PrinterType.WinPrinter : (int)PrinterType.OPOS;
                        break;
                    case SerialDeviceConfig serialDeviceConfig:
                        serialDeviceConfig.SerialPortName = config.DeviceName.ToUpper();
                        break;
                    case DallasKeyConfig dallasConfig:
                        dallasConfig.PortName = config.DeviceName.ToUpper();
                        break;
                }

                // With useCustomDLL false, the DLL path and type name passed in are discarded and
                // the config class supplies its own defaults.
                if (useCustomDLL)
                {
                    config.DeviceImplDLL = implementationDLL;
                    config.DeviceImplType = implementationType;
                }
                else
                {
                    config.SetDefaultImplDLL();
                    config.SetDefaultImplType();
                }

                CreateDevice(config);
            }
            catch (Exception ex)
            {
                Log.Instance.Error(ex, $"[{deviceType}:{deviceID}] deviceName:{deviceName}, " +
                      $"useCustomDLL:{useCustomDLL}, implementationDLL:{implementationDLL}, " +
                      "implementationType:" + implementationType + ", " +
                      (winPrinter ? "winPrinter" : "") + " " + (virtualDevice ? "virtualDevice" : ""));
                throw;
            }
        }

        /// <summary>
        /// Instantiates a driver for the config through DeviceDriverFactory (passing the mock
        /// flag), attaches the config, registers the driver and persists the config. It does not
        /// load the device; LoadDevice or a typed accessor does that later. The constructor also
        /// uses it to rebuild stored devices, which writes each stored config back to the store.
        /// </summary>
        public void CreateDevice(DeviceConfig config)
        {
            lock (_deviceLock[DeviceLock.GetLockString(config.DeviceType, config.DeviceID)])
            {
                try
                {
                    var factory = new DeviceDriverFactory(config.DeviceType, config.DeviceID, config.DeviceName, config.Virtual, _mockMode);
                    var driver = factory.GetDriver();
                    driver.Config = config;
                    // Registration happens before persisting, so if the store write fails the
                    // driver stays registered, but the exception still reaches the caller.
                    _deviceDrivers.Add(driver);
                    _configIO.SetDeviceConfig(config);
                }
                catch (Exception ex)
                {
                    Log.Instance.Error(ex);
                    throw;
                }
            }
        }
        /// <summary>
        /// Creates an EFT device whose settings come from the payment implementation itself. The
        /// IPay instance (or MockPay in mock mode) is created and started, its GetSettings result
        /// seeds the EFTConfig, and the config then goes through CreateDevice(DeviceConfig). The ID
        /// is upper-cased and reused as the name, so "eft1" becomes ID and name "EFT1".
        /// </summary>
        public void CreateEFTDevice(string deviceID, EFTConfig.EFTType type, string implDll, string implType, int paymentProvider)
        {
            Log.Instance.Debug($"[{deviceID}, {type}, {implDll}, {implType}, {paymentProvider}]");
            try
            {
                // In mock mode CreateEFTInstance is not called, so no assembly is loaded and empty
                // implDll or implType values raise no error here.
                var payObj = !_mockMode ?
                    CreateEFTInstance(deviceID, (int)type, implDll, implType, paymentProvider) :
                    new MockPay() as IPay;
                payObj.StartService();
                var config = new EFTConfig(type, payObj.GetSettings())
                {
                    DeviceID = deviceID.ToUpper(),
                    DeviceName = deviceID.ToUpper(),
                    PaymentProvider = paymentProvider,
                    DeviceImplDLL = implDll,
                    DeviceImplType = implType
                };
                CreateDevice(config);
            }
            catch (Exception ex)
            {
                Log.Instance.Error(ex, $"[{deviceID}, {type}, {implDll}, {implType}, {paymentProvider}]");
                throw;
            }
        }

        /// <summary>
        /// Rebuilds the driver list at start-up from every stored configuration. Null entries are
        /// skipped, and a failure on one device is logged without stopping the others. A failure
        /// reading the store is logged as well, so nothing from here reaches the constructor.
        /// </summary>
        private void CreateDevices()
        {
            try
            {
                List<DeviceConfig> configurations = _configIO.GetAllDeviceConfigs();

                Log.Instance.Debug($"Initiating {configurations.Count} device{(configurations.Count == 1 ? "" : "s")}...");
                foreach (DeviceConfig config in configurations)
                {
                    if (config == null)
                        continue;
                    Log.Instance.Debug($"Initiating [{config.DeviceType}:{config.DeviceID}]");
                    try
                    {
                        CreateDevice(config);
                    }
                    catch (Exception ex)
                    {
                        Log.Instance.Error(ex, $"[{config.DeviceType}:{config.DeviceID}]");
                    }
                }

                Log.Instance.Debug("Initiating devices finished.");
            }
            catch (Exception ex)
            {
                Log.Instance.Error(ex);
            }
        }

        /// <summary>
        /// Removes a device entirely. A loaded device is first unhooked from events and removed,
        /// then its stored config and its driver entry are deleted. An unknown device only produces
        /// a warning. The lock object for the key stays in DeviceLock afterwards.
        /// </summary>
        public void DeleteDevice(DeviceTypes deviceType, string deviceID)
        {
            Log.Instance.Debug($"[{deviceType}:{deviceID}]");
            lock (_deviceLock[DeviceLock.GetLockString(deviceType, deviceID)])
            {
                try
                {
                    var driver = _deviceDrivers.GetDriver(deviceType, deviceID);

                    if (driver == null)
                    {
                        Log.Instance.Warn($"[{deviceType}:{deviceID}] was not found and will not be removed.");
                    }
                    else
                    {
                        if (driver.Loaded)
                        {
                            driver.DeRegisterEvent(); // remove event registration if device is loaded
                            driver.RemoveDevice();
                        }
                        // The store entry is deleted before the driver entry, so if the store
                        // delete throws, the driver remains registered and the delete can be
                        // repeated.
                        _configIO.DeleteDeviceConfig(deviceType, deviceID);
                        _deviceDrivers.Remove(deviceType, deviceID);
                    }
                }
                catch (Exception ex)
                {
                    Log.Instance.Error(ex, $"[{deviceType}:{deviceID}]");
                    throw;
                }
            }
        }
        /// <summary>
        /// Loads a payment implementation by reflection and returns a new instance with ID and name
        /// set to id; it is neither registered nor started here. For MelveDex with neither DLL nor
        /// type given, both default to the MelveDex assembly under the 32-bit Program Files folder.
        /// Giving only one of them skips the default and fails the emptiness check.
        /// </summary>
        public IPay CreateEFTInstance(string id, int type, string implDll, string implType, int paymentProvider = -1)
        {
            Log.Instance.Debug($"CreateEFTInstance: id={id}, type={type}, implDll={implDll}, implType={implType}");
            try
            {
                if (type == (int)EFTConfig.EFTType.MelveDex && string.IsNullOrEmpty(implDll) && string.IsNullOrEmpty(implType))
                {
                    implDll = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) + $"\\MelriVik\\BrateNo\\Devices\\MelveDex\\MelveDex.DLL";
                    implType = "MelriVik.NAV.Opos.MelveDex";
                }
                if (string.IsNullOrEmpty(implDll) || string.IsNullOrEmpty(implType))
                    throw new Exception("Implementation DLL and type name must not be empty");

                // GetType returns null for a type name the assembly does not contain, and that
                // null is turned into an exception just below.
                var asm = Assembly.LoadFrom(implDll);
                Type paymentType = asm.GetType(implType);
                if (paymentType == null)
                    throw new Exception("LoadAssembly Failed - Implementation type not recognized");
                // The provider is passed as the only constructor argument, so the implementation
                // type needs a public constructor that accepts an int; -1 is passed when the
                // caller gives none.
                var paymentObj = (IPay)Activator.CreateInstance(paymentType, paymentProvider);
                paymentObj.DeviceName = id;
                paymentObj.DeviceID = id;
                return paymentObj;
            }
            catch (Exception ex)
            {
                Log.Instance.Error(ex);
                throw;
            }
        }

        /// <summary>
        /// Public entry point: it looks up the driver and delegates to the private overload, taking
        /// no lock itself. Unlike the private overload, it does not pass exceptions on: an unknown
        /// device, an ignored one, a failed load and any exception in its try block all come back
        /// as false.
        /// </summary>
        public bool LoadDevice(DeviceTypes deviceType, string deviceID)
        {
            Log.Instance.Debug($"[{deviceType}:{deviceID}]");
            try
            {
                var driver = _deviceDrivers.GetDriver(deviceType, deviceID);
                if (driver != null)
                {
                    return LoadDevice(driver);
                }
                else
                {
                    Log.Instance.Warn($"[{deviceType}:{deviceID}] not found, loading cancelled.");
                    return false;
                }
            }
            catch (Exception ex)
            {
                Log.Instance.Error(ex, $"[{deviceType}:{deviceID}]");
                return false;
            }
        }

        /// <summary>
        /// Loads one driver under its device lock and reports whether it ended up loaded. Ignored
        /// drivers are refused before the lock is taken. Events are registered only after a
        /// successful load. For a scale, the certified-scale setting is read from the loaded
        /// device, which must implement IScale for the cast to succeed. Exceptions are logged and
        /// rethrown; callers decide whether to swallow them.
        /// </summary>
        private bool LoadDevice(OPOSDriver driver)
        {
            if (driver.Ignored)
            {
                Log.Instance.Debug($"[{driver.DeviceType}:{driver.DeviceID}] is set to IGNORE and will not be loaded.");
                return false;
            }

            lock (_deviceLock[DeviceLock.GetLockString(driver.DeviceType, driver.DeviceID)])
            {
                try
                {
                    driver.LoadDevice();

                    if (!driver.Loaded)
                    {
                        Log.Instance.Warn($"Failed to load {driver.DeviceType}:{driver.DeviceID}");
                    }
                    else
                    {
                        driver.RegisterEvent();
                    }

                    if (driver.Loaded)
                    {
                        if (driver is ScaleDriver scaleDriver)
                        {
                            scaleDriver.CertScale = scaleDriver.GetCertifiedScale((IScale)driver.Device);
                        }
                    }

                    return driver.Loaded;
                }
                catch (Exception ex)
                {
                    Log.Instance.Error(ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// Loads every registered driver one after another on the calling thread. LoadingStatus is
        /// Started during the run and ends as CompletedWithErrors if any driver returned false or
        /// threw, otherwise Completed. A failure on one driver does not stop the loop. An ignored
        /// driver also returns false, so it too leads to CompletedWithErrors.
        /// </summary>
        public void LoadAllDevices()
        {
            Log.Instance.Debug("");

            try
            {
                LoadingStatus = LoadingStatus.Started;
                var driverCollection = _deviceDrivers.GetAllDrivers();

                bool onError = false;

                Log.Instance.Debug($"Loading {driverCollection.Count} device{(driverCollection.Count == 1 ? "" : "s")}...");
                foreach (var driver in driverCollection)
                {
                    Log.Instance.Debug($"Loading [{driver.DeviceType}:{driver.DeviceID}].");
                    try
                    {
                        var result = LoadDevice(driver);
                        if (!result)
                        {
                            onError = true;
                            // Device may be null when the driver never obtained one, in which case
                            // a null message is logged.
                            Log.Instance.Warn(driver.Device?.GetLastError());
                        }
                    }
                    catch (Exception ex)
                    {
                        onError = true;
                        Log.Instance.Error(ex);
                    }

                }

                LoadingStatus = onError ? LoadingStatus.CompletedWithErrors : LoadingStatus.Completed;
                Log.Instance.Debug("Loading devices finished. " + (onError ? "Some devices failed to load." : "All devices loaded successfully."));
            }
            catch (Exception ex)
            {
                Log.Instance.Error(ex);
                throw;
            }
        }

        /// <summary>
        /// Applies a new config to a registered driver and restarts it. The driver's settings are
        /// updated, the config is stored through SetConfig, and the device is unloaded and then
        /// loaded again. All of this runs under one lock, so no other locked call on this device
        /// can run in between. Returns false for an unknown device, otherwise the LoadDevice
        /// result. Exceptions are logged and rethrown.
        /// </summary>
        public bool ReloadDevice(DeviceConfig deviceConfig)
        {
            Log.Instance.Debug($"[{deviceConfig.DeviceType}:{deviceConfig.DeviceID}]");
            try
            {
                lock (_deviceLock[DeviceLock.GetLockString(deviceConfig.DeviceType, deviceConfig.DeviceID)])
                {
                    var driver = _deviceDrivers.GetDriver(deviceConfig.DeviceType, deviceConfig.DeviceID);
                    if (driver == null)
                    {
                        Log.Instance.Warn($"[{deviceConfig.DeviceType}:{deviceConfig.DeviceID}] not found, reload cancelled.");
                        return false;
                    }

                    // The config is applied to both the driver and the store before the unload and
                    // load, so the device comes back with the new settings.
                    driver.SetDriverConfig(deviceConfig);
                    SetConfig(deviceConfig);
                    UnloadDevice(driver);
                    return LoadDevice(driver);
                }
            }
            catch (Exception ex)
            {
                Log.Instance.Error(ex, $"[{deviceConfig.DeviceType}:{deviceConfig.DeviceID}]");
                throw;
            }
        }

        /// <summary>
        /// Public lookup wrapper. An unknown device only logs a warning, while errors from the
        /// unload itself are logged and rethrown. The stored config and the driver entry are kept,
        /// so the device can be loaded again later.
        /// </summary>
        public void UnloadDevice(DeviceTypes deviceType, string deviceID)
        {
            Log.Instance.Debug($"[{deviceType}:{deviceID}]");
            try
            {
                var driver = _deviceDrivers.GetDriver(deviceType, deviceID);
                if (driver == null)
                {
                    Log.Instance.Warn($"[{deviceType}:{deviceID}] not found, unload cancelled.");
                }
                else
                {
                    UnloadDevice(driver);
                }
            }
            catch (Exception ex)
            {
                Log.Instance.Error(ex, $"[{deviceType}:{deviceID}]");
                throw;
            }
        }

        /// <summary>
        /// Releases the device of a loaded driver, deregistering its events before RemoveDevice; a
        /// driver that is not loaded is left as it is. Either way, the driver stays registered.
        /// </summary>
        private void UnloadDevice(OPOSDriver driver)
        {
            lock (_deviceLock[DeviceLock.GetLockString(driver.DeviceType, driver.DeviceID)])
            {
                try
                {
                    if (driver.Loaded)
                    {
                        driver.DeRegisterEvent(); // remove event registration
                        driver.RemoveDevice();
                    }
                    else
                    {
                        Log.Instance.Debug($" - [{driver.DeviceType}:{driver.DeviceID}] is not loaded. Unload skipped.");
                    }
                }
                catch (Exception ex)
                {
                    Log.Instance.Error(ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// Unloads every driver in turn. Unlike LoadAllDevices, an exception from one driver ends
        /// the loop and is rethrown, so drivers later in the list stay loaded. LoadingStatus is not
        /// changed here.
        /// </summary>
        public void UnloadAllDevices()
        {
            try
            {
                var driverCollection = _deviceDrivers.GetAllDrivers();
                Log.Instance.Debug($"Unloading {driverCollection.Count} device driver{(driverCollection.Count == 1 ? "" : "s")}...");
                foreach (var driver in driverCollection)
                {
                    Log.Instance.Debug($"Unloading [{driver.DeviceType}:{driver.DeviceID}].");
                    UnloadDevice(driver);
                }
                Log.Instance.Debug("Unloading device drivers finished.");
            }
            catch (Exception ex)
            {
                Log.Instance.Error(ex);
                throw;
            }
        }

        /// <summary>
        /// Unloads all drivers, then loads them all again. If UnloadAllDevices throws, the
        /// exception propagates and nothing is loaded again.
        /// </summary>
        public void ReloadAllDevices()
        {
            Log.Instance.Debug("");
            UnloadAllDevices();
            LoadAllDevices();
        }

        /// <summary>
        /// Progress of the last load-all run: LoadAllDevices and LoadAllDevicesAsync set it to
        /// Started at the beginning and to Completed or CompletedWithErrors at the end.
        /// Single-device loads leave it unchanged.
        /// </summary>
        public LoadingStatus LoadingStatus { get; set; }

        /// <summary>
        /// Typed accessors: each passes its device type to GetDriver and casts the result, so each
        /// assumes the driver registered under that type is of the matching class. All of them
        /// throw for an unregistered device and may load or reload the device as GetDriver does.
        /// </summary>
        public DrawerDriver Drawer(string deviceID, string lastConnectionID = "", DrawerConfig config = null) =>
            (DrawerDriver)GetDriver(DeviceTypes.Drawer, deviceID, lastConnectionID, config);

        public LineDisplayDriver LineDisplay(string deviceID, string lastConnectionID = "", DisplayConfig config = null) =>
            (LineDisplayDriver)GetDriver(DeviceTypes.LineDisplay, deviceID, lastConnectionID, config);

        public PrinterDriver Printer(string deviceID, string lastConnectionID = "", PrinterConfig config = null) =>
            (PrinterDriver)GetDriver(DeviceTypes.Printer, deviceID, lastConnectionID, config);

        public ScannerDriver Scanner(string deviceID, string lastConnectionID = "", ScannerConfig config = null) =>
            (ScannerDriver)GetDriver(DeviceTypes.Scanner, deviceID, lastConnectionID, config);

        public SerialDeviceDriver SerialDevice(string deviceID, string lastConnectionID = "", SerialDeviceConfig config = null) =>
            (SerialDeviceDriver)GetDriver(DeviceTypes.SerialDevice, deviceID, lastConnectionID, config);

        public DallasKeyDriver DallasKeyDevice(string deviceID, string lastConnectionID = "", DallasKeyConfig config = null) =>
            (DallasKeyDriver)GetDriver(DeviceTypes.DallasKey, deviceID, lastConnectionID, config);

        public KeyLockDriver KeyLockDevice(string deviceID, string lastConnectionID = "", KeyLockConfig config = null) =>
            (KeyLockDriver)GetDriver(DeviceTypes.KeyLock, deviceID, lastConnectionID, config);

        public MSRDriver MSR(string deviceID, string lastConnectionID = "", MSRConfig config = null) =>
            (MSRDriver)GetDriver(DeviceTypes.MSR, deviceID, lastConnectionID, config);

        public ScaleDriver Scale(string deviceID, string lastConnectionID = "", ScaleConfig config = null) =>
            (ScaleDriver)GetDriver(DeviceTypes.Scale, deviceID, lastConnectionID, config);

        public EFTDriver EFT(string deviceID, string lastConnectionID = "", EFTConfig config = null) =>
            (EFTDriver)GetDriver(DeviceTypes.EFT, deviceID, lastConnectionID, config);

        public ForecourtDriver Forecourt(string deviceID, string lastConnectionID = "", ForecourtConfig config = null) =>
            (ForecourtDriver)GetDriver(DeviceTypes.Forecourt, deviceID, lastConnectionID, config);
        public DualDisplayDriver DualDisplay(string deviceID, string lastConnectionID = "", DualDisplayConfig config = null) =>
            (DualDisplayDriver)GetDriver(DeviceTypes.DualDisplay, deviceID, lastConnectionID, config);

        /// <summary>
        /// Untyped variant of the accessors above, for callers that choose the device type at run
        /// time.
        /// </summary>
        public OPOSDriver GetDeviceDriver(DeviceTypes deviceType, string deviceID, string lastConnectionID = "", DeviceConfig config = null)
            => GetDriver(deviceType, deviceID, lastConnectionID, config);

        /// <summary>
        /// Returns a registered driver, holding its device lock throughout. A non-empty
        /// lastConnectionID is recorded first. Virtual devices other than drawers return at once,
        /// without any load or config check. When a config is supplied and differs from the
        /// driver's, the device is reloaded with it. When the driver is not loaded or has no
        /// device, a load is attempted. A successful reload or load returns straight away.
        /// Otherwise, including when those attempts failed, custom properties are attached and the
        /// driver is returned, so callers may get a driver that is not loaded.
        /// </summary>
        private OPOSDriver GetDriver(DeviceTypes deviceType, string deviceID, string lastConnectionID = "", DeviceConfig config = null)
        {
            Log.Instance.Debug($"[{deviceType}:{deviceID}]");

            lock (_deviceLock[DeviceLock.GetLockString(deviceType, deviceID)])
            {
                try
                {
                    var driver = _deviceDrivers.GetDriver(deviceType, deviceID);

                    if (driver == null)
                        throw new Exception($"[{deviceType}:{deviceID}] device not found. Unable to continue.");
                    if (!string.IsNullOrEmpty(lastConnectionID))
                        driver.LastConnectionID = lastConnectionID;
                    // Virtual drawers are excluded from this shortcut, so they still go through
                    // the config check, loading and custom properties.
                    if (driver.Virtual && driver.DeviceType != DeviceTypes.Drawer)
                    {
                        Log.Instance.Debug("Device " + deviceID + " is a virtual device");
                        return driver;  // No need to proceed any further as there is no device to check on
                    }

                    if (config != null)
                    {
                        // CheckImplementationConfig runs before the comparison; when CompareConfig
                        // returns true, the reload is skipped.
                        driver.CheckImplementationConfig(config);
                        if (!driver.CompareConfig(config))
                        {
                            Log.Instance.Info($"[{deviceType}:{deviceID}] new settings submitted. Attempting to reload...");
                            // ReloadDevice re-enters this same lock on this thread. If it returns
                            // false, execution falls through to the load check below.
                            if (ReloadDevice(config))
                                return driver;
                        }
                    }
                    if (!driver.Loaded || driver.Device == null)
                    {
                        Log.Instance.Warn($"[{deviceType}:{deviceID}] not loaded. Attempting to load...");
                        // The public LoadDevice swallows exceptions, so a failed load here yields
                        // false rather than throwing, and the driver is still returned below.
                        if (LoadDevice(deviceType, deviceID)) 
                            return driver;
                    }
                    // Reached when the device was already loaded, or when the reload or load above
                    // failed. A driver returned right after a successful reload or load does not
                    // get the custom properties on that call.
                    driver.AddCustomProperties(GetCustomProperties());
                    return driver;
                }
                catch (Exception ex)
                {
                    Log.Instance.Error(ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// Builds one info DTO per registered driver, in the order GetAllDrivers yields them; no
        /// device lock is taken.
        /// </summary>
        public List<DeviceInfoDTO> GetAllDevicesInfo()
        {
            Log.Instance.Debug("");
            try
            {
                var list = new List<DeviceInfoDTO>();
                foreach (var driver in _deviceDrivers.GetAllDrivers())
                {
                    list.Add(driver.GetInfo());
                }
                return list;
            }
            catch (Exception ex)
            {
                Log.Instance.Error(ex);
                throw;
            }
        }

        /// <summary>
        /// Looks the device up by ID alone, without its type. An unknown ID throws
        /// DeviceNotFoundException, which is logged and rethrown like any other error.
        /// </summary>
        public DeviceInfoDTO GetDeviceInfo(string deviceID)
        {
            Log.Instance.Debug(deviceID);
            try
            {
                var driver = _deviceDrivers.GetDriver(deviceID);
                if (driver == null)
                {
                    throw new DeviceNotFoundException(deviceID);
                }
                return driver.GetInfo();
            }
            catch (Exception ex)
            {
                Log.Instance.Error(ex);
                throw;
            }
        }

        /// <summary>
        /// Passes connectionID to each driver of the given type, without taking any device lock.
        /// </summary>
        public void OnDisconnected(DeviceTypes deviceType, string connectionID)
        {
            Log.Instance.Debug(connectionID);
            foreach (var driver in _deviceDrivers.GetDrivers(deviceType))
            {
                driver.OnDisconnected(connectionID);
            }
        }

        /// <summary>
        /// Runs the public LoadDevice on a thread-pool thread, so the task yields false instead of
        /// faulting when the load fails.
        /// </summary>
        public Task<bool> LoadDeviceAsync(DeviceTypes deviceType, string deviceID)
        {
            Log.Instance.Debug($"[{deviceType}:{deviceID}]");
            return Task.Run(() => LoadDevice(deviceType, deviceID));
        }

        /// <summary>
        /// Runs the private LoadDevice on the thread pool. Unlike the overload above, this task
        /// faults if the load throws; an ignored driver yields false.
        /// </summary>
        public Task<bool> LoadDeviceAsync(OPOSDriver driver)
        {
            return Task.Run(() => LoadDevice(driver));
        }

        /// <summary>
        /// Starts a parallel load of all drivers and returns to the caller at the first incomplete
        /// await. Because it is async void, it cannot be awaited; callers follow progress through
        /// LoadingStatus, which is set to Started synchronously. Loads of different devices run
        /// concurrently, while each device's own lock keeps them from clashing with other calls on
        /// the same device. All errors end in the catch blocks below and are only logged.
        /// </summary>
        public async void LoadAllDevicesAsync()
        {
            try
            {
                LoadingStatus = LoadingStatus.Started;
                var driverCollection = _deviceDrivers.GetAllDrivers();

                var taskList = new List<Task<bool>>();
                bool onError = false;

                Log.Instance.Debug($"Loading {driverCollection.Count} device{(driverCollection.Count == 1 ? "" : "s")}...");
                foreach (var driver in driverCollection)
                {
                    taskList.Add(LoadDeviceAsync(driver));
                }

                // WhenAll waits for every task even when some fault. Awaiting it rethrows only the
                // first exception, which is why the full set is read later from
                // loadTask.Exception.
                var loadTask = Task.WhenAll(taskList);
                try
                {
                    await loadTask;
                }
                catch
                {
                    onError = true;
                }

                string statusString;
                // A faulted WhenAll has no Result, so false values are counted only after a clean
                // completion. For example, five drivers with two returning false give "2 devices
                // failed to load."
                if (loadTask.Status == TaskStatus.RanToCompletion && loadTask.Result.Contains(false))
                {
                    onError = true;
                    statusString = $"{loadTask.Result.Count(x => x == false)} devices failed to load.";
                }
                else if (onError)
                {
                    statusString = $"Some devices failed to load.";
                }
                else
                {
                    statusString = "All devices loaded successfully.";
                }

                // The status is final before any exception is rethrown, so a run with faulted
                // loads still ends as CompletedWithErrors.
                LoadingStatus = onError ? LoadingStatus.CompletedWithErrors : LoadingStatus.Completed;
                Log.Instance.Info("Loading devices finished. " + statusString);

                if (loadTask.Exception != null)
                {
                    // Rethrowing the AggregateException sends every inner exception to the Handle
                    // call below, where each is logged, in addition to the entry the private
                    // LoadDevice already wrote.
                    throw loadTask.Exception;
                }
            }
            catch (AggregateException aggEx)
            {
                // Use Handle method to handle inner exceptions
                aggEx.Handle(ex =>
                {
                    Log.Instance.Error(ex);
                    return true;
                });
            }
            catch (Exception ex)
            {
                Log.Instance.Error(ex);
            }
        }

        /// <summary>
        /// Lists the subkey names under the local machine's OLEforRetail\ServiceOPOS key for the
        /// given device class name, opening keys read-only. The native path is tried first, and the
        /// Wow6432Node path only when that key does not exist. A key that exists but has no subkeys
        /// does not trigger the fallback, and if neither key exists an empty list is returned.
        /// </summary>
        public List<string> GetRegistryStrings(string oposdevice)
        {
            var oposProductListNames = new List<string>();

            using (var key = Registry.LocalMachine.OpenSubKey($"Software\\OLEforRetail\\ServiceOPOS\\{oposdevice}\\", false))
            {
                if (key != null)
                {
                    oposProductListNames = key.GetSubKeyNames().ToList();
                    key.Close();
                }
                else
                {
                    using (var wow64Key = Registry.LocalMachine.OpenSubKey($"Software\\Wow6432Node\\OLEforRetail\\ServiceOPOS\\{oposdevice}\\", false))
                    {
                        if (wow64Key != null)
                        {
                            oposProductListNames = wow64Key.GetSubKeyNames().ToList();
                            wow64Key.Close();
                        }
                    }
                }
            }
            return oposProductListNames;
        }
        /// <summary>
        /// Asks a payment implementation which providers it offers, using the same MelveDex default
        /// and emptiness rule as CreateEFTInstance. The method is found by name and invoked with no
        /// target and no arguments, so it has to be public, static and parameterless. A return
        /// value that is not a Dictionary&lt;string, int&gt; comes back as null. Without such a
        /// method, the single entry Default = 0 is returned.
        /// </summary>
        public Dictionary<string, int> GetEFTPaymentProviderTypes(int type, string implDll = "", string implType = "")
        { 
            if (type == (int)EFTConfig.EFTType.MelveDex && string.IsNullOrEmpty(implDll) && string.IsNullOrEmpty(implType))
            {
                implDll = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) + $"\\MelriVik\\BrateNo\\Devices\\MelveDex\\MelveDex.DLL";
                implType = "MelriVik.NAV.Opos.MelveDex";
            }
            if (string.IsNullOrEmpty(implDll) || string.IsNullOrEmpty(implType))
                throw new Exception("Implementation DLL and type name must not be empty");

            var asm = Assembly.LoadFrom(implDll);
            Type classType = asm.GetType(implType);

            var providerMethodInfo = classType.GetMethod("GetPaymentProviders");
            if (providerMethodInfo != null)
            {
                return providerMethodInfo.Invoke(null, null) as Dictionary<string, int>;
            }
            else
            {
                return new Dictionary<string, int> { { "Default", 0 } };
            }
        }

        /// <summary>
        /// Adds a property to the shared list unless one with the same ProfileID, Name and Value is
        /// already there; both cases return true, and only a null property returns false. Two
        /// properties that differ only in Value are both kept.
        /// </summary>
        public bool AddCustomProperty(CustomProperty property)
        {
            if (property == null)
            {
                Log.Instance.Warn("AddCustomProperty - property is null, cannot be added to list of custom properties");
                return false;
            }

            Log.Instance.Debug($"[Profile ID:{property.ProfileID}], [Name: {property.Name}], [Value: {property.Value}]");
            try
            {
                var alreadyListed = _customProperties.FirstOrDefault(f =>
                            f.ProfileID == property.ProfileID &&
                            f.Name == property.Name &&
                            f.Value == property.Value);

                if (alreadyListed != null)
                {
                    Log.Instance.Debug("The property already exists in the list, no need to add it again");
                    return true;
                }

                _customProperties.Add(property);
                return true;
            }
            catch (Exception ex)
            {
                Log.Instance.Error(ex);
                throw;
            }
        }

        /// <summary>
        /// Returns the shared list itself rather than a copy, so changes the caller makes affect
        /// what drivers receive later.
        /// </summary>
        public List<CustomProperty> GetCustomProperties()
        {
            Log.Instance.Debug("");
            try
            {
                return _customProperties ?? new List<CustomProperty>();
            }
            catch (Exception ex)
            {
                Log.Instance.Error(ex);
                throw;
            }
        }

        /// <summary>
        /// Passing true creates any missing standard virtual devices. Passing false deletes every
        /// registered virtual device together with its stored config.
        /// </summary>
        public void SetVirtual(bool loadVirtualDevices)
        {
            Log.Instance.Debug(loadVirtualDevices.ToString());
            try
            {
                if (loadVirtualDevices)
                {
                    CreateVirtualDevices();
                }
                else
                {
                    DeleteVirtualDevices();
                }
            }
            catch (Exception ex)
            {
                Log.Instance.Error(ex, loadVirtualDevices.ToString());
                throw;
            }
        }

        /// <summary>
        /// Creates up to eight virtual devices (drawer, line display, scanner, printer, scale,
        /// Dallas key, MSR and key lock). Any ID already present among the virtual drivers, taken
        /// once at the start, is skipped, so repeated calls never add a device twice. Each device
        /// goes through the overload with winPrinter false and virtualDevice true. The IDs are
        /// already upper-case, so they are stored unchanged.
        /// </summary>
        private void CreateVirtualDevices()
        {
            var virtualDeviceList = _deviceDrivers.GetVirtualDeviceDrivers();

            if (!virtualDeviceList.Exists(x => x.DeviceID == "VIRTUAL_CD1"))
            {
                CreateDevice(DeviceTypes.Drawer, "VIRTUAL_CD1", "VIRTUAL_CD1", false, true);
            }
            if (!virtualDeviceList.Exists(x => x.DeviceID == "VIRTUAL_LD1"))
            {
                CreateDevice(DeviceTypes.LineDisplay, "VIRTUAL_LD1", "VIRTUAL_LD1", false, true);
            }
            if (!virtualDeviceList.Exists(x => x.DeviceID == "VIRTUAL_SC1"))
            {
                CreateDevice(DeviceTypes.Scanner, "VIRTUAL_SC1", "VIRTUAL_SC1", false, true);
            }
            if (!virtualDeviceList.Exists(x => x.DeviceID == "VIRTUAL_P1"))
            {
                CreateDevice(DeviceTypes.Printer, "VIRTUAL_P1", "VIRTUAL_P1", false, true);
            }
            if (!virtualDeviceList.Exists(x => x.DeviceID == "VIRTUAL_SCALE1"))
            {
                CreateDevice(DeviceTypes.Scale, "VIRTUAL_SCALE1", "VIRTUAL_SCALE1", false, true);
            }
            if (!virtualDeviceList.Exists(x => x.DeviceID == "VIRTUAL_DK1"))
            {
                CreateDevice(DeviceTypes.DallasKey, "VIRTUAL_DK1", "VIRTUAL_DK1", false, true);
            }
            if (!virtualDeviceList.Exists(x => x.DeviceID == "VIRTUAL_MSR1"))
            {
                CreateDevice(DeviceTypes.MSR, "VIRTUAL_MSR1", "VIRTUAL_MSR1", false, true);
            }
            if (!virtualDeviceList.Exists(x => x.DeviceID == "VIRTUAL_AUTH1"))
            {
                CreateDevice(DeviceTypes.KeyLock, "VIRTUAL_AUTH1", "VIRTUAL_AUTH1", false, true);
            }
        }

        /// <summary>
        /// Deletes each driver reported as virtual through DeleteDevice, which also removes its
        /// stored config, so these devices are not recreated by CreateDevices at the next start-up.
        /// </summary>
        private void DeleteVirtualDevices()
        {
            foreach (var driver in _deviceDrivers.GetVirtualDeviceDrivers())
            {
                DeleteDevice(driver.DeviceType, driver.DeviceID);
            }
        }

        /// <summary>
        /// The fields are assigned before CreateDevices because each CreateDevice call needs the
        /// config store and the mock flag. A start-up failure is only logged, leaving the service
        /// with whatever drivers were created.
        /// </summary>
        public DeviceService(IConfigFileIO configIO, bool mockMode)
        {
            Log.Instance.Debug("Starting DeviceService...");

            _configIO = configIO;
            _mockMode = mockMode;

            try
            {
                CreateDevices();
            }
            catch (Exception ex)
            {
                Log.Instance.Error(ex);
            }
        }

        /// <summary>
        /// Hands out one lock object per "type_ID" key, created on first use and kept for the life
        /// of the service. Under contention GetOrAdd may run the factory more than once, but every
        /// caller receives the single stored object, so threads locking the same key always share
        /// it.
        /// </summary>
        private class DeviceLock
        {
            private readonly ConcurrentDictionary<string, object> _dictionary =
                new ConcurrentDictionary<string, object>();

            public object this[string name]
            {
                get { return _dictionary.GetOrAdd(name, _ => new object()); }
            }

            /// <summary>
            /// The key is the enum name, an underscore and the ID exactly as given: Printer with
            /// "P1" gives "Printer_P1". The key is case-sensitive, so "p1" maps to a different lock
            /// object.
            /// </summary>
            public static string GetLockString(DeviceTypes deviceType, string deviceID)
            {
                return $"{deviceType}_{deviceID}";
            }
        }
    }
}
