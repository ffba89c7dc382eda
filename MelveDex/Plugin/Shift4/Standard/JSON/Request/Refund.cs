/*
 * Defines the refund request body that Newtonsoft.Json serializes. The constructor creates every
 * nested block, so the caller sets leaf values and may then null the card or device block, which
 * the ignore-null setting drops from the JSON.
 */
using MelveDex.Plugin.Shift4.Standard.JSON.CommonObjects;
using Newtonsoft.Json;

namespace MelveDex.Plugin.Shift4.Standard.JSON.Request
{
    /// <summary>
    /// Refund request body, without apiOptions or a purchase card.
    /// </summary>
    internal class Refund
    {
        /// <summary>
        /// Creating each block up front lets callers assign nested fields such as Device.TerminalId
        /// without null checks.
        /// </summary>
        public Refund()
        {
            Amount = new Amount();
            Card = new Card();
            Clerk = new Clerk();
            Device = new Device();
            Transaction = new RefundTransaction();
        }

        /// <summary>
        /// Properties without NullValueHandling.Ignore, like this one, are written as null when
        /// unset rather than left out.
        /// </summary>
        [JsonProperty("dateTime")]
        public string DateTime { get; set; }

        [JsonProperty("amount")]
        public JSON.CommonObjects.Amount Amount { get; set; }

        [JsonProperty("card", NullValueHandling = NullValueHandling.Ignore)]
        public JSON.CommonObjects.Card Card { get; set; }

        [JsonProperty("clerk", NullValueHandling = NullValueHandling.Ignore)]
        public JSON.CommonObjects.Clerk Clerk { get; set; }

        [JsonProperty("device", NullValueHandling = NullValueHandling.Ignore)]
        public JSON.CommonObjects.Device Device { get; set; }

        [JsonProperty("transaction")]
        public RefundTransaction Transaction { get; set; }

        [JsonProperty("receiptColumns")]
        public string ReceiptColumns { get; set; }
    }

    /// <summary>
    /// The vendor reference links the refund to its sale; it is left out of an unlinked refund.
    /// </summary>
    internal class RefundTransaction
    {
        /// <summary>
        /// Unlike VendorReference, the invoice key is always written, as null if it was never set.
        /// </summary>
        [JsonProperty("invoice")]
        public string Invoice { get; set; }

        [JsonProperty("vendorReference", NullValueHandling = NullValueHandling.Ignore)]
        public string VendorReference { get; set; }
    }
}
