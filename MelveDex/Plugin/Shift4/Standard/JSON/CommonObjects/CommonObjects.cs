using System.Collections.Generic;
using Newtonsoft.Json;

namespace MelveDex.Plugin.Shift4.Standard.JSON.CommonObjects
{
    /// <summary>
    /// Amounts of a request or a reply. A tip of 0 is left out, as in CaptureAmount.
    /// </summary>
    internal class Amount
    {
        [JsonProperty("tip", DefaultValueHandling = DefaultValueHandling.Ignore, NullValueHandling = NullValueHandling.Ignore)]
        public decimal Tip { get; set; }

        [JsonProperty("tax")]
        public decimal Tax { get; set; }

        [JsonProperty("total")]
        public decimal Total { get; set; }
    }

    /// <summary>
    /// A request sends only the token; a reply also carries the masked number, type and entry mode.
    /// </summary>
    internal class Card
    {
        public Card()
        {
            Token = new Token();
        }

        [JsonProperty("number", NullValueHandling = NullValueHandling.Ignore)]
        public string Number { get; set; }

        [JsonProperty("type", NullValueHandling = NullValueHandling.Ignore)]
        public string Type { get; set; }

        [JsonProperty("entryMode", NullValueHandling = NullValueHandling.Ignore)]
        public string EntryMode { get; set; }

        [JsonProperty("token")]
        public Token Token { get; set; }
    }

    internal class Token
    {
        [JsonProperty("value")]
        public string Value { get; set; }
    }

    internal class Clerk
    {
        [JsonProperty("numericId")]
        public int NumericId { get; set; }
    }

    internal class Device
    {
        [JsonProperty("terminalId")]
        public string TerminalId { get; set; }
    }

    internal class PurchaseCard
    {
        public PurchaseCard()
        {
            ProductDescriptors = new List<string>();
        }

        [JsonProperty("customerReference")]
        public string CustomerReference { get; set; }

        [JsonProperty("destinationPostalCode")]
        public string DestinationPostalCode { get; set; }

        [JsonProperty("productDescriptors")]
        public List<string> ProductDescriptors { get; set; }
    }

    /// <summary>
    /// One receipt of a reply; the key is "MerchantText" or "CustomerText".
    /// </summary>
    internal class Receipt
    {
        [JsonProperty("key")]
        public string Key { get; set; }

        [JsonProperty("printValue")]
        public string PrintValue { get; set; }
    }
}
