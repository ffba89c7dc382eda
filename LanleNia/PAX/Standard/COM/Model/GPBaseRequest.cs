/*
 * Defines the JSON body sent to the payment terminal. It is a flat set of string properties that
 * RequestHandler fills for each kind of operation and then serializes with Json.NET. Every
 * property uses NullValueHandling.Ignore, so any field a builder leaves unset is left out of the
 * JSON instead of being written as null.
 */
namespace LanleNia.PAX.Standard.COM.Model
{
    using Newtonsoft.Json;

    internal class GPBaseRequest
    {
        [JsonProperty(PropertyName = "merchant_id", NullValueHandling = NullValueHandling.Ignore)]
        public string MerchantId { get; set; }
        [JsonProperty(PropertyName = "merchant_key", NullValueHandling = NullValueHandling.Ignore)]
        public string MerchantKey { get; set; }
        [JsonProperty(PropertyName = "transaction_type", NullValueHandling = NullValueHandling.Ignore)]
        public string TransactionType { get; set; }
        /// <summary>
        /// Holds the total as a whole number of cents in text form, as produced by
        /// RequestHandler.ParseAmount; for example, 12.34 is sent as "1234".
        /// </summary>
        [JsonProperty(PropertyName = "amount", NullValueHandling = NullValueHandling.Ignore)]
        public string Amount { get; set; }
        [JsonProperty(PropertyName = "pos_transaction_id", NullValueHandling = NullValueHandling.Ignore)]
        public string PosTransactionId { get; set; }
        [JsonProperty(PropertyName = "subject", NullValueHandling = NullValueHandling.Ignore)]
        public string Subject { get; set; }
        [JsonProperty(PropertyName = "currency", NullValueHandling = NullValueHandling.Ignore)]
        public string Currency { get; set; }
        [JsonProperty(PropertyName = "reference_id", NullValueHandling = NullValueHandling.Ignore)]
        public string ReferenceId { get; set; }
        [JsonProperty(PropertyName = "identifier", NullValueHandling = NullValueHandling.Ignore)]
        public string Identifier { get; set; }
        /// <summary>
        /// Scope and Action are set only by the last-transaction inquiry builders, and only the
        /// print variant adds Action "print".
        /// </summary>
        [JsonProperty(PropertyName = "scope", NullValueHandling = NullValueHandling.Ignore)]
        public string Scope { get; set; }
        [JsonProperty(PropertyName = "action", NullValueHandling = NullValueHandling.Ignore)]
        public string Action { get; set; }
    }
}
