/*
 * Holds line display settings (character set, binary conversion and sharing text) on top of the
 * shared device fields. Clear resets them to defaults, and both the base constructor and this
 * constructor run it. Equals compares them field by field.
 */
namespace MelriVik.NAV
{
    using System;
    using Opos;
    using Opos.Properties;
    using Opos.Objects;

    [Serializable]
    public class DisplayConfig : DeviceConfig, IEquatable<DisplayConfig>
    {
        public int DisplayCharacterSet;
        public string DisplayBinConversion;
        public string DisplaySharing;

        /// <summary>
        /// Constructor
        /// Hold the display configuration 
        /// </summary>
        public DisplayConfig()
        {
            // The base constructor has already called the overridden Clear, so the defaults are
            // applied a second time here. This is harmless because Clear only assigns values.
            Clear();
        }
        protected override string DefaultImplDLL { get { return Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) + @"\MelriVik\LSHardwareStation\Devices\OPOS\LSOposDisplay.dll"; } }
        protected override string DefaultImplType { get { return "MelriVik.NAV.Opos.Display"; } }

        public override void Clear()
        {
            // The base reset runs first so that the LineDisplay type set below is not overwritten
            // back to None.
            base.Clear();

            DeviceType = DeviceTypes.LineDisplay;
            DisplayCharacterSet = 0;
            DisplayBinConversion = "";
            DisplaySharing = "";
        }

        #region Implementation of IEquatable<DisplayConfig>
        public bool Equals(DisplayConfig other)
        {
            if(other == null)
            {
                return false;
            }

            return
                DisplayCharacterSet == other.DisplayCharacterSet &&
                DisplayBinConversion == other.DisplayBinConversion &&
                DisplaySharing == other.DisplaySharing &&
                base.Equals(other);
        }
        #endregion
    }
}
