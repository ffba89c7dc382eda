/*
 * Declares a callback type whose handlers receive one integer value, passed as data.
 */
namespace MelriVik.NAV.VirtualDevices
{
    public delegate void FormKeyLockEventDelegate(int data);
}
