/*
 * Holds the batch close result: BatchResponse wraps one receipt, and that receipt carries the
 * batch identifiers plus host-side and device-side figures per transaction category. The figures
 * are plain strings, so no type conversion, range check or default value is applied to them here.
 */
namespace MelveDex.Plugin.Moneris.Standard.Model.Response
{
    /// <summary>
    /// Wrapper with a single Receipt property for batch responses.
    /// </summary>
    public class BatchResponse
    {
        public BatchResponseReceipt Receipt { get; set; }
    }
    /// <summary>
    /// Batch totals as the terminal reports them; counts and totals are kept as text for the
    /// report lines.
    /// </summary>
    public class BatchResponseReceipt : MonerisBaseResponseReceipt
    {
        /// <summary>
        /// Date and time are kept as separate strings with no parsing or format enforced.
        /// </summary>
        public string TransDate { get; set; }
        public string TransTime { get; set; }
        public string TerminalId { get; set; }
        public string BatchNumber { get; set; }
        /// <summary>
        /// Host-side categories each come as a Count and Total pair, except credit, which has only
        /// a count.
        /// </summary>
        public string HostPurchaseCount { get; set; }
        public string HostPurchaseTotal { get; set; }
        public string HostRefundCount { get; set; }
        public string HostRefundTotal { get; set; }
        public string HostCorrectionCount { get; set; }
        public string HostCorrectionTotal { get; set; }
        public string HostPaymentCount { get; set; }
        public string HostPaymentTotal { get; set; }
        public string HostPaymentCorrectionCount { get; set; }
        public string HostPaymentCorrectionTotal { get; set; }
        public string HostCreditCount { get; set; }
        /// <summary>
        /// Device-side properties mirror the host-side set name for name, with Host replaced by
        /// Device.
        /// </summary>
        public string DevicePurchaseCount { get; set; }
        public string DevicePurchaseTotal { get; set; }
        public string DeviceRefundCount { get; set; }
        public string DeviceRefundTotal { get; set; }
        public string DeviceCorrectionCount { get; set; }
        public string DeviceCorrectionTotal { get; set; }
        public string DevicePaymentCount { get; set; }
        public string DevicePaymentTotal { get; set; }
        public string DevicePaymentCorrectionCount { get; set; }
        public string DevicePaymentCorrectionTotal { get; set; }
        public string DeviceCreditCount { get; set; }
    }
}
