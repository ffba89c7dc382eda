/*
 * Serializable body for capturing a transaction by invoice. It follows the authorization body's
 * layout but uses its own amount type and a transaction object holding only the invoice; the
 * constructor pre-creates the nested objects.
 */
using MelveDex.Plugin.Shift4.Standard.JSON.CommonObjects;
using Newtonsoft.Json;

namespace MelveDex.Plugin.Shift4.Standard.JSON.Request
{
    internal class Capture
    {
        public Capture()
        {
            Amount = new CaptureAmount();
            Card = new Card();
            Clerk = new Clerk();
            Device = new Device();
            Transaction = new CaptureTransaction();
        }

        [JsonProperty("dateTime")]
        public string DateTime { get; set; }

        [JsonProperty("amount")]
        public CaptureAmount Amount { get; set; }

        /// <summary>
        /// Card, clerk and device are left out of the JSON only if a caller clears them, since the
        /// constructor fills them.
        /// </summary>
        [JsonProperty("card", NullValueHandling = NullValueHandling.Ignore)]
        public JSON.CommonObjects.Card Card { get; set; }

        [JsonProperty("clerk", NullValueHandling = NullValueHandling.Ignore)]
        public JSON.CommonObjects.Clerk Clerk { get; set; }

        [JsonProperty("device", NullValueHandling = NullValueHandling.Ignore)]
        public JSON.CommonObjects.Device Device { get; set; }

        [JsonProperty("transaction")]
        public CaptureTransaction Transaction { get; set; }

        [JsonProperty("receiptColumns")]
        public string ReceiptColumns { get; set; }
    }

    /// <summary>
    /// Amount block for a capture, with separate tip, tax and total.
    /// </summary>
    internal class CaptureAmount
    {
        /// <summary>
        /// DefaultValueHandling.Ignore drops a zero tip, e.g. Tip 0, Tax 1.50, Total 11.50 sends
        /// only tax and total; the null setting has no effect on a non-nullable decimal.
        /// </summary>
        [JsonProperty("tip", DefaultValueHandling = DefaultValueHandling.Ignore, NullValueHandling = NullValueHandling.Ignore)]
        public decimal Tip { get; set; }

        /// <summary>
        /// Tax and total have no ignore setting, so they are always sent, even as 0.
        /// </summary>
        [JsonProperty("tax")]
        public decimal Tax { get; set; }

        [JsonProperty("total")]
        public decimal Total { get; set; }
    }

    /// <summary>
    /// Only the invoice is sent to identify which transaction to capture.
    /// </summary>
    internal class CaptureTransaction
    {
        [JsonProperty("invoice")]
        public string Invoice { get; set; }
    }
}
