/*
 * Holds a surcharge reply whose receipt adds nothing to the shared base receipt.
 */
namespace MelveDex.Plugin.Moneris.Standard.Model.Response
{
    public class SurchargeResponse
    {
        public SurchargeResponseReceipt Receipt { get; set; }
    }
    public class SurchargeResponseReceipt : MonerisBaseResponseReceipt
    {
    }
}
