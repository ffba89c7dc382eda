using Newtonsoft.Json;

namespace MelveDex.Plugin.Moneris.Standard.Model.Request
{

    /// <summary>
    /// Sale, refund, correction and pre-authorisation request, with order details in the nested
    /// body.
    /// </summary>
    public class MonerisTransRequest : MonerisBaseRequest
    {
        [JsonProperty("request")]
        public MonerisTransChildRequest Request { get; set; }
    }

    public class MonerisTransChildRequest
    {
        /// <summary>
        /// Order id and amount are always written, as JSON null when unset; the optional fields
        /// below are left out when null.
        /// </summary>
        [JsonProperty("orderId")]
        public string OrderId { get; set; }

        [JsonProperty("amount")]
        public string Amount { get; set; }

        /// <summary>
        /// This optional parameter indicates how the cardholder's card number was captured.
        /// </summary>
        [JsonProperty("entryMethod", NullValueHandling = NullValueHandling.Ignore)]
        public string EntryMethod { get; set; }

        /// <summary>
        /// Pass a value to uniquely identify a purchase correction request of a previous transaction.
        /// </summary>
        [JsonProperty("txnNumber", NullValueHandling = NullValueHandling.Ignore)]
        public string TxnNumber { get; set; }

        /// <summary>
        /// Omitted from the JSON when null, so requests without a tip setting send nothing for it.
        /// </summary>
        [JsonProperty("setTip", NullValueHandling = NullValueHandling.Ignore)]
        public string SetTip { get; set; }
    }
}
