using System;

using MelriVik.NAV.Opos;

namespace MelriVik.NAV.HWST
{
    public class MockScanner : MockDevice, IScanner
    {
        public event EventHandler<ScannerEventArgs> OnDataEvent;
        public int DataCount { get; }
        public string ScanDataLabel { get; }
        public int ScanDataType { get; }
        public string ScanData { get; }
        public bool UseAutoDisable { get; set; }
        public int ScanDataLabelStartIndex { get; set; }

        /// <summary>
        /// Throws, so enabling the scanner fails in any test that calls it.
        /// </summary>
        public bool EnableForScan()
        {
            throw new NotImplementedException();
        }

        public bool DisableForScan()
        {
            throw new NotImplementedException();
        }

        public bool ClearInput()
        {
            throw new NotImplementedException();
        }
    }
}
