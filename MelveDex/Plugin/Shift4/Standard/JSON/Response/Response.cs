/*
 * Reply bodies read back from JSON: a successful reply fills EFTResponse with purchase results,
 * any other reply fills ErrorResult, and both keep their list under the same result key, so the
 * reply's status, not its shape, decides which class to use.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace MelveDex.Plugin.Shift4.Standard.JSON.Response
{
    /// <summary>
    /// Reply to a transaction with status OK.
    /// </summary>
    internal class EFTResponse
    {
        /// <summary>
        /// May hold several results; a missing key leaves the list null.
        /// </summary>
        [JsonProperty("result")]
        public List<PurchaseResult> Result { get; set; }
    }

    internal class PurchaseResult
    {
        [JsonProperty("amount")]
        public JSON.CommonObjects.Amount Amount { get; set; }

        [JsonProperty("card")]
        public JSON.CommonObjects.Card Card { get; set; }

        [JsonProperty("transaction")]
        public Transaction Transaction { get; set; }

        /// <summary>
        /// Each receipt is told apart by its key, MerchantText or CustomerText.
        /// </summary>
        [JsonProperty("receipt")]
        public List<JSON.CommonObjects.Receipt> Receipt { get; set; }
    }

    internal class Transaction
    {
        [JsonProperty("invoice")]
        public string Invoice { get; set; }

        [JsonProperty("saleFlag")]
        public string SaleFlag { get; set; }

        [JsonProperty("responseCode")]
        public string ResponseCode { get; set; }
    }

    /// <summary>
    /// Reply with any other status.
    /// </summary>
    internal class ErrorResult
    {
        [JsonProperty("result")]
        public List<ErrorItem> Result { get; set; }
    }

    internal class ErrorItem
    {
        [JsonProperty("error")]
        public Error Error { get; set; }
    }

    internal class Error
    {
        /// <summary>
        /// The codes are ints, so a missing key reads back as 0.
        /// </summary>
        [JsonProperty("primaryCode")]
        public int PrimaryCode { get; set; }

        [JsonProperty("secondaryCode")]
        public int SecondaryCode { get; set; }

        [JsonProperty("shortText")]
        public string ShortText { get; set; }

        [JsonProperty("longText")]
        public string LongText { get; set; }
    }
}
