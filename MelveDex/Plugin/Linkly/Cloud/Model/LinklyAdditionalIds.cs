/*
 * Holds the Stan, Caid and Catid values from a transaction response. ResponseConstructor
 * serializes it to JSON to form the response's additional id, and any null field is left out.
 */
using Newtonsoft.Json;

namespace MelveDex.Plugin.Linkly.Cloud.Model
{
    internal class LinklyAdditionalIds
    {
        [JsonProperty("Stan", NullValueHandling = NullValueHandling.Ignore)]
        public string Stan { get; set; }
        [JsonProperty("Caid", NullValueHandling = NullValueHandling.Ignore)]
        public string Caid { get; set; }
        [JsonProperty("Catid", NullValueHandling = NullValueHandling.Ignore)]
        public string Catid { get; set; }
    }
}
