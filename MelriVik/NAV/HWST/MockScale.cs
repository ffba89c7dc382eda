using System;

using MelriVik.NAV.Opos;
using MelriVik.NAV.Opos.Objects;

namespace MelriVik.NAV.HWST
{
    public class MockScale : MockDevice, IScale
    {
        public bool CapDisplay { get; }

        public bool CapDisplayText { get; }

        public bool CapPriceCalculating { get; }

        public bool CapSatusUpdate { get; }

        public bool CapTareWeight { get; }

        public bool CapZeroScale { get; }

        public int MaxDisplayTextChars { get; }

        public int MaximumWeight { get; }

        /// <summary>
        /// Get-only, so it stays 0 whatever is set on UnitPrice or TareWeight; nothing here
        /// computes a price from them.
        /// </summary>
        public decimal SalesPrice { get; }

        public int TareWeight { get; set; }

        public decimal UnitPrice { get; set; }

        public int WeightUnit { get; }

        public bool ZeroValid { get; }

        public int ReadWeightTimeoutSeconds { get; set; }

        public int GetReadWeightTimeoutSeconds()
        {
            throw new NotImplementedException();
        }

        public bool ClearInput()
        {
            throw new NotImplementedException();
        }

        public bool DisplayText(string text)
        {
            throw new NotImplementedException();
        }

        public bool ReadWeight(out int weight, int timeout)
        {
            throw new NotImplementedException();
        }

        public WeightInfo ReadWeightEx(int timeout, WeightUnit weightUnit, string description, decimal unitPrice, int tareWeight)
        {
            throw new NotImplementedException();
        }

        public bool ZeroScale()
        {
            throw new NotImplementedException();
        }

        public WeightUnit AsWeightUnit(string weightUnit)
        {
            throw new NotImplementedException();
        }

        public object OposControlObject { get; }
    }
}
