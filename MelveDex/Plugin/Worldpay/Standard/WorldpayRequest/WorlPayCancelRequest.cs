namespace MelveDex.Plugin.Worldpay.Standard.WorldpayRequest
{
    /// <summary>
    /// Cancels the transaction in progress; it carries the code of a cancelled transaction (9).
    /// </summary>
    public class WorlPayCancelRequest : WorldpayBaseRequest
    {
        public WorlPayCancelRequest()
        {
            TransactionType = "9";
        }
    }
}
