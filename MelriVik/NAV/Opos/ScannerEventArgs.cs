/*
 * Immutable record of one scan, holding the data count, label, data type and raw data, all set
 * once in the constructor.
 */
using System;

namespace MelriVik.NAV.Opos
{
    public class ScannerEventArgs : EventArgs
    {
        public int DataCount { get; }
        public string ScanDataLabel { get; }
        public int ScanDataType { get; }
        public string ScanData { get; }

        public ScannerEventArgs(int dataCount, string scanDataLabel, int scanDataType, string scanData)
        {
            DataCount = dataCount;
            ScanDataLabel = scanDataLabel;
            ScanDataType = scanDataType;
            ScanData = scanData;
        }
    }
}
