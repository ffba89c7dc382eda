namespace MelriVik.NAV
{
    using System.Collections.Generic;
    using System;
    using System.Linq;
    using Opos;
    using Opos.Properties;
    using Opos.Objects;

    /// <summary>
    /// Holds the configuration parameters for the EFT (credit card) device
    /// </summary>
    [Serializable]
    public class EFTConfig : DeviceConfig, ICloneable<EFTConfig>, ICloneable
    {
        protected override string DefaultImplDLL { get { return Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) + @"\MelriVik\LSHardwareStation\Devices\MelveDex\MelveDex.dll"; } }
        protected override string DefaultImplType { get { return "MelriVik.NAV.Opos.MelveDex"; } }

        public EFTType Type;

        /// <summary>
        /// One or more settings to be passed to a custom implementation of the
        /// EFT config. Makes it possible to implement an EFT solution with less
        /// pain and more gain.
        ///
        /// Each setting has a value, an optional default value and a boolean flag
        /// indicating if the value is required before initializing the Config. The
        /// boolean field is checked when the Ready method is triggered of the device.
        ///
        /// The Settings list is serialized when the Config class is serialized, and
        /// is public data that can be accessed by merchants. For EFT solutions that
        /// are not specified in the Specification, a provider should always allow
        /// the Device instance to be configured with settings.
        /// </summary>
        public List<Setting> Settings;

        /// <summary>
        /// Empty constructor
        /// </summary>
        public EFTConfig()
        {
            Clear();
        }

        /// <summary>
        /// The -1 initializer is always overwritten with 0 by Clear, which the constructor calls.
        /// </summary>
        public int PaymentProvider = -1;

        public override void Clear()
        {
            base.Clear();

            DeviceType = DeviceTypes.EFT;
            PaymentProvider = 0;

            // Clear replaces the list, so any settings added earlier are dropped.
            Settings = new List<Setting>();
        }

        /// <summary>
        /// Default constructor for the type of eft.
        /// </summary>
        /// <param name="type">Type of EFT device. Can be either MelveDex or custom</param>
        /// <param name="settings">Settings to be used when passing information around between the MelveDex adapter and a custom device</param>
        public EFTConfig(EFTType type, List<Setting> settings = null) : this()
        {
            Type = type;
            // If a list is passed, it is stored as is, not copied, so the caller and this config
            // share it.
            Settings = settings ?? new List<Setting>(0);
        }

        #region Enums
        public enum EFTType
        {
            MelveDex,
            Custom
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Adds a setting to the config
        /// </summary>
        /// <param name="setting">Setting object</param>
        public void AddSetting(Setting setting)
        {
            // The list is created lazily here because a deserialized or assigned config may hold
            // null.
            if (Settings == null)
            {
                Settings = new List<Setting>();
            }

            // A null setting is ignored, but the list is still created first.
            if(setting == null)
            {
                return;
            }

            Settings.Add(setting);
        }

        /// <summary>
        /// Gets the entire list of settings.
        /// </summary>
        /// <returns>A list of "Setting" settings from the wizard (Class)</returns>
        public List<Setting> GetSettings()
        {
            // This returns the stored list itself, so changes made by the caller affect this
            // config.
            return Settings;
        }

        /// <summary>
        /// Gets a single setting
        /// </summary>
        /// <param name="key">The key of the setting</param>
        /// <returns>The Setting</returns>
        public Setting GetSetting(string key)
        {
            // This throws if there is no setting with the key or more than one. It also throws if
            // Settings is null.
            return Settings.Single(s => s.Key == key);
        }

        #endregion

        #region ICloneable<EFTConfig> Members

        public EFTConfig Clone()
        {

            // Each Setting is copied, but the copies still share the original Options list and any
            // reference-type Value objects.
            var newSettings = Settings == null ? new List<Setting>() : Settings.Select(setting => new Setting
                                                                                                     {
                                                                                                         DefaultValue = setting.DefaultValue,
                                                                                                         Description = setting.Description,
                                                                                                         IsReadOnly = setting.IsReadOnly,
                                                                                                         Key = setting.Key,
                                                                                                         Options = setting.Options,
                                                                                                         SensitiveData = setting.SensitiveData,
                                                                                                         Required = setting.Required,
                                                                                                         Type = setting.Type,
                                                                                                         Value = setting.Value
                                                                                                     }).ToList();

            
            // The copy leaves out Virtual's siblings DeviceLockTimeoutMs and DisableLock, so those
            // take their Clear defaults in the clone.
            return new EFTConfig
               {
                   ClaimTimeoutSec = ClaimTimeoutSec,
                   DeviceID = DeviceID,
                   DeviceImplDLL = DeviceImplDLL,
                   DeviceName = DeviceName,
                   DeviceImplType = DeviceImplType,
                   DeviceType = DeviceType,
                   IgnoreDevice = IgnoreDevice,
                   PaymentProvider = PaymentProvider,
                   PropertiesProfile = PropertiesProfile,
                   Settings =  newSettings,
                   Type = Type,
                   Virtual = Virtual,
                   ShareDevice = ShareDevice
               };
        }

        #endregion

        #region ICloneable Members

        object ICloneable.Clone()
        {
            return Clone();
        }

        #endregion
    }
}
