/*
 * Three-character field tags of the terminal protocol. The first group names fields in requests
 * and the second names fields in replies. ResponseHandler compares each of these with the first
 * three characters of a received field, so a tag of any other length would never match. Only some
 * of these tags are read or written by the request and response handlers; the rest are named here
 * but not decoded.
 */
namespace MelveDex.Plugin.LanleNia.Standard
{
    internal class Tag
    {
        // Request
        public const string TransactionAmount = "001";
        public const string TenderType = "002";
        /// <summary>
        /// Differs from ClerkId (118) only in case. C# names are case-sensitive, so both constants
        /// exist side by side.
        /// </summary>
        public const string ClerkID = "003";
        /// <summary>
        /// RequestHandler adds the POS transaction id under this tag when UseUniquePOSId is set.
        /// </summary>
        public const string Invoice = "004";
        /// <summary>
        /// Carries the original EFT transaction id in void and completion requests.
        /// </summary>
        public const string AuthCode = "005";
        public const string CustomerReference = "010";
        public const string Reference = "011";
        public const string PAN = "012";
        public const string TransTypeClass = "013";
        public const string ReprintType = "050";
        public const string ParameterType = "051";

        // Response
        public const string TransactionType = "100";
        public const string TransactionStatus = "101";
        public const string Date = "102";
        public const string Time = "103";
        public const string Amount = "104";
        /// <summary>
        /// The tip and cashback tags are also written into purchase requests, where RequestHandler
        /// spells them as literals.
        /// </summary>
        public const string TipAmount = "105";
        public const string CashbackAmount = "106";
        public const string SurchargeAmount = "107";
        public const string TaxAmount = "108";
        /// <summary>
        /// Its value is read as cents: "1091234" gives 12.34.
        /// </summary>
        public const string TotalAmount = "109";
        public const string TransactionDataInvoice = "110";
        public const string PurchaseOrderId = "111";
        public const string ReferenceId = "112";
        public const string TransactionSequenceId = "113";
        public const string TableId = "114";
        public const string TicketId = "115";
        public const string ShipToPostal = "117";
        public const string ClerkId = "118";
        public const string ClerkName = "119";
        public const string DCCOptInFlag = "121";
        public const string DCCConversionRate = "122";
        /// <summary>
        /// Its value is looked up through CurrencyCodeService and replaces the currency taken from
        /// the request.
        /// </summary>
        public const string DCCCurrencyAlphaCode = "123";
        public const string DCCAmount = "124";
        public const string DCCTipAmount = "125";
        public const string DCCTotalAmount = "126";
        public const string OriginalAmount = "127";
        public const string OriginalTipAmount = "128";
        public const string OriginalCashbackAmount = "129";
        public const string OriginalSurchargeAmount = "130";
        public const string OriginalTaxAmount = "131";
        public const string OriginalTotalAmount = "132";
        public const string OriginalTransactionType = "134";
        public const string NumberOfCustomers = "135";
        /// <summary>
        /// Same digits as TransactionStatus.InvalidECRParameter. A bare "300" field is read as that
        /// status, while "300" followed by a value is read as a card type.
        /// </summary>
        public const string CardType = "300";
        public const string CardDescription = "301";
        /// <summary>
        /// ResponseHandler stores this value as the card number.
        /// </summary>
        public const string AccountNumber = "302";
        public const string Language = "303";
        public const string Name = "304";
        public const string AccountType = "305";
        public const string CardEntryMode = "306";
        public const string CustomerNumber = "307";
        public const string EMVAID = "308";
        public const string EMVTVR = "309";
        public const string EMVTSI = "310";
        public const string EMVAppLabel = "311";
        public const string CVMResult = "312";
        public const string CardNotPresent = "313";
        public const string AmountDuePaymentType = "314";
        public const string CustomerId = "315";
        public const string EMVTC = "316";
        /// <summary>
        /// Becomes the response's EFTTransactionId.
        /// </summary>
        public const string AuthId = "400";
        public const string ResponseCode = "401";
        /// <summary>
        /// Becomes the response's EftMessage.
        /// </summary>
        public const string ResponseText = "402";
        public const string ResponseISOCode = "403";
        public const string RetrievalReferenceId = "404";
        public const string AmountDue = "405";
        public const string TraceId = "406";
        public const string AVSResult = "407";
        public const string CVVResult = "408";
        public const string CashOutAmount = "411";
        public const string TransactionReferenceId = "412";
        /// <summary>
        /// Batch fields are not decoded by CreateResponse; CreateReportResponse prints them like
        /// any other field, as tag:value.
        /// </summary>
        public const string BatchNumber = "500";
        public const string BatchTotalBalanceFlag = "501";
        public const string BatchTotalAmount = "502";
    }
}
