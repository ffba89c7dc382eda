/*
 * Creates the OPOS driver object that matches a configured device type. The constructor captures
 * the device ID, name, virtual flag and mock flag. GetDriver switches on the stored type and
 * passes those values unchanged to the chosen driver's constructor. Each successful call builds a
 * new instance, so two calls give two separate drivers.
 */
using System;

namespace MelriVik.NAV.HWST
{
    public class DeviceDriverFactory
    {
        /// <summary>
        /// Only this field picks the switch branch; the other four are forwarded to the driver
        /// constructor.
        /// </summary>
        private readonly Opos.DeviceTypes _deviceType;
        private readonly string _deviceID;
        private readonly string _deviceName;
        private readonly bool _virtual;
        private readonly bool _isMock;

        public DeviceDriverFactory(Opos.DeviceTypes deviceType, string deviceID, string deviceName, bool virtualDevice, bool isMock)
        {
            _deviceType = deviceType;
            _deviceID = deviceID;
            _deviceName = deviceName;
            _virtual = virtualDevice;
            _isMock = isMock;
        }

        /// <summary>
        /// Throws instead of returning null for None, for enum values with no case, and for a mock
        /// dual display.
        /// </summary>
        public OPOSDriver GetDriver()
        {
            switch (_deviceType)
            {
                case Opos.DeviceTypes.Drawer:
                    return new DrawerDriver(_deviceID, _deviceName, _virtual, _isMock);
                case Opos.DeviceTypes.LineDisplay:
                    return new LineDisplayDriver(_deviceID, _deviceName, _virtual, _isMock);
                case Opos.DeviceTypes.Printer:
                    return new PrinterDriver(_deviceID, _deviceName, _virtual, _isMock);
                case Opos.DeviceTypes.Scanner:
                    return new ScannerDriver(_deviceID, _deviceName, _virtual, _isMock);
                case Opos.DeviceTypes.SerialDevice:
                    return new SerialDeviceDriver(_deviceID, _deviceName, _virtual, _isMock);
                case Opos.DeviceTypes.EFT:
                    return new EFTDriver(_deviceID, _deviceName, _virtual, _isMock);
                case Opos.DeviceTypes.Forecourt:
                    return new ForecourtDriver(_deviceID, _deviceName, _virtual, _isMock);
                case Opos.DeviceTypes.MSR:
                    return new MSRDriver(_deviceID, _deviceName, _virtual, _isMock);
                case Opos.DeviceTypes.Scale:
                    return new ScaleDriver(_deviceID, _deviceName, _virtual, _isMock);
                case Opos.DeviceTypes.DualDisplay:
                    // DualDisplayDriver's constructor has no mock parameter, so a mock request
                    // fails here rather than quietly producing a non-mock driver.
                    if (_isMock)
                    {
                        throw new Exception("Dual Display cannot be Mock");
                    }
                    return new DualDisplayDriver(_deviceID, _deviceName, _virtual);

                case Opos.DeviceTypes.DallasKey:
                    return new DallasKeyDriver(_deviceID, _deviceName, _virtual, _isMock);

                // An authentication device shares the KeyLock branch and gets a KeyLockDriver.
                case Opos.DeviceTypes.AuthenticationDevice:
                case Opos.DeviceTypes.KeyLock:
                    return new KeyLockDriver(_deviceID, _deviceName, _virtual, _isMock);
                
                // None is an explicit case so it fails with a readable message, distinct from the
                // default branch.
                case Opos.DeviceTypes.None:
                    throw new Exception("Cannot create device driver of type [None]");
                default:
                    // Reached by values with no case, such as an integer cast to DeviceTypes.
                    throw new ArgumentOutOfRangeException();
            }
        }
    }
}
