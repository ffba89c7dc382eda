/*
 * Serializable key lock event data that adds a key position to the serial device fields. The
 * electronic key value is stored both as the base Data and in ElectronicKeyValue, which are two
 * independently settable copies.
 */
using System;

using System.Runtime.Serialization;

namespace MelriVik.NAV.Opos
{
    [DataContract]
    public class KeyLockEventArgs : SerialDeviceEventArgs
    {
        [DataMember]
        public Int32 KeyPosition {get; set;}

        [DataMember]
        public string ElectronicKeyValue { get; set; }

        public KeyLockEventArgs(string deviceID, string electronicKeyValue, int keyPosition)
            : base(deviceID, electronicKeyValue)
        {
            KeyPosition = keyPosition;
            ElectronicKeyValue = electronicKeyValue;
        }
    }
}
