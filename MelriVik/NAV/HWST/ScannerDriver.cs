/*
 * Gets a scanner from a mock, from the virtual station client or from a reflected OPOS
 * implementation, configures it, and opens it through the base OpenDevice, which sets Device and
 * Loaded. Scan data arrives either from the device's OnDataEvent or, for virtual drivers, from the
 * virtual client's VirtualScannerDataEvent, and OnDataEvent relays it over the SignalR hub.
 * Scanner casts Device on each access, so the scanner-based methods need a successful load first;
 * otherwise they throw NullReferenceException. A false device result becomes an
 * OposDeviceException, which is logged and rethrown.
 */
using System;
using System.Data.SqlTypes;
using System.Windows.Forms;
using Microsoft.AspNet.SignalR.Hubs;
using NLog;
using MelriVik.NAV.Opos;

namespace MelriVik.NAV.HWST
{
    /// <summary>
    /// Scanner driver. It forwards scan data to SignalR clients.
    /// </summary>
    public class ScannerDriver : OPOSDriver, IDataEvent<ScannerEventArgs>
    {

        /// <summary>
        /// Null until OpenDevice stores a device, and throws InvalidCastException if Device is not
        /// an IScanner.
        /// </summary>
        private IScanner Scanner => (IScanner) Device;


        public ScannerDriver(string deviceID, string deviceName, bool virtualDevice, bool isMock) 
            : base(DeviceTypes.Scanner, deviceID, deviceName, virtualDevice, isMock)
        {
        }

        public override bool CompareConfig(DeviceConfig config)
        {
            // Throws InvalidCastException when either config is not a ScannerConfig.
            return ((ScannerConfig) Config).Equals((ScannerConfig) config);
        }

        /// <summary>
        /// The handler is removed before it is added, so calling this again does not attach a
        /// duplicate handler.
        /// </summary>
        public override void RegisterEvent()
        {
            Log.Instance.Debug("");
            // Branches on the Virtual flag given to the constructor, while LoadDevice branches on
            // Config.Virtual.
            if (Virtual)
            {
                if (VirtualClient != null)
                {
                    VirtualClient.VirtualScannerDataEvent -= OnDataEvent;
                    VirtualClient.VirtualScannerDataEvent += OnDataEvent;
                }
                else
                {
                    Log.Instance.Warn("Virtual Client is null. Can't register event");
                }
            }
            else
            {
                // For a physical scanner this subscribes on the loaded device itself, so it must
                // come after LoadDevice.
                Scanner.OnDataEvent -= OnDataEvent;
                Scanner.OnDataEvent += OnDataEvent;
            }
        }

        public override void DeRegisterEvent()
        {
            Log.Instance.Debug("");

            // Mirrors RegisterEvent, so the event source it unsubscribes from is chosen by the
            // same constructor flag.
            if (Virtual)
            {
                if (VirtualClient != null)
                {
                    VirtualClient.VirtualScannerDataEvent -= OnDataEvent;
                }
                else
                {
                    Log.Instance.Warn("Virtual Client is null. Can't register event");
                }
            }
            else
            {
                Scanner.OnDataEvent -= OnDataEvent;
            }
        }


        /// <summary>
        /// Sends each scan only to LastConnectionID when one is set. Otherwise every connected
        /// client receives it.
        /// </summary>
        public void OnDataEvent(object sender, ScannerEventArgs eventArgs)
        {
            Log.Instance.Debug(eventArgs.ScanDataLabel);

            if (string.IsNullOrEmpty(LastConnectionID))
            {
                // ClientHubClients is dynamic, so scannerDataEvent is bound at runtime as the name
                // of the method invoked on the clients, with sender and eventArgs as its
                // arguments.
                ClientHubClients.All.scannerDataEvent(sender, eventArgs);
            }
            else
            {
                // Only the stored connection receives the scan, and there is no fallback to all
                // clients here.
                ClientHubClients.Client(LastConnectionID).scannerDataEvent(sender, eventArgs);
            }
        }

        public override bool LoadDevice()
        {
            try
            {
                Log.Instance.Debug("");
                IScanner scanner;
                var deviceConfig = (ScannerConfig)Config;

                // Mock takes precedence over virtual, so a mock driver never touches the virtual
                // client.
                if (IsMockDevice)
                {
                    scanner = new MockScanner();
                }
                else if (deviceConfig.Virtual)
                {
                    // With no virtual client the load returns false instead of throwing.
                    if (VirtualClient == null)
                        return false;
                    scanner = (IScanner)VirtualClient.GetDevice(deviceConfig.DeviceType, deviceConfig.DeviceID);
                }
                else
                {
                    scanner = (IScanner)CreateOPOSDeviceInstance(deviceConfig);
                }
                if (scanner == null)
                    return false;

                // A virtual scanner gets its whole configuration as XML. A physical one gets
                // individual properties.
                if (deviceConfig.Virtual)
                    scanner.LoadConfigXml(deviceConfig.ToXml());
                else
                {
                    scanner.UseAutoDisable = deviceConfig.ScannerAutoDisable;
                    scanner.ScanDataLabelStartIndex = deviceConfig.ScannerScanDataStartIndex;
                    scanner.DeviceID = deviceConfig.DeviceID;
                    // ClaimTimeoutSec is given in seconds and stored in milliseconds, so 3 becomes
                    // 3000. A value of 0 or less leaves the device default in place, and values
                    // above 10 only produce a warning.
                    var claimTimeout = deviceConfig.ClaimTimeoutSec;
                    if (claimTimeout > 0)
                    {
                        if (claimTimeout > 10)
                        {
                            Log.Instance.Warn("Scanner Claim Timeout is set to longer than 10 seconds...");
                        }
                        scanner.ClaimTimeout = claimTimeout * 1000;
                    }
               }
                // OpenDevice stores the scanner in Device even when the open fails, and in that
                // case it returns false without setting Loaded.
                return OpenDevice(scanner);
            }
            catch (Exception e)
            {
                Log.Instance.Error(e);
                throw;
            }
        }

        public void EnableScan()
        {
            Log.Instance.Debug("");
            try
            {
                // The exception is built from the scanner so it can carry the device's error
                // details. It is logged here and then rethrown to the caller.
                if (!Scanner.EnableForScan())
                    throw new OposDeviceException(Scanner);
            }
            catch (Exception e)
            {
                Log.Instance.Error(e);
                throw;
            }
        }

        public void DisableScan()
        {
            Log.Instance.Debug("");
            try
            {
                // Fails the same way as EnableScan when the device reports false.
                if (!Scanner.DisableForScan())
                    throw new OposDeviceException(Scanner);
            }
            catch (Exception e)
            {
                Log.Instance.Error(e);
                throw;
            }
        }

        public int GetDataCount()
        {
            Log.Instance.Debug("");
            try
            {
                // A virtual scanner always reports 0 without querying the device.
                return Scanner.IsVirtual() ? 0 : Scanner.DataCount;
            }
            catch (Exception e)
            {
                Log.Instance.Error(e);
                throw;
            }
        }

        public void ClearInput()
        {
            Log.Instance.Debug("");
            try
            {
                // Same pattern: a false result becomes an OposDeviceException, which is logged and
                // rethrown.
                if (!Scanner.ClearInput())
                    throw new OposDeviceException(Scanner);
            }
            catch (Exception e)
            {
                Log.Instance.Error(e);
                throw;
            }
        }
    }
}
