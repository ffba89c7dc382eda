namespace MelriVik.NAV
{
    using System;
    using Opos;
    using Opos.Properties;
    using Opos.Objects;

    /// <summary>
    /// The main objecgt that must be extended in order to initialize
    /// a class that can hold configuration objects to pass along to
    /// the various areas of the OPOS system.
    /// </summary>
    [Serializable]
    public abstract class DeviceConfig : Config, IEquatable<DeviceConfig>
    {
        /// <summary>
        /// DeviceConfig is the shared base of every device config. Each subclass supplies the
        /// default DLL and type names.
        /// </summary>
        public DeviceTypes DeviceType;
        public string DeviceID;
        public bool Virtual;
        public string DeviceName;
        public int ClaimTimeoutSec;
        public string DeviceImplDLL;
        public string DeviceImplType;
        public bool ShareDevice;
        public bool IgnoreDevice;
        public string PropertiesProfile;
        public int DeviceLockTimeoutMs;
        public bool DisableLock;

        protected abstract string DefaultImplDLL { get; }
        protected abstract string DefaultImplType { get; }

        /// <summary>
        /// Base class for holding config objects
        /// </summary>
        public DeviceConfig()
        {
            // This is a virtual call from the constructor, so a subclass override runs before the
            // subclass's own field initializers and constructor body.
            Clear();
        }

        /// <summary>
        /// This flag is used in the config helper to determine if a device should be added to the deviceslist
        /// </summary>
        public virtual bool Empty()
        {
            // Only DeviceType decides emptiness. A freshly cleared subclass is never empty,
            // because its Clear sets its own kind.
            return DeviceType == DeviceTypes.None;
        }

        /// <summary>
        /// Clears the data
        /// </summary>
        public virtual void Clear()
        {
            // default Device configuration
            DeviceType = DeviceTypes.None;  
            DeviceID = "";                  
            Virtual = false;                
            DeviceName = "";                
            ClaimTimeoutSec = 3;            
            DeviceImplDLL = "";             
            DeviceImplType = "";            
            ShareDevice = false;            
            IgnoreDevice = false;           
            PropertiesProfile = "";         
            DeviceLockTimeoutMs = 5000;     
            DisableLock = false;

            // These overwrite the blank values above with the subclass defaults. The subclass
            // getters run during base construction, so they must not depend on state that is not
            // yet set.
            DeviceImplDLL = DefaultImplDLL; 
            DeviceImplType = DefaultImplType;
            
            // This clears PropertiesProfile a second time, with the same effect as the line above.
            PropertiesProfile = "";
        }

        /// <summary>
        /// The default implementation DLL.
        /// </summary>
        public void SetDefaultImplDLL()
        {
            DeviceImplDLL = DefaultImplDLL;
        }

        /// <summary>
        /// The default implementation type.
        /// </summary>
        public void SetDefaultImplType()
        {
            DeviceImplType = DefaultImplType;
        }


        #region Implementation of IEquatable<DeviceConfig>
        public bool Equals(DeviceConfig other)
        {
            if(other == null)
            {
                return false;
            }
            // Only ShareDevice and PropertiesProfile are compared. DeviceID, DeviceName, the DLL,
            // the timeouts and the other flags do not affect equality.
            return
                ShareDevice == other.ShareDevice &&
                PropertiesProfile == other.PropertiesProfile;
        }
        #endregion
    }
}
