/*
 * Describes the JSON the terminal returns, which ResponseHandler deserializes with Json.NET and
 * maps into a TransactionResponse. The top level carries the outcome as a string status code plus
 * an error message. The nested ProcessorResponseData carries card and payment details, and these
 * are read only when the status code maps to success. Every field is a string, so amounts and
 * codes are converted by the handler, not by the deserializer.
 */
namespace LanleNia.PAX.Standard.COM.Model
{
    using Newtonsoft.Json;

    internal class GPBaseResponse
    {
        /// <summary>
        /// Logged and used as the exception message when the status code maps to an error; it stays
        /// null if the reply leaves it out.
        /// </summary>
        [JsonProperty(PropertyName = "error_message", NullValueHandling = NullValueHandling.Ignore)]
        public string ErrorMessage { get; set; }
        [JsonProperty(PropertyName = "pos_transaction_id", NullValueHandling = NullValueHandling.Ignore)]
        public string PosTransactionId { get; set; }
        /// <summary>
        /// Read only on the success path. If the reply has no such object, the member access throws
        /// and ResponseHandler reports an unexpected error.
        /// </summary>
        [JsonProperty(PropertyName = "processor_response_data", NullValueHandling = NullValueHandling.Ignore)]
        public ProcessorResponseData ProcessorResponseData { get; set; }

        [JsonProperty(PropertyName = "processor_raw_data", NullValueHandling = NullValueHandling.Ignore)]
        public string ProcessorResponseRawData { get; set; }

        [JsonProperty(PropertyName = "status", NullValueHandling = NullValueHandling.Ignore)]
        public string Status { get; set; }
        /// <summary>
        /// Kept as text and compared against strings such as "200" and "409". A missing code stays
        /// null, which GetResultCode treats as success.
        /// </summary>
        [JsonProperty(PropertyName = "status_code", NullValueHandling = NullValueHandling.Ignore)]
        public string StatusCode { get; set; }
        [JsonProperty(PropertyName = "transaction_type", NullValueHandling = NullValueHandling.Ignore)]
        public string TransactionType { get; set; }
    }

    internal class ProcessorResponseData
    {
        [JsonProperty(PropertyName = "accountNumber", NullValueHandling = NullValueHandling.Ignore)]
        public string AccountNumber { get; set; }
        /// <summary>
        /// Amount and TipAmount are numeric strings that ResponseHandler parses and then divides by
        /// 100.
        /// </summary>
        [JsonProperty(PropertyName = "amount", NullValueHandling = NullValueHandling.Ignore)]
        public string Amount { get; set; }
        [JsonProperty(PropertyName = "authorizationCode", NullValueHandling = NullValueHandling.Ignore)]
        public string AuthorizationCode { get; set; }
        /// <summary>
        /// ExpiryMonth and ExpiryYear are joined with a backslash into CardDetails.CardExpiryDate.
        /// </summary>
        [JsonProperty(PropertyName = "expiryMonth", NullValueHandling = NullValueHandling.Ignore)]
        public string ExpiryMonth { get; set; }
        [JsonProperty(PropertyName = "expiryYear", NullValueHandling = NullValueHandling.Ignore)]
        public string ExpiryYear { get; set; }
        [JsonProperty(PropertyName = "cardHolderName", NullValueHandling = NullValueHandling.Ignore)]
        public string CardHolderName { get; set; }
        [JsonProperty(PropertyName = "currency", NullValueHandling = NullValueHandling.Ignore)]
        public string Currency { get; set; }
        [JsonProperty(PropertyName = "verificationMethod", NullValueHandling = NullValueHandling.Ignore)]
        public string VerificationMethod { get; set; }
        [JsonProperty(PropertyName = "dateTime", NullValueHandling = NullValueHandling.Ignore)]
        public string DateTime { get; set; }
        [JsonProperty(PropertyName = "id", NullValueHandling = NullValueHandling.Ignore)]
        public string Id { get; set; }
        [JsonProperty(PropertyName = "identifier", NullValueHandling = NullValueHandling.Ignore)]
        public string Identifier { get; set; }
        [JsonProperty(PropertyName = "mode", NullValueHandling = NullValueHandling.Ignore)]
        public string Mode { get; set; }
        /// <summary>
        /// PaymentType, Status and VerificationMethod are upper-cased before matching. On the
        /// success path each must be non-null, or the mapping throws.
        /// </summary>
        [JsonProperty(PropertyName = "paymentType", NullValueHandling = NullValueHandling.Ignore)]
        public string PaymentType { get; set; }
        [JsonProperty(PropertyName = "reference_id", NullValueHandling = NullValueHandling.Ignore)]
        public string ReferenceId { get; set; }
        [JsonProperty(PropertyName = "scheme", NullValueHandling = NullValueHandling.Ignore)]
        public string Scheme { get; set; }
        [JsonProperty(PropertyName = "status", NullValueHandling = NullValueHandling.Ignore)]
        public string Status { get; set; }
        [JsonProperty(PropertyName = "subject", NullValueHandling = NullValueHandling.Ignore)]
        public string Subject { get; set; }
        [JsonProperty(PropertyName = "tip_amount", NullValueHandling = NullValueHandling.Ignore)]
        public string TipAmount { get; set; }
    }
}
