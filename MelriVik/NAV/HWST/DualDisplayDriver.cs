/*
 * Wraps a real OPOS dual display: it never uses a mock, since isMock is fixed to false, and it
 * refuses virtual configs. Once loaded, it passes content strings to and from the display, logging
 * and rethrowing any error.
 */
using MelriVik.NAV.Opos;
using System;

namespace MelriVik.NAV.HWST
{
    public class DualDisplayDriver : OPOSDriver
    {
        private IDualDisplay DualDisplay => (IDualDisplay)Device;

        public DualDisplayDriver(string deviceID, string deviceName, bool virtualDevice)
            : base(DeviceTypes.DualDisplay, deviceID, deviceName, virtualDevice, isMock:false)
        { }

        public override bool CompareConfig(DeviceConfig config)
        {
            return ((DualDisplayConfig)Config).Equals((DualDisplayConfig)config);
        }

        public override bool LoadDevice()
        {
            try
            {
                Log.Instance.Debug("");

                DualDisplayConfig dualDisplayConfig = (DualDisplayConfig)Config;
                // A virtual config makes loading fail with false, because this device has no
                // virtual-client path.
                if (dualDisplayConfig.Virtual)
                {
                    return false;
                }

                IDualDisplay dualDisplayDevice = (IDualDisplay)CreateOPOSDeviceInstance(dualDisplayConfig);
                if (dualDisplayDevice == null)
                {
                    return false;
                }

                return OpenDevice(dualDisplayDevice);
            }
            catch (Exception ex)
            {
                Log.Instance.Error(ex);
                throw;
            }
        }

        /// <summary>
        /// Content is passed through unchanged; exceptions from the display are logged and rethrown
        /// with their stack trace intact.
        /// </summary>
        public void SetContent(string content)
        {
            Log.Instance.Debug("");

            try
            {
                DualDisplay.SetContent(content);
            }
            catch (Exception ex)
            {
                Log.Instance.Error(ex);
                throw;
            }
        }

        public string GetContent()
        {
            Log.Instance.Debug("");
            try
            {
                return DualDisplay.GetContent();
            }
            catch (Exception ex)
            {
                Log.Instance.Error(ex);
                throw;
            }
        }
    }
}
