namespace MelveDex.Plugin.Worldpay.Standard.WorldpayRequest
{
    /// <summary>
    /// Asks for the last transaction (35), or for the transaction of a transaction id (22).
    /// </summary>
    public class WorldpayGetLastTransactionRequest : WorldpayBaseRequest
    {
    }
}
