/*
 * Holds the receipt of one terminal reply as string properties, one for each printed field,
 * running from header and address through card, authorization and transaction data to footer,
 * result text and currency-conversion lines. It is the type of SytaRenResponse.ReceiptObject.
 * Every property is a string auto-property with a null default, so a field the reply lacks stays
 * null rather than empty, and numeric fields such as Amount or STAN stay as text for the caller to
 * parse.
 */
namespace MelveDex.Plugin.SytaRen.Standard
{
    /// <summary>
    /// The receipt fields of a terminal reply. (Missing from the plug-in's folder; written from ProcessResponse.)
    /// </summary>
    internal class Receipt
    {
        public string OperationType { get; set; }
        public string MOD { get; set; }
        public string Currency { get; set; }
        public string Date { get; set; }
        public string Time { get; set; }
        public string ReceiptHeader { get; set; }
        public string ReceiptAddressLine1 { get; set; }
        public string SignatureVerificationIndicator { get; set; }
        public string CardType { get; set; }
        public string MerchantNumber { get; set; }
        public string AIIC { get; set; }
        public string TML { get; set; }
        public string STAN { get; set; }
        public string BC { get; set; }
        public string AUT { get; set; }
        public string OPER { get; set; }
        public string AuthResponseCode { get; set; }
        public string ActionCode { get; set; }
        /// <summary>
        /// Kept exactly as it is given; this class applies no masking or formatting.
        /// </summary>
        public string PAN { get; set; }
        public string PANSequenceNumber { get; set; }
        public string ApplicationID { get; set; }
        public string ApplicationPreferredName { get; set; }
        public string ATC { get; set; }
        public string TCC { get; set; }
        public string TT { get; set; }
        public string TrCC { get; set; }
        public string UN { get; set; }
        public string TVR { get; set; }
        public string TC { get; set; }
        public string IAD { get; set; }
        public string AAC { get; set; }
        public string ReceiptFooter { get; set; }
        public string CourtesyMessage { get; set; }
        public string ResultText { get; set; }
        public string VerificationMethod { get; set; }
        /// <summary>
        /// Text, not a number; in code it has no link to LocalAmountAndCurrency or
        /// TransactionCurrencyAndAmount.
        /// </summary>
        public string Amount { get; set; }
        public string LocalAmountAndCurrency { get; set; }
        public string ExchangeRate { get; set; }
        public string MarkUpOnExchangeRate { get; set; }
        public string TransactionCurrencyAndAmount { get; set; }
        public string TermsAndConditions { get; set; }
    }
}
