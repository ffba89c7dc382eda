using Newtonsoft.Json;

namespace MelveDex.Plugin.Moneris.Standard.Model.Request
{
    /// <summary>
    /// Fields common to every request sent to the terminal host; the derived types add a nested
    /// request body.
    /// </summary>
    public class MonerisBaseRequest
    {
        /// <summary>
        /// This parameter represents the ID assigned to the merchant on the Moneris host.
        /// </summary>
        [JsonProperty("storeId")]
        public string StoreId { get; set; }

        /// <summary>
        /// API Token received from the Moneris host.
        /// </summary>
        [JsonProperty("apiToken")]
        public string ApiToken { get; set; }


        [JsonProperty("terminalId")]
        public string TerminalId { get; set; }

        /// <summary>
        /// This parameter indicates the type of transaction being requested.
        /// </summary>
        [JsonProperty("txnType")]
        public string TxnType { get; set; }
    }

}
