/*
 * Holds an unpair reply whose receipt adds paired, token and friendly-name strings to the base
 * receipt fields.
 */
namespace MelveDex.Plugin.Moneris.Standard.Model.Response
{
    public class UnpairResponse
    {
        public UnpairResponseReceipt Receipt { get; set; }
    }
    public class UnpairResponseReceipt : MonerisBaseResponseReceipt
    {
        public string Paired { get; set; }

        public string Token { get; set; }

        public string FriendlyName { get; set; }
    }
}
