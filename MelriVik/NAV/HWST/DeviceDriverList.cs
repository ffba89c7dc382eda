/*
 * Keeps loaded OPOS drivers in one dictionary per device kind, keyed by device ID. Add picks the
 * dictionary from the driver's runtime class, while removal and type-based lookups pick it from a
 * DeviceTypes value through GetDriverList. The two switches must therefore map each kind to the
 * same dictionary. Lookups by type use a trimmed upper-case key, while the lookup by ID alone
 * scans every driver and ignores case.
 */
using System;
using System.Collections;
using System.Linq;
using System.Collections.Generic;
using MelriVik.NAV.Opos;

namespace MelriVik.NAV.HWST
{
    public class DeviceDriverList
    {
        /// <summary>
        /// IDs need to be unique only within one dictionary, so drivers of different kinds may
        /// share an ID.
        /// </summary>
        private readonly Dictionary<string, DrawerDriver> _drawerDrivers = new Dictionary<string, DrawerDriver>();
        private readonly Dictionary<string, LineDisplayDriver> _lineDisplayDrivers = new Dictionary<string, LineDisplayDriver>();
        private readonly Dictionary<string, PrinterDriver> _printerDrivers = new Dictionary<string, PrinterDriver>();
        private readonly Dictionary<string, ScannerDriver> _scannerDrivers = new Dictionary<string, ScannerDriver>();
        private readonly Dictionary<string, MSRDriver> _msrDrivers = new Dictionary<string, MSRDriver>();
        private readonly Dictionary<string, SerialDeviceDriver> _serialDeviceDrivers = new Dictionary<string, SerialDeviceDriver>();
        private readonly Dictionary<string, EFTDriver> _eftDrivers = new Dictionary<string, EFTDriver>();
        private readonly Dictionary<string, ForecourtDriver> _forecourtDrivers = new Dictionary<string, ForecourtDriver>();
        private readonly Dictionary<string, ScaleDriver> _scaleDrivers = new Dictionary<string, ScaleDriver>();
        private readonly Dictionary<string, DallasKeyDriver> _dallasKeyDrivers = new Dictionary<string, DallasKeyDriver>();
        private readonly Dictionary<string, KeyLockDriver> _keylockDrivers = new Dictionary<string, KeyLockDriver>();
        private readonly Dictionary<string, DualDisplayDriver> _dualDisplayDrivers = new Dictionary<string, DualDisplayDriver>();

        /// <summary>
        /// Cases are tried top to bottom, so a driver is stored under the first class it matches.
        /// The key is driver.DeviceID exactly as given, and Dictionary.Add throws ArgumentException
        /// when that ID is already in the same dictionary.
        /// </summary>
        public void Add(OPOSDriver driver)
        {
            switch (driver)
            {
                case DrawerDriver drv: _drawerDrivers.Add(driver.DeviceID, drv); break;
                case LineDisplayDriver drv: _lineDisplayDrivers.Add(driver.DeviceID, drv); break;
                case PrinterDriver drv: _printerDrivers.Add(driver.DeviceID, drv); break;
                case ScannerDriver drv: _scannerDrivers.Add(driver.DeviceID, drv); break;
                case SerialDeviceDriver drv: _serialDeviceDrivers.Add(driver.DeviceID, drv); break;
                case EFTDriver drv: _eftDrivers.Add(driver.DeviceID, drv); break;
                case ForecourtDriver drv: _forecourtDrivers.Add(driver.DeviceID, drv); break;
                case MSRDriver drv: _msrDrivers.Add(driver.DeviceID, drv); break;
                case ScaleDriver drv: _scaleDrivers.Add(driver.DeviceID, drv); break;
                case DallasKeyDriver drv: _dallasKeyDrivers.Add(driver.DeviceID, drv); break;
                case KeyLockDriver drv: _keylockDrivers.Add(driver.DeviceID, drv); break;
                case DualDisplayDriver drv: _dualDisplayDrivers.Add(driver.DeviceID, drv); break;

                //when adding new drivers, do not forget to edit GetDriverList and GetAllDrivers.
                default: throw new Exception("Unknown driver type");
            }
        }

        /// <summary>
        /// Trims and upper-cases the ID first, so it finds only drivers stored under such a key.
        /// Removing an absent key does nothing.
        /// </summary>
        public void Remove(DeviceTypes deviceType, string deviceID) => 
            GetDriverList(deviceType).Remove(deviceID.Trim().ToUpper());

        public OPOSDriver GetDriver(DeviceTypes deviceType, string deviceID)
        {
            // The non-generic IDictionary indexer returns null for a missing key, so this yields
            // null instead of throwing. For example, " prn1 " looks up PRN1.
            return (OPOSDriver)GetDriverList(deviceType)[deviceID.Trim().ToUpper()];
        }

        public OPOSDriver GetDriver(string deviceID)
        {
            // Trims only the argument and ignores case, so " prn1 " finds PRN1 or Prn1. When
            // several kinds share the ID, the first in GetAllDrivers order wins. No match throws
            // DeviceNotFoundException.
            return GetAllDrivers().FirstOrDefault(w =>
                       string.Equals(w.DeviceID, deviceID.Trim(), StringComparison.CurrentCultureIgnoreCase))
                   ?? throw new Exceptions.DeviceNotFoundException(deviceID);
        }

        /// <summary>
        /// Filters drivers of every kind by their Virtual flag.
        /// </summary>
        public List<OPOSDriver> GetVirtualDeviceDrivers()
        {
            return new List<OPOSDriver>(GetAllDrivers().Where(x => x.Virtual));
        }

        public List<OPOSDriver> GetDrivers(DeviceTypes deviceType)
        {
            // ToneIndicator and None throw from GetDriverList instead of giving an empty list.
            var dict = GetDriverList(deviceType);
            return dict != null
                ? dict.Values.Cast<OPOSDriver>().ToList()
                : new List<OPOSDriver>();
        }

        /// <summary>
        /// Builds a new list on each call, grouped by kind in this fixed order.
        /// AuthenticationDevice drivers appear in the KeyLock group.
        /// </summary>
        public List<OPOSDriver> GetAllDrivers()
        {
            var allDrivers = new List<OPOSDriver>();
            allDrivers.AddRange(_drawerDrivers.Values);
            allDrivers.AddRange(_lineDisplayDrivers.Values);
            allDrivers.AddRange(_printerDrivers.Values);
            allDrivers.AddRange(_scannerDrivers.Values);
            allDrivers.AddRange(_serialDeviceDrivers.Values);
            allDrivers.AddRange(_forecourtDrivers.Values);
            allDrivers.AddRange(_eftDrivers.Values);
            allDrivers.AddRange(_msrDrivers.Values);
            allDrivers.AddRange(_scaleDrivers.Values);
            allDrivers.AddRange(_dallasKeyDrivers.Values);
            allDrivers.AddRange(_keylockDrivers.Values);
            allDrivers.AddRange(_dualDisplayDrivers.Values);
            return allDrivers;
        }

        //when adding new drivers, do not forget to edit Add.
        private IDictionary GetDriverList(DeviceTypes deviceType)
        {
            // Returns the live dictionary, so Remove through it changes this list.
            switch (deviceType)
            {
                case DeviceTypes.Drawer:
                    return _drawerDrivers;
                case DeviceTypes.LineDisplay:
                    return _lineDisplayDrivers;
                case DeviceTypes.Printer:
                    return _printerDrivers;
                case DeviceTypes.Scanner:
                    return _scannerDrivers;
                case DeviceTypes.SerialDevice:
                    return _serialDeviceDrivers;
                case DeviceTypes.EFT:
                    return _eftDrivers;
                case DeviceTypes.Forecourt:
                    return _forecourtDrivers;
                case DeviceTypes.MSR:
                    return _msrDrivers;
                case DeviceTypes.Scale:
                    return _scaleDrivers;
                case DeviceTypes.KeyLock:
                // An authentication device is stored in the same dictionary as KeyLock drivers, so IDs must be
                // unique across both.
                case DeviceTypes.AuthenticationDevice:
                    return _keylockDrivers;
                case DeviceTypes.DualDisplay:
                    return _dualDisplayDrivers;
                case DeviceTypes.DallasKey:
                    return _dallasKeyDrivers;
                // A tone indicator has no driver dictionary, and asking for it throws.
                case DeviceTypes.ToneIndicator:
                    throw new NotSupportedException();
                case DeviceTypes.None:
                    throw new Exception("Cannot retrieve device driver of type [None]");
                default:
                    // Any other DeviceTypes value throws here.
                    throw new ArgumentOutOfRangeException();
            }
        }
    }
}
