/*
 * Holds one UK terminal receipt as plain strings, with no parsing or checks. Every value, amounts
 * and dates included, keeps the terminal's own text.
 */
namespace MelveDex.Plugin.Ixdara.UK.Standard.Communication.Constants
{
    /// <summary>
    /// The receipt XML that follows "XML=" in a receipt status message; one element per property.
    /// </summary>
    public class UKReceiptData
    {
        public string Reference { get; set; }
        /// <summary>
        /// Duplicate stays the element's raw text rather than a bool.
        /// </summary>
        public string Duplicate { get; set; }
        public string Header { get; set; }
        public string CardScheme { get; set; }
        public string PAN { get; set; }
        public string AppExp { get; set; }
        public string TxnType { get; set; }
        public string CaptureMethod { get; set; }
        public string CreditDebitMessage { get; set; }
        public string CurrencyAbbreviation { get; set; }
        /// <summary>
        /// Amount and Total stay text, so any sum has to parse them from the terminal's format.
        /// </summary>
        public string Amount { get; set; }
        public string Total { get; set; }
        public string CVM { get; set; }
        public string ReceiptType { get; set; }
        public string KeepText1 { get; set; }
        public string KeepText2 { get; set; }
        public string PTID { get; set; }
        public string MID { get; set; }
        public string TID { get; set; }
        /// <summary>
        /// The date and time as the terminal sends it; no format is assumed here.
        /// </summary>
        public string TxnDateTime { get; set; }
        public string EFTSN { get; set; }
        public string AccountOnFile { get; set; }
        public string TokenRegistrationResult { get; set; }
        public string TokenID { get; set; }
        public string AuthCode { get; set; }
        public string AID { get; set; }
        public string AppSeq { get; set; }
        public string Footer { get; set; }
    }
}
