/*
 * JSON body for the access-token exchange request: a timestamp plus the credential object to
 * exchange.
 */
using System;
using Newtonsoft.Json;

namespace MelveDex.Plugin.Shift4.Standard.JSON.Request
{
    internal class AccessTokenExchange
    {
        [JsonProperty("dateTime")]
        public DateTime DateTime { get; set; }

        [JsonProperty("credential")]
        public Credential Credential { get; set; }
    }
}
