/*
 * Wraps one transaction receipt typed as MonerisTransBaseResponseReceipt.
 */
namespace MelveDex.Plugin.Moneris.Standard.Model.Response
{
    public class MonerisTransResponse
    {
        public MonerisTransBaseResponseReceipt Receipt { get; set; }
    }
}
