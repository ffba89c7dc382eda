/*
 * Declares an empty internal class with no state or behaviour.
 */
namespace MelriVik.NAV.Opos
{
    class LSDeviceManager
    {
    }
}
