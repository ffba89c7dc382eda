/*
 * Holds the numeric tags that label fields in the terminal's tag=value messages, such as "2" for
 * the transaction type and "99" for the end-of-message marker.
 */
namespace MelveDex.Plugin.Worldpay.Standard.WorldpayResponse
{
    internal class Keys
    {
        //hent data fra
        //C:\YESEFT\IPT420ExtIntMessages.pdf        
        public const string POSEntryMode = "1";
        /// <summary>
        /// The tags are strings so they can be joined straight onto message text. For example,
        /// WPResponse's TokenSale "2=12" is this tag with the value 12, and its EndOfMessage "99=0"
        /// uses tag 99.
        /// </summary>
        public const string TransactionType = "2";
        public const string AuthorizationStatus = "3";
        public const string AuthorisationCode = "4";
        public const string MaskedCardNumber = "5";
        public const string CardDataElementApplicationLabel = "6";
        public const string MerchantId = "12";
        public const string TerminalId = "13";
        public const string CardVerificationMethod = "14";
        public const string TotalSaleAmount = "18";
        public const string TotalRefundAmount = "19";
        public const string EFTTransactionId = "28";
        public const string CardExpiryDate = "37";
        public const string TotalAmount = "38";
        public const string CashbackAmount = "39";
        public const string GratuityAmount = "40";
        public const string BatchReport = "48";
        public const string CardIssuerCode = "60";
        public const string TokenReference = "61";
        public const string CurrencyCode = "82";
        public const string TransactionId = "98";
        public const string EndOfMessage = "99";
    }
}
