namespace MelriVik.NAV
{
    using System;
    using Opos;
    using Opos.Properties;
    using Opos.Objects;

    /// <summary>
    /// Provides access to scales that are managed by an OPOS Service Object that uses
    /// the OPOSScale Level 2 Control Interface.
    /// </summary>
    public class ScaleConfig : DeviceConfig, IEquatable<ScaleConfig>
    {
        /// <summary>
        /// Config for a scale, with a weight read timeout and a unit for the virtual scale.
        /// </summary>
        protected override string DefaultImplDLL { get { return Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) + @"\MelriVik\LSHardwareStation\Devices\OPOS\LSOposScale.dll"; } }
        protected override string DefaultImplType { get { return "MelriVik.NAV.Opos.Scale"; } }

        /// <summary>
        /// This constructor creates a new instance of a Scale attached to
        /// an external class.
        /// </summary>
        public ScaleConfig()
        {
            Clear();
        }

        public int ReadWeightTimeoutSeconds { get; set; }

        /// <summary>
        /// Unit Type of virtual scale should be 3 = pounds or 6 = kilogram
        /// </summary>
        public int VirtualScaleUnit { get; set; }

        public override void Clear()
        {
            base.Clear();
            DeviceType = DeviceTypes.Scale;
            ReadWeightTimeoutSeconds = 30;
            // A unit of 0 is neither of the values named in the property's summary (3 or 6).
            VirtualScaleUnit = 0;
        }


        #region Implementation of IEquatable<ScaleConfig>
        public bool Equals(ScaleConfig other)
        {
            if(other == null)
            {
                return false;
            }

            // Both scale properties must match, as well as the base fields.
            return
                ReadWeightTimeoutSeconds == other.ReadWeightTimeoutSeconds &&
                VirtualScaleUnit == other.VirtualScaleUnit &&
                base.Equals(other);
        }
        #endregion
    }

}
