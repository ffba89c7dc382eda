/*
 * Describes the nested optional-data object that Newtonsoft.Json serializes using the JsonProperty
 * names, giving the path od, nets, ch13, ta, o and then txnref. The BaxiOptionalData constructor
 * builds every level with its version string, so SetTxnref can write into the innermost level
 * without null checks. After SetTxnref("abc"), serializing gives
 * {"od":{"ver":"1.01","nets":{"ver":"1.0","ch13":{"ver":"1.0","ta":{"ver":"1.0","o":{"ver":"1.0","txnref":"abc"}}}}}}.
 */
using Newtonsoft.Json;

namespace MelveDex.Plugin.Nets.Baxi
{
    internal class BaxiOptionalData
    {
        [JsonProperty("od")]
        public OptionalDataRoot Root { get; set; }

        public BaxiOptionalData()
        {
            this.Root = new OptionalDataRoot
            {
                Version = "1.01",
                NetsSection = new Nets
                {
                    Version = "1.0",
                    ChannelSection = new ChannelData
                    {
                        Version = "1.0",
                        TransactionSection = new TransactionData
                        {
                            Version = "1.0",
                            ReferenceSection = new TransactionReferenceData
                            {
                                Version = "1.0"
                            }
                        }
                    }
                }
            };
        }

        /// <summary>
        /// Overwrites only the innermost reference. It throws NullReferenceException if any level
        /// of the chain has been replaced with null.
        /// </summary>
        public void SetTxnref(string txnref)
        {
            this.Root.NetsSection.ChannelSection.TransactionSection.ReferenceSection.TransactionReference = txnref;
        }
    }

    public class TransactionReferenceData
    {
        [JsonProperty("ver")]
        public string Version { get; set; }
        [JsonProperty("txnref")]
        public string TransactionReference { get; set; }
    }

    public class TransactionData
    {
        [JsonProperty("ver")]
        public string Version { get; set; }
        [JsonProperty("o")]
        public TransactionReferenceData ReferenceSection { get; set; }
    }

    public class ChannelData
    {
        [JsonProperty("ver")]
        public string Version { get; set; }
        [JsonProperty("ta")]
        public TransactionData TransactionSection { get; set; }
    }

    public class Nets
    {
        [JsonProperty("ver")]
        public string Version { get; set; }
        [JsonProperty("ch13")]
        public ChannelData ChannelSection { get; set; }
    }

    public class OptionalDataRoot
    {
        [JsonProperty("ver")]
        public string Version { get; set; }
        [JsonProperty("nets")]
        public Nets NetsSection { get; set; }
    }
}
