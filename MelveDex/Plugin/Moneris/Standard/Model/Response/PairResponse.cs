/*
 * Holds a pairing reply whose receipt repeats the init receipt's string fields and adds a pairing
 * token, merchant ID and paired value, all kept as plain strings.
 */
namespace MelveDex.Plugin.Moneris.Standard.Model.Response
{
    public class PairResponse
    {
        public PairResponseReceipt Receipt { get; set; }
    }
    public class PairResponseReceipt : MonerisBaseResponseReceipt
    {
        public string TransDateTime { get; set; }

        public string TerminalId { get; set; }

        public string Timer { get; set; }

        public string ResponseCode { get; set; }

        public string TCRRL { get; set; }

        public string PairingToken { get; set; }
        public string MerchantId { get; set; }
        public string Paired { get; set; }

    }
}
