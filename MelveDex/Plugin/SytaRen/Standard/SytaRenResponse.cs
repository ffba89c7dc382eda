/*
 * Holds one terminal reply split into string properties, one per field, each null until set. The
 * receipt appears twice, as the string Receipt and as a Receipt object in ReceiptObject, and
 * nothing here keeps the two in step.
 */
namespace MelveDex.Plugin.SytaRen.Standard
{
    /// <summary>
    /// A terminal reply split into its fields. (Missing from the plug-in's folder; written from ProcessResponse.)
    /// </summary>
    internal class SytaRenResponse
    {
        public string TerminalID { get; set; }
        public string Amount { get; set; }
        public string Result { get; set; }
        public string DescriptiveInformation { get; set; }
        public string AcquirerCode { get; set; }
        public string Receipt { get; set; }
        public string BlankField { get; set; }
        public string Token { get; set; }
        public string CardData { get; set; }
        public string TransactionType { get; set; }
        public string AuthorizationCode { get; set; }
        public string HostDateTime { get; set; }
        public string AcquirerID { get; set; }
        public string Stan { get; set; }
        public string HostProgressiveNumber { get; set; }
        public string ActionCode { get; set; }
        public string ConversionRate { get; set; }
        public string TransactionCurrencyCode { get; set; }
        public string Transaction { get; set; }
        public string AmountRightAligned { get; set; }
        public string DecimalDigits { get; set; }
        public string ReferralMerchantNumber { get; set; }
        public string ReferralTelephoneNumber { get; set; }

        /// <summary>
        /// In this position the name Receipt means the Receipt class, because a type position
        /// ignores the string property of the same name.
        /// </summary>
        public Receipt ReceiptObject { get; set; }
    }
}
