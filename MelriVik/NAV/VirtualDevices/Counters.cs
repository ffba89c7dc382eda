namespace MelriVik.NAV.VirtualDevices
{
    /// <summary>
    /// The fiscal printer's document counters.
    /// </summary>
    public class Counters
    {
        /// <summary>
        /// Fiscal receipts ended since the printer started.
        /// </summary>
        public int FiscalRec { get; set; }
    }
}
