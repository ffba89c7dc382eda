namespace MelriVik.NAV
{
    using System;
    using Opos;
    using Opos.Properties;
    using Opos.Objects;

    /// <summary>
    /// Config for a key lock. It has no settings of its own beyond those of DeviceConfig, so only
    /// the shared fields take part in equality.
    /// </summary>
    [Serializable]
    public class KeyLockConfig : DeviceConfig, IEquatable<KeyLockConfig>
    {
        protected override string DefaultImplDLL { get { return Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) + @"\MelriVik\LSHardwareStation\Devices\OPOS\LSOposKeylock.dll"; } }
        protected override string DefaultImplType { get { return "MelriVik.NAV.Opos.Keylock"; } }

        /// <summary>
        /// Provides access to keyboard driven keylock devices that are managed by an OPOS Service Object that uses
        /// the OPOSKeylock Level 2 and lower Interface Control.
        /// Keyboard driven keylocks are not able to generate StatusUpdateEvent events.
        /// Keyboard driven keylocks do support same level of key positions, and usually supports MPOS type i.e.
        /// LOCK, NORM and SUPR.
        /// </summary>
        public KeyLockConfig()
        {
            Clear();
        }

        public override void Clear()
        {
            base.Clear();
            // DeviceTypeToConfigType maps both KeyLock and AuthenticationDevice to this class.
            // Clear stores AuthenticationDevice, whereas StringToDeviceType turns "keylock" into
            // KeyLock.
            DeviceType = DeviceTypes.AuthenticationDevice;
        }

        #region Implementation of IEquatable<KeylockConfig>
        public bool Equals(KeyLockConfig other)
        {
            if(other == null)
            {
                return false;
            }

            // Only the fields that DeviceConfig.Equals compares are checked here.
            return base.Equals(other);
        }
        #endregion
    }

}
