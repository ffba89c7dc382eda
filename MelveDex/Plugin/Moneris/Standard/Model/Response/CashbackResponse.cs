/*
 * Holds a cashback reply whose receipt adds nothing to the shared base receipt.
 */
namespace MelveDex.Plugin.Moneris.Standard.Model.Response
{
    public class CashbackResponse
    {
        public CashbackResponseReceipt Receipt { get; set; }
    }
    public class CashbackResponseReceipt : MonerisBaseResponseReceipt
    {
    }
}
