/*
 * Configuration for the dual display device, which adds no fields of its own. Clear only stamps
 * the DualDisplay device type, on top of the default implementation path and type that the shared
 * reset fills in.
 */
namespace MelriVik.NAV
{
    using System;
    using Opos;
    using Opos.Properties;
    using Opos.Objects;

    [Serializable]
    public class DualDisplayConfig : DeviceConfig, IEquatable<DualDisplayConfig>
    {
        protected override string DefaultImplDLL { get { return Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) + @"\MelriVik\LSHardwareStation\Devices\LSDualDisplay\LSDualDisplay.dll"; } }
        protected override string DefaultImplType { get { return "MelriVik.NAV.Opos.DualDisplay"; } }

        /// <summary>
        /// Holds the config values for the dual display device
        /// </summary>
        public DualDisplayConfig()
        {
            Clear();
        }

        public override void Clear()
        {
            base.Clear();

            DeviceType = DeviceTypes.DualDisplay;
        }

        #region Implementation of IEquatable<DualDisplayConfig>
        public bool Equals(DualDisplayConfig other)
        {
            if(other == null)
            {
                return false;
            }

            // With no fields of its own, equality reduces to the base check on ShareDevice and
            // PropertiesProfile.
            return base.Equals(other);
        }
        #endregion
    }

}
