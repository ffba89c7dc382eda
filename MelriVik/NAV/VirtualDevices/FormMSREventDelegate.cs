/*
 * Declares a callback type whose handlers receive three separate strings of track data.
 */
namespace MelriVik.NAV.VirtualDevices
{
    public delegate void FormMSREventDelegate(string track1data, string track2data, string track3data);
}
