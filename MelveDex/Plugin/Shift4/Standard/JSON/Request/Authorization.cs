/*
 * Serializable body for the authorization request. The constructors here and in PreAuthTransaction
 * create every nested object and the options list up front, so a caller can set values such as
 * Amount or Transaction.Invoice directly without null checks.
 */
using System.Collections.Generic;
using MelveDex.Plugin.Shift4.Standard.JSON.CommonObjects;
using Newtonsoft.Json;

namespace MelveDex.Plugin.Shift4.Standard.JSON.Request
{
    internal class Authorization
    {
        public Authorization()
        {
            Amount = new Amount();
            ApiOptions = new List<string>();
            Card = new Card();
            Clerk = new Clerk();
            Device = new Device();
            Transaction = new PreAuthTransaction();
        }

        /// <summary>
        /// The timestamp is a preformatted string rather than a DateTime, so the caller chooses its
        /// format.
        /// </summary>
        [JsonProperty("dateTime")]
        public string DateTime { get; set; }

        [JsonProperty("amount")]
        public JSON.CommonObjects.Amount Amount { get; set; }

        /// <summary>
        /// The list starts empty, so it is written as [] rather than null when no option is added.
        /// </summary>
        [JsonProperty("apiOptions")]
        public List<string> ApiOptions { get; set; }

        /// <summary>
        /// The null-ignore setting on card, clerk and device only matters if a caller sets them to
        /// null, because the constructor creates them.
        /// </summary>
        [JsonProperty("card", NullValueHandling = NullValueHandling.Ignore)]
        public JSON.CommonObjects.Card Card { get; set; }

        [JsonProperty("clerk", NullValueHandling = NullValueHandling.Ignore)]
        public JSON.CommonObjects.Clerk Clerk { get; set; }

        [JsonProperty("device", NullValueHandling = NullValueHandling.Ignore)]
        public JSON.CommonObjects.Device Device { get; set; }

        [JsonProperty("transaction")]
        public PreAuthTransaction Transaction { get; set; }

        /// <summary>
        /// Like dateTime, this has no null-ignore setting, so under default serializer settings an
        /// unset value is written as null.
        /// </summary>
        [JsonProperty("receiptColumns")]
        public string ReceiptColumns { get; set; }
    }

    /// <summary>
    /// Transaction part of the authorization body; its constructor likewise creates PurchaseCard.
    /// </summary>
    internal class PreAuthTransaction
    {
        public PreAuthTransaction()
        {
            PurchaseCard = new PurchaseCard();
        }

        [JsonProperty("invoice")]
        public string Invoice { get; set; }

        [JsonProperty("purchaseCard")]
        public PurchaseCard PurchaseCard { get; set; }
    }
}
