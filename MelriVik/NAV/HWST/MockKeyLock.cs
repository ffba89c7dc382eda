/*
 * Key lock test double in which KeyPosition, CapKeyLockType and ElectronicKeyValue are plain
 * stored values. Property access by key and waiting for a key position change both throw
 * NotImplementedException.
 */
using System;

namespace MelriVik.NAV.HWST
{
    public class MockKeyLock : MockDevice, Opos.IKeyLock
    {
        public int KeyPosition { get; set; }

        public int CapKeyLockType { get; set; }

        public string ElectronicKeyValue { get; set; }

        public event EventHandler<Opos.KeyLockEventArgs> OnDataEvent;

        public object GetProperty(string key)
        {
            throw new NotImplementedException();
        }

        public bool SetProperty(string key, object value)
        {
            throw new NotImplementedException();
        }

        public bool waitForKeyLockChange(int keyPosition, int timeout)
        {
            throw new NotImplementedException();
        }
    }
}
