/*
 * Holds a get-receipt reply whose receipt adds the receipt text, as one string, to the base
 * fields.
 */
namespace MelveDex.Plugin.Moneris.Standard.Model.Response
{
    public class GetReceiptResponse
    {
        public GetReceiptResponseReceipt Receipt { get; set; }
    }
    public class GetReceiptResponseReceipt : MonerisBaseResponseReceipt
    {
        public string Receipt { get; set; }
    }
}
