/*
 * Holds scanner settings: an auto-disable switch and a start index into scan data. Clear resets
 * them to defaults after the shared device reset. Equals compares them field by field, plus the
 * base check.
 */
namespace MelriVik.NAV
{
    using System;
    using Opos;
    using Opos.Properties;
    using Opos.Objects;

    [Serializable]
    public class ScannerConfig : DeviceConfig, IEquatable<ScannerConfig> 
    {
        protected override string DefaultImplDLL { get { return Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) + @"\MelriVik\LSHardwareStation\Devices\OPOS\LSOposScanner.dll"; } }
        protected override string DefaultImplType { get { return "MelriVik.NAV.Opos.Scanner"; } }
        /// <summary>
        /// Constructor
        /// </summary>
        public ScannerConfig()
        {
            Clear();
        }
        public bool ScannerAutoDisable;
        /// <summary>
        /// Starting offset into scanned data. It defaults to 0 and is not range-checked here.
        /// </summary>
        public int ScannerScanDataStartIndex;  

        /// <summary>
        /// Sets the options for the scanner device
        /// </summary>
        public override void Clear()
        {
            // Called first so that the Scanner device type assigned next replaces the None set by
            // the base reset.
            base.Clear();
            DeviceType = DeviceTypes.Scanner;
            ScannerAutoDisable = false;       
            ScannerScanDataStartIndex = 0;
        }

        #region Implementation of IEquatable<ScannerConfig>
        public bool Equals(ScannerConfig other)
        {
            if(other == null)
            {
                return false;
            }

            return
                ScannerAutoDisable == other.ScannerAutoDisable &&
                ScannerScanDataStartIndex == other.ScannerScanDataStartIndex && 
                base.Equals(other);
        }
        #endregion
    }
}
