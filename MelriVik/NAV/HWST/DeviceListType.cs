/*
 * Lists three kinds of device list with fixed values: device drivers, Windows printers and serial
 * devices.
 */
using MelriVik.NAV.Opos;

namespace MelriVik.NAV.HWST
{
    public enum DeviceListType
    {
        DeviceDrivers = 0,
        WindowsPrinters = 1,
        SerialDevices = 2
    }
}
