/*
 * Declares the shapes that Newtonsoft.Json deserializes from the service's pairing, token,
 * transaction, reprint and settlement replies. Each transaction-style reply is an envelope that
 * holds a session id, a response type and a child Response object with the actual result. No
 * JsonProperty attributes are used, so JSON keys bind to properties by name. ResponseConstructor
 * reads LinklyTransResponse and SettlementResponse and maps them into domain objects.
 */
namespace MelveDex.Plugin.Linkly.Cloud.Model.Response
{
    public class PairResponse
    {
        public string Secret { get; set; }
    }

    public class TokenResponse
    {
        public string Token { get; set; }
        /// <summary>
        /// The expiry is held as a string, so any arithmetic on it needs parsing first.
        /// </summary>
        public string ExpirySeconds { get; set; }
    }

    public class LinklyTransResponse
    {
        public string SessionId { get; set; }
        public string ResponseType { get; set; }
        public TransChildResponse Response { get; set; }
    }

    /// <summary>
    /// Every int member defaults to 0 when its key is absent, so a missing amount cannot be told
    /// apart from a zero amount.
    /// </summary>
    public class TransChildResponse    {
        public string TxnType { get; set; }
        public string Merchant { get; set; }
        public string CardType { get; set; }
        public string CardName { get; set; }
        public string RRN { get; set; }
        public string DateSettlement { get; set; }
        /// <summary>
        /// The amount fields are in cents; ResponseConstructor divides each one by 100 before
        /// parsing. For example, 1250 becomes "12.5".
        /// </summary>
        public int AmtCash { get; set; }
        public int AmtPurchase { get; set; }
        public int AmtTip { get; set; }
        public int AuthCode { get; set; }
        public string TxnRef { get; set; }
        public string Pan { get; set; }
        public string DateExpiry { get; set; }
        public string Track2 { get; set; }
        public string AccountType { get; set; }
        public TransChildRespTxnFlags TxnFlags { get; set; }
        public bool BalanceReceived { get; set; }
        public int AvailableBalance { get; set; }
        public int ClearedFundsBalance { get; set; }
        public bool Success { get; set; }
        public string ResponseCode { get; set; }
        public string ResponseText { get; set; }
        public string Date { get; set; }
        public string Catid { get; set; }
        public string Caid { get; set; }
        /// <summary>
        /// Stan is an int here but is written back as a string into LinklyAdditionalIds.
        /// </summary>
        public int Stan { get; set; }
        public PurchaseAnalysisData PurchaseAnalysisData { get; set; }
        /// <summary>
        /// Each element is one printed receipt; its Type code picks the customer or the merchant
        /// slot in ResponseConstructor.
        /// </summary>
        public Receipts[] Receipts { get; set; }
        
    }

    public class TransChildRespTxnFlags
    {
        public string Offline { get; set; }
        public string ReceiptPrinted { get; set; }
        public string CardEntry { get; set; }
        public string CommsMethod { get; set; }
        public string Currency { get; set; }
        public string CurrencyCode { get; set; }
        public string PayPass { get; set; }
        public string UndefinedFlag6 { get; set; }
        public string UndefinedFlag7 { get; set; }
    }

    /// <summary>
    /// This is distinct from the request-side PurchaseAnalysisData even though the name is the
    /// same.
    /// </summary>
    public class PurchaseAnalysisData
    {
        public string RFN { get; set; }
        public string REF { get; set; }
        public string HRC { get; set; }
        public string HRT { get; set; }
        /// <summary>
        /// SUR is the surcharge in cents. It is added into the transaction total and is also
        /// reported on its own.
        /// </summary>
        public int SUR { get; set; }
        public int AMT { get; set; }
    }

    public class Receipts
    {
        public string Type { get; set; }
        /// <summary>
        /// Each string becomes one ReceiptLine, in the same order.
        /// </summary>
        public string[] ReceiptText { get; set; }
        public string IsPrePrint { get; set; }
    }

    public class ReprintResponse
    {
        public string SessionId { get; set; }
        public string ResponseType { get; set; }
        public ReprintChildResponse Response { get; set; }
    }

    public class ReprintChildResponse
    {
        public string Merchant { get; set; }
        public string[] ReceiptText { get; set; }
        /// <summary>
        /// Success is a string here, whereas in SettlementChildResponse it is a bool.
        /// </summary>
        public string Success { get; set; }
        public string ResponseCode { get; set; }
        public string ResponseText { get; set; }
    }

    public class SettlementResponse
    {
        public string SessionId { get; set; }
        public string ResponseType { get; set; }
        public SettlementChildResponse Response { get; set; }
    }

    public class SettlementChildResponse
    {
        public string Merchant { get; set; }
        public string SettlementData { get; set; }
        public bool Success { get; set; }
        public string ResponseCode { get; set; }
        public string ResponseText { get; set; }
    }
}
