/*
 * Defines the JSON body of a Moneris request that nests a settings object under "request",
 * carrying pairing, receipt, cashback, predefined-amount and surcharge values. The store id, API
 * token, terminal id and transaction type come from the inherited base class. Serialization uses
 * Newtonsoft.Json, and each inner property is dropped from the output when it is null, so a caller
 * sets only the fields it wants sent.
 */
using Newtonsoft.Json;
namespace MelveDex.Plugin.Moneris.Standard.Model.Request
{
    public class MonerisEARequest : MonerisBaseRequest
    {
        /// <summary>
        /// This property does not ignore nulls, so unless serializer settings say otherwise a
        /// missing child object is written as "request": null rather than left out.
        /// </summary>
        [JsonProperty("request")]
        public MonerisEAChildRequest Request { get; set; }
    }

    /// <summary>
    /// Every value is a string, so amounts, limits and on/off flags must already be in the host's
    /// expected text form before they are assigned.
    /// </summary>
    public class MonerisEAChildRequest
    {
        /// <summary>
        /// This terminalId sits inside the nested object and is separate from the top-level
        /// terminalId written by the base class; the two are set independently.
        /// </summary>
        [JsonProperty("terminalId", NullValueHandling = NullValueHandling.Ignore)]
        public string TerminalId { get; set; }

        [JsonProperty("merchantId", NullValueHandling = NullValueHandling.Ignore)]
        public string MerchantId { get; set; }

        [JsonProperty("pairingToken", NullValueHandling = NullValueHandling.Ignore)]
        public string PairingToken { get; set; }

        [JsonProperty("receiptType", NullValueHandling = NullValueHandling.Ignore)]
        public string ReceiptType { get; set; }

        [JsonProperty("enableCashback", NullValueHandling = NullValueHandling.Ignore)]
        public string EnableCashback { get; set; }

        [JsonProperty("interacCashbackLimit", NullValueHandling = NullValueHandling.Ignore)]
        public string InteracCashbackLimit { get; set; }

        [JsonProperty("visaCashbackLimit", NullValueHandling = NullValueHandling.Ignore)]
        public string VisaCashbackLimit { get; set; }

        [JsonProperty("mastercardCashbackLimit", NullValueHandling = NullValueHandling.Ignore)]
        public string MastercardCashbackLimit { get; set; }

        [JsonProperty("allowCashbackCustomEntry", NullValueHandling = NullValueHandling.Ignore)]
        public string AllowCashbackCustomEntry { get; set; }

        [JsonProperty("predefinedAmount1", NullValueHandling = NullValueHandling.Ignore)]
        public string PredefinedAmount1 { get; set; }

        [JsonProperty("predefinedAmount2", NullValueHandling = NullValueHandling.Ignore)]
        public string PredefinedAmount2 { get; set; }

        [JsonProperty("predefinedAmount3", NullValueHandling = NullValueHandling.Ignore)]
        public string PredefinedAmount3 { get; set; }

        [JsonProperty("enableSurcharge", NullValueHandling = NullValueHandling.Ignore)]
        public string EnableSurcharge { get; set; }

        [JsonProperty("surchargeFeeOnInterac", NullValueHandling = NullValueHandling.Ignore)]
        public string SurchargeFeeOnInterac { get; set; }

        [JsonProperty("surchargeFeeOnInteracCashback", NullValueHandling = NullValueHandling.Ignore)]
        public string SurchargeFeeOnInteracCashback { get; set; }

        [JsonProperty("thresholdLimit", NullValueHandling = NullValueHandling.Ignore)]
        public string ThresholdLimit { get; set; }
    }
}
