/*
 * Builds the JSON body for a terminal transaction. The single Request field wraps the child object
 * that carries every transaction option. Null members are dropped from the output, so one class
 * can serve purchases, refunds, reprints and settlements with only the relevant keys present. The
 * purchase analysis block nests as a sub-object under the same rule.
 */
using Newtonsoft.Json;

namespace MelveDex.Plugin.Linkly.Cloud.Model.Request
{
    public class TransactionRequest
    {
        #region properties
        /// <summary>
        /// This is a public field with no attribute, so Newtonsoft.Json writes it under its own
        /// name, "Request", as the top-level key.
        /// </summary>
        public TransactionChildRequest Request;
        #endregion
    }

    public class TransactionChildRequest
    {
        #region properties
        /// <summary>
        /// Merchant is the only member without NullValueHandling.Ignore, so a null merchant is
        /// still written as "Merchant": null. Every other member is omitted when null.
        /// </summary>
        [JsonProperty("Merchant")]
        public string Merchant { get; set; }
        [JsonProperty("TxnType", NullValueHandling = NullValueHandling.Ignore)]
        public string TxnType { get; set; }
        /// <summary>
        /// Amounts are sent as strings, so the caller chooses their format before serialization.
        /// </summary>
        [JsonProperty("AmtPurchase", NullValueHandling = NullValueHandling.Ignore)]
        public string AmtPurchase { get; set; }
        [JsonProperty("AmtCash", NullValueHandling = NullValueHandling.Ignore)]
        public string AmtCash { get; set; }
        [JsonProperty("TxnRef", NullValueHandling = NullValueHandling.Ignore)]
        public string TxnRef { get; set; }
        [JsonProperty("Application", NullValueHandling = NullValueHandling.Ignore)]
        public string Application { get; set; }
        [JsonProperty("CurrencyCode", NullValueHandling = NullValueHandling.Ignore)]
        public string CurrencyCode { get; set; }
        [JsonProperty("CutReceipt", NullValueHandling = NullValueHandling.Ignore)]
        public string CutReceipt { get; set; }
        [JsonProperty("ReceiptAutoPrint", NullValueHandling = NullValueHandling.Ignore)]
        public string ReceiptAutoPrint { get; set; }
        [JsonProperty("ReprintType", NullValueHandling = NullValueHandling.Ignore)]
        public string ReprintType { get; set; }
        [JsonProperty("OriginalTxnRef", NullValueHandling = NullValueHandling.Ignore)]
        public string OriginalTxnRef { get; set; }
        /// <summary>
        /// Because the type is a nullable bool, leaving it unset omits the key entirely, while an
        /// explicit false is still sent.
        /// </summary>
        [JsonProperty("EnableTip", NullValueHandling = NullValueHandling.Ignore)]
        public bool? EnableTip { get; set; }
        [JsonProperty("SettlementType", NullValueHandling = NullValueHandling.Ignore)]
        public string SettlementType { get; set; }
        [JsonProperty("PurchaseAnalysisData", NullValueHandling = NullValueHandling.Ignore)]
        public PurchaseAnalysisData PurchaseAnalysisData { get; set; }
        #endregion
    }

    /// <summary>
    /// This class is separate from the response-side PurchaseAnalysisData in the Response
    /// namespace, which has different members.
    /// </summary>
    public class PurchaseAnalysisData
    {
        [JsonProperty("PLB", NullValueHandling = NullValueHandling.Ignore)]
        public string PLB { get; set; }
        [JsonProperty("RFN", NullValueHandling = NullValueHandling.Ignore)]
        public string RFN { get; set; }
        [JsonProperty("PAT", NullValueHandling = NullValueHandling.Ignore)]
        public string PAT { get; set; }
    }
}
