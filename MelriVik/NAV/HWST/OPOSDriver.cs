/*
 * Base class for one device per driver. Identity comes from the constructor, Config is set from
 * outside, and Device is set by OpenDevice once a subclass's LoadDevice has produced it.
 * CreateOPOSDeviceInstance builds the device object by reflection from the configured assembly and
 * type, and also wires in a companion implementation for fiscal printers. OpenDevice opens the
 * device, logs its properties under Log.PrintLock and marks the driver Loaded; RemoveDevice clears
 * that state again. The external methods forward to Device, mostly turning a false result into
 * OposDeviceException, so they assume Device is not null.
 */
using MelriVik.NAV.Opos;
using System;
using System.Collections.Generic;
using Microsoft.AspNet.SignalR;
using Microsoft.AspNet.SignalR.Hubs;
using System.Reflection;
using NLog;
using Microsoft.CSharp.RuntimeBinder;

namespace MelriVik.NAV.HWST
{
    public abstract class OPOSDriver
    {
        protected readonly bool IsMockDevice;


        public abstract bool CompareConfig(DeviceConfig config);

        public abstract bool LoadDevice();

        /// <summary>
        /// Falls back to 5000 ms when Config is null or gives no value.
        /// </summary>
        protected int DeviceLockTimeoutMs => Config?.DeviceLockTimeoutMs ?? 5000; //Default is 5 seconds.

        protected IHubConnectionContext<dynamic> ClientHubClients { get; }
        
        /// <summary>
        /// Read from the HardwareStation singleton on every access, so it reflects the current
        /// client and may be null.
        /// </summary>
        protected VirtualStationClient VirtualClient => HardwareStation.Instance.VirtualStationClient;
        
        protected readonly object DeviceLock = new object();

        public string LastConnectionID { get; set; } = "";

        public bool Loaded { get; set; }

        public DeviceConfig Config { get; set; }

        public IOposDevice Device { get; set; }

        public string DeviceID { get; }

        public string DeviceName { get; }

        public DeviceTypes DeviceType { get; }

        public bool Virtual { get; }

        /// <summary>
        /// Reports false when no config has been set.
        /// </summary>
        public bool Ignored => Config?.IgnoreDevice ?? false;

        protected OPOSDriver(DeviceTypes deviceType, string deviceID, string deviceName, bool virtualDevice, bool isMock)
        {
            DeviceType = deviceType;
            // The ID is normalised, so " com3 " is stored as "COM3"; a null deviceID throws here.
            DeviceID = deviceID.Trim().ToUpper();
            DeviceName = deviceName;
            Virtual = virtualDevice;
            IsMockDevice = isMock;

            // The hub context is fetched once at construction, so SignalR's GlobalHost must
            // already be set up when a driver is created.
            ClientHubClients = GlobalHost.ConnectionManager.GetHubContext<ClientHub>().Clients;
        }

        public Dictionary<string, string> GetProperties()
        {
            Log.Instance.Debug("");
            
            // Throws NullReferenceException if no device has been stored yet.
            return Device.GetPropertiesDictionary();
        }
        
        public virtual DeviceInfoDTO GetInfo()
        {
            Log.Instance.Debug("");
            // The base always reports WinPrinter as false; the method is virtual so subclasses can
            // return other values.
            return new DeviceInfoDTO
            {
                ID = DeviceID,
                Name = DeviceName,
                Type = DeviceType,
                Virtual = Virtual,
                Ignored = Ignored,
                Loaded = Loaded,
                WinPrinter = false
            };
        }

        public void RemoveDevice()
        {
            Log.Instance.Debug("");
            // Does not close the device; it only drops the reference and clears Loaded.
            Loaded = false;
            Device = null;
        }

        public void SetDriverConfig(DeviceConfig config)
        {
            // Copies the identity and implementation fields from the current Config into the
            // incoming one before swapping it in. A new config can therefore change settings but
            // never these six fields. The passed object is modified, and Config must not be null.
            config.DeviceID = Config.DeviceID;
            config.DeviceName = Config.DeviceName;
            config.DeviceType = Config.DeviceType;
            config.DeviceImplDLL = Config.DeviceImplDLL;
            config.DeviceImplType = Config.DeviceImplType;
            config.Virtual = Config.Virtual;
            Config = config;
        }

        public virtual void CheckImplementationConfig(DeviceConfig newConfig)
        {
            Log.Instance.Debug("");

            // Only blank implementation fields in newConfig are filled from the current config.
            // For example, a current DLL of "a.dll" and an empty new DLL give "a.dll", while a
            // non-empty new value is kept.
            if (Config == null || newConfig == null) return;

            if (!string.IsNullOrEmpty(Config.DeviceImplDLL) &&
                string.IsNullOrEmpty(newConfig.DeviceImplDLL))
            {
                newConfig.DeviceImplDLL = Config.DeviceImplDLL;
            }

            if (!string.IsNullOrEmpty(Config.DeviceImplType) &&
                string.IsNullOrEmpty(newConfig.DeviceImplType))
            {
                newConfig.DeviceImplType = Config.DeviceImplType;
            }
        }

        public virtual void RegisterEvent()
        {
            Log.Instance.Debug("No event to register.");
        }

        public virtual void DeRegisterEvent()
        {
            Log.Instance.Debug("No event to deregister.");
        }

        public virtual void OnDisconnected(string connectionID)
        {
            Log.Instance.Debug("No action to take on disconnected.");
        }


        protected IDevice CreateOPOSDeviceInstance(DeviceConfig config, params object[] args)
        {
            try
            {
                Log.Instance.Debug(config);
                Log.Instance.Debug("Custom Poperty Profile: " + config.PropertiesProfile);

                Log.Instance.Debug("Args: {args}", args);

                // Loads the assembly from the file path named in the config.
                Assembly assembly = Assembly.LoadFrom(config.DeviceImplDLL);
                Type type = assembly.GetType(config.DeviceImplType);

                
                try
                {
                    // GetTypes is called only so that loader failures reach the debug log; its
                    // result is discarded, and the ReflectionTypeLoadException is swallowed so
                    // creation goes on.
                    assembly.GetTypes();
                }
                catch (ReflectionTypeLoadException ex)
                {
                    foreach (var loaderException in ex.LoaderExceptions)
                    {
                        Log.Instance.Debug($"Loader Exception: {loaderException.Message} - {loaderException.InnerException})"); 
                        Log.Instance.Debug($"Loader Exception String: {loaderException})"); 
                    }
                }

                if (type == null)
                {
                    throw new Exception("LoadAssembly Failed - Implementation type not recognized");
                }

                // The args are passed to the implementation's constructor, so they must match one
                // of its constructors, and the created object must implement IDevice.
                var device = (IDevice)Activator.CreateInstance(type, args);
                
                device.DeviceName = config.DeviceName;
                device.DeviceID = config.DeviceID;
                device.CustomPropertiesProfile = config.PropertiesProfile;

                // For fiscal printers, a companion type named with an "Impl" suffix is looked up,
                // so "X.Printer" leads to "X.PrinterImpl". When it exists, the printer and the
                // impl are linked in both directions; when it is absent, the device is returned
                // without one.
                if (config is PrinterConfig printerConfig && printerConfig.IsFiscal)
                {
                    Log.Instance.Debug("Device is a Fiscal Printer");

                    type = assembly.GetType(config.DeviceImplType + "Impl");
                    if (type != null)
                    {
                        var impl = (IFiscalPrinterImpl)Activator.CreateInstance(type);
                        ((IFiscalPrinter) device).ImplClass = impl;
                        impl.SetFiscalPrinter((IFiscalPrinter)device);
                    }
                }
                return device;
            }
            catch (Exception e)
            {
                Log.Instance.Error(e);
                throw;
            }
        }
        protected bool OpenDevice(IOposDevice device)
        {
            // Device is assigned before the null check and before opening, so a failed open leaves
            // Device set while Loaded keeps its earlier value.
            Device = device;
            if (Device == null)
            {
                Log.Instance.Warn(DeviceID + " not initialized");
                return false;
            }

            if (device is IOposDevice test)
            {
                Log.Instance.Debug("Opening Device type=" + test.GetDeviceType() + ", id=" +
                                   test.GetDeviceID() + ", name=" +
                                   test.GetDeviceName());
            }
            else
            {
                Log.Instance.Debug("Opening Device type=" + device.DeviceType + ", id=" + device.DeviceID +
                                   ", name=" + device.DeviceName);
            }

            // Compares against the device's ToString text, which is the full type name unless the
            // type overrides ToString. On a match, DirectIO command 999 is sent with the given
            // text before the device is opened.
            if (device.ToString().Equals("MelriVik.NAV.Opos.WinPrinter"))            
            {
                int disp = 0;
                string data = "Copyright: MelriVik ehf.";
                device.DirectIO(999, ref disp, ref data);                
            }
            
            // An open failure is logged and reported as false, and Loaded is not set.
            if (!device.OpenDevice())
            {
                Log.Instance.Error(device.GetLastError);
                return false;
            }

            try
            {
                // Holding Log.PrintLock writes the property dump as one block with respect to any
                // other code that takes the same lock.
                lock (Log.PrintLock)
                {
                    var dict = new Dictionary<string, string>();

                    if (device is IOposDevice iopos)
                    {
                        dict = iopos.GetPropertiesDictionary();
                    }
                    else
                    {
                        device.GetProperties(dict);
                    }

                    LogDict(dict);
                }
            }

            catch (Exception ex)
            {
                Log.Instance.Error(ex, "Failed to retreive properties for device");
            }

            Loaded = true;
            return true;
        }

        private static void LogDict(Dictionary<string, string> dict)
        {
            foreach (var item in dict)
                Log.Instance.Debug(string.Format("{0,-30}: {1}", item.Key, item.Value));
        }

        #region External Methods


        /// <summary>
        /// Reopens the already stored Device; unlike the protected overload, it throws on failure
        /// and leaves Loaded unchanged.
        /// </summary>
        public void OpenDevice()
        {
            Log.Instance.Debug("");
            try
            {
                if (Device.ToString().Equals("MelriVik.NAV.Opos.WinPrinter"))
                {
                    int disp = 0;
                    string data = "Copyright: MelriVik ehf.";
                    Device.DirectIO(999, ref disp, ref data);
                }
                if (!Device.OpenDevice())
                    throw new OposDeviceException(Device);
            }
            catch (Exception e)
            {
                Log.Instance.Error(e);
                throw;
            }
        }

        public void CloseDevice()
        {
            Log.Instance.Debug("");
            // A close failure is only logged as a warning, and Loaded is not changed.
            if (!Device.CloseDevice())
                Log.Instance.Warn("Close device error: (" + Device.GetDeviceType() + " - " + Device.GetDeviceName() + "\n" + Device.GetLastError());
        }

        /// <summary>
        /// Claim, release, enable, disable and DirectIO share one pattern: a false result becomes
        /// an OposDeviceException built from the device, which is logged and rethrown.
        /// </summary>
        public void ClaimDevice()
        {
            Log.Instance.Debug("");
            try
            {
                if (!Device.ClaimDevice())
                    throw new OposDeviceException(Device);
            }
            catch (Exception e)
            {
                Log.Instance.Error(e);
                throw;
            }
        }

        public void ReleaseDevice()
        {
            Log.Instance.Debug("");
            try
            {
                if (!Device.ReleaseDevice())
                    throw new OposDeviceException(Device);
            }
            catch (Exception e)
            {
                Log.Instance.Error(e);
                throw;
            }
        }

        public void EnableDevice()
        {
            Log.Instance.Debug("");
            try
            {
                if (!Device.EnableDevice())
                    throw new OposDeviceException(Device);
            }
            catch (Exception e)
            {
                Log.Instance.Error(e);
                throw;
            }
        }

        public void DisableDevice()
        {
            Log.Instance.Debug("");
            try
            {
                if (!Device.DisableDevice())
                     throw new OposDeviceException(Device);
            }
            catch (Exception e)
            {
                Log.Instance.Error(e);
                throw;
            }
        }

        public bool CheckHealth(int level, out string result)
        {
            Log.Instance.Debug("");
            // Returns the device's own result; a false result does not throw here.
            return Device.CheckHealth(level, out result);
        }

        public void DirectIO(int command, ref int data, ref string dataString)
        {
            Log.Instance.Debug("");
            try
            {
                // data and dataString are passed by reference, so the caller sees any values the
                // device writes back.
                if (!Device.DirectIO(command, ref data, ref dataString))
                    throw new OposDeviceException(Device);
            }
            catch (Exception e)
            {
                Log.Instance.Error(e);
                throw;
            }
        }

        public void AddCustomProperties(List<MelriVik.NAV.Opos.Objects.CustomProperty> props)
        {
            Log.Instance.Debug("");
            // Does nothing when no device is stored.
            Device?.AddCustomProperties(props);
        }

        #endregion
    }
}
