/*
 * Three-letter message-type codes for the terminal protocol, plus enums of numbered keys for
 * purchase, refund and report transactions. EFT compares a stored transaction type against
 * PURCHASE, CASH and REFUND to decide how to replay a transaction.
 */
namespace MelveDex.Plugin.EFTPosNZ
{
    static class Constants
    {
        public const string PURCHASE = "PUR";
        public const string CASH = "CSH";
        public const string REFUND = "REF";
        public const string DISPLAY_PROMPT = "DSP";
        public const string SETTLEMENT_ENQUIRY = "ENQ";
        public const string SETTTLEMENT_CUTOVER = "SET";
        public const string TERMINAL_TOTALS = "TOL";
        public const string REPRINT = "REP";
        public const string LOGON = "LOG";
        public const string CANCEL = "CAN";
        public const string SIGNATURE_AUTH = "SIG";
        public const string ERROR = "ERR";
        public const string OPEN_TAB_STORE = "OTS";
        public const string OPEN_TAB_STORE_MANUAL_PAN = "OTM";
        public const string OPEN_TAB_RECALL = "OTR";
        public const string OPEN_TAB_DELETE = "OTD";
        public const string ASK = "ASK";
        public const string PRINT = "PRP";
        public const string POLL = "POL";

    }

    /// <summary>
    /// Explicit values leave gaps: PAN is 9, MerchantReceipt is set to 11, and CustomerReceipt and
    /// CardType follow as 12 and 13.
    /// </summary>
    public enum PurchaseTransactionKey
    {
        TransactionId,
        TransactionType,
        MerchantId,
        BaseAmount,
        CashbackAmount,
        Response,
        Display,
        PAN = 9,
        MerchantReceipt = 11,
        CustomerReceipt,
        CardType
    }

    public enum RefundTransactionKey
    {
        TransactionId,
        TransactionType,
        MerchantId,
        BaseAmount,
        Response,
        Display = 6,
        /// <summary>
        /// Display is 6 and PAN is 8, so Response keeps the implicit value 4 and no member takes 5
        /// or 7.
        /// </summary>
        PAN = 8,
        CardType = 12
    }

    public enum ReportTransactionKey
    {
        TransactionId,
        TransactionType,
        MerchantId,
        Response,
        Display,
        Receipt,
        ResponseCode
    }

}
