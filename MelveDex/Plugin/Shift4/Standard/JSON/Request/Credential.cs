/*
 * Credential pair sent inside the access-token exchange body as authToken and clientGuid.
 */
using Newtonsoft.Json;

namespace MelveDex.Plugin.Shift4.Standard.JSON.Request
{
    internal class Credential
    {
        [JsonProperty("authToken")]
        public string AuthToken { get; set; }

        [JsonProperty("clientGuid")]
        public string ClientGuid { get; set; }
    }
}
