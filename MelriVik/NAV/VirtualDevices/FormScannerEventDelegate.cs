/*
 * Declares a callback type whose handlers receive a device ID string and scan data.
 */
namespace MelriVik.NAV.VirtualDevices
{
    public delegate void FormScannerEventDelegate(string deviceID, string scanData);
}
