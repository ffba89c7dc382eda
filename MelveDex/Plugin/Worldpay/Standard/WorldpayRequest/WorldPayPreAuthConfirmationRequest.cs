namespace MelveDex.Plugin.Worldpay.Standard.WorldpayRequest
{
    /// <summary>
    /// Completes or cancels a pre-sale; like a void it names the pre-sale by its EFT transaction
    /// id and its card.
    /// </summary>
    public class WorldPayPreAuthConfirmationRequest : WorldpayVoidRequest
    {
    }
}
