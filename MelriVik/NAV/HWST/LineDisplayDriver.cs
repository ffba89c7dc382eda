/*
 * Drives a line display through the shared OPOS driver base. LoadDevice picks a mock display, one
 * fetched from the virtual station client, or one built by reflection from the configured DLL and
 * type. It then configures that display and hands it to the base OpenDevice, which stores it as
 * Device. The text methods act on that stored Device viewed as IDisplay, so they need a successful
 * load first. Each one turns a false result from the display into an OposDeviceException, logs it
 * and rethrows it.
 */
using System;
using System.Data.SqlTypes;
using System.Web.Http.Hosting;
using NLog;
using System.Windows.Forms;
using MelriVik.NAV.Opos;

namespace MelriVik.NAV.HWST
{
    public class LineDisplayDriver : OPOSDriver
    {
        /// <summary>
        /// Cast on each access: a Device that is not an IDisplay throws InvalidCastException, and a
        /// null Device yields null, so any call through it throws NullReferenceException.
        /// </summary>
        private IDisplay LineDisplay => (IDisplay)Device;

        public LineDisplayDriver(string deviceID, string deviceName, bool virtualDevice, bool isMock) 
            : base(DeviceTypes.LineDisplay, deviceID, deviceName, virtualDevice, isMock)
        {
        }

        public override bool CompareConfig(DeviceConfig config)
        {
            // Both the current Config and the argument must be DisplayConfig instances or the cast
            // throws; the result is whatever DisplayConfig.Equals decides.
            return ((DisplayConfig) Config).Equals((DisplayConfig) config);
        }

        public override bool LoadDevice()
        {
            try
            {
                Log.Instance.Debug("");
                var deviceConfig = (DisplayConfig) Config;

                IDisplay display;

                if (IsMockDevice)
                {
                    display = new MockLineDisplay();
                }
                else if (deviceConfig.Virtual)
                {
                    var client = HardwareStation.Instance.VirtualStationClient;
                    // With no virtual station client the load reports failure instead of throwing.
                    if (client == null)
                        return false;
                    display = (IDisplay)client.GetDevice(deviceConfig.DeviceType, deviceConfig.DeviceID);
                }
                else
                {
                    display = (IDisplay)CreateOPOSDeviceInstance(deviceConfig);
                }
                if (display == null)
                    return false;

                // A virtual display receives the whole config as XML; a local display gets its ID,
                // sharing mode and character set set one by one.
                if (deviceConfig.Virtual)
                    display.LoadConfigXml(deviceConfig.ToXml());
                else
                {
                    display.DeviceID = deviceConfig.DeviceID;
                    // Exclusive is the default and is switched to shared only when the config sets
                    // ShareDevice.
                    display.DeviceSharing = OposDeviceProperty.Exlusive;
                    if (deviceConfig.ShareDevice)
                        display.DeviceSharing = OposDeviceProperty.Shared;
                    display.CharacterSet = deviceConfig.DisplayCharacterSet;
                }

                // The base OpenDevice stores the display as Device and sets Loaded only when
                // opening succeeds.
                return OpenDevice(display);
            }
            catch (Exception e)
            {
                Log.Instance.Error(e);
                throw;
            }
        }

        public void ClearText()
        {
            Log.Instance.Debug("");
            try
            {
                if (!LineDisplay.ClearText())
                    throw new OposDeviceException(LineDisplay);
            }
            catch (Exception e)
            {
                Log.Instance.Error(e);
                throw;
            }
        }

        public void DisplayText(string text, int attributes = 0)
        {
            Log.Instance.Debug("");
            try
            {
                // Clearing first makes each call replace the whole display content; if the clear
                // fails, it throws before any text is written and the error is logged both there
                // and here.
                ClearText();

                if (!LineDisplay.DisplayText(text, attributes))
                    throw new OposDeviceException(LineDisplay);
            }
            catch (Exception e)
            {
                Log.Instance.Error(e);
                throw;
            }
        }

        public void DisplayTextEx(string text, string text2, int attributes = 0)
        {
            Log.Instance.Debug("");
            try
            {
                ClearText();

                // Writes the first text at row 0, column 0 and the second at row 1, column 0; if
                // the first write fails, the second line is never written.
                if (!LineDisplay.DisplayTextAt(0, 0, text, attributes))
                    throw new OposDeviceException(LineDisplay);

                if (!LineDisplay.DisplayTextAt(1, 0, text2, attributes))
                    throw new OposDeviceException(LineDisplay);

            }
            catch (Exception e)
            {
                Log.Instance.Error(e);
                throw;
            }
        }

        /// <summary>
        /// No clear happens here, so the text is written over whatever the display already shows at
        /// that position.
        /// </summary>
        public void DisplayTextAt(int row, int column, string text, int attributes)
        {
            Log.Instance.Debug("");
            try
            {
                if (!LineDisplay.DisplayTextAt(row, column, text, attributes))
                    throw new OposDeviceException(LineDisplay);
            }
            catch (Exception e)
            {
                Log.Instance.Error(e);
                throw;
            }
        }
    }
}
