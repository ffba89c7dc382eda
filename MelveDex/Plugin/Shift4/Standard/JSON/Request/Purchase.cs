/*
 * Sale request body written by Newtonsoft.Json under the keys given in the attributes; card, clerk
 * and device drop out of the JSON when set to null, while amount, apiOptions, transaction and the
 * rest are written even when empty.
 */
using System.Collections.Generic;
using MelveDex.Plugin.Shift4.Standard.JSON.CommonObjects;
using Newtonsoft.Json;

namespace MelveDex.Plugin.Shift4.Standard.JSON.Request
{
    /// <summary>
    /// Sale request body, built like Authorization: the nested objects are created up front and
    /// card or device is nulled by the caller.
    /// </summary>
    internal class Purchase
    {
        /// <summary>
        /// Every nested object starts non-null so callers can set its fields without creating it
        /// first; Card in turn creates its Token.
        /// </summary>
        public Purchase()
        {
            Amount = new Amount();
            ApiOptions = new List<string>();
            Card = new Card();
            Clerk = new Clerk();
            Device = new Device();
            Transaction = new PreAuthTransaction();
        }

        [JsonProperty("dateTime")]
        public string DateTime { get; set; }

        [JsonProperty("amount")]
        public JSON.CommonObjects.Amount Amount { get; set; }

        [JsonProperty("apiOptions")]
        public List<string> ApiOptions { get; set; }

        /// <summary>
        /// Setting Card to null removes the card key, which is how a request goes without card
        /// data.
        /// </summary>
        [JsonProperty("card", NullValueHandling = NullValueHandling.Ignore)]
        public JSON.CommonObjects.Card Card { get; set; }

        [JsonProperty("clerk", NullValueHandling = NullValueHandling.Ignore)]
        public JSON.CommonObjects.Clerk Clerk { get; set; }

        [JsonProperty("device", NullValueHandling = NullValueHandling.Ignore)]
        public JSON.CommonObjects.Device Device { get; set; }

        [JsonProperty("transaction")]
        public PreAuthTransaction Transaction { get; set; }

        [JsonProperty("receiptColumns")]
        public string ReceiptColumns { get; set; }
    }
}
