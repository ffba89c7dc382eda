using System.Text;
using MelveDex.Plugin.Worldpay.Standard.WorldpayResponse;

namespace MelveDex.Plugin.Worldpay.Standard.WorldpayRequest
{
    /// <summary>
    /// A request on an earlier transaction, named by its EFT transaction id and its card.
    /// </summary>
    public class WorldpayVoidRequest : WorldpayBaseRequest
    {
        public string EFTTransactionId { get; set; }

        public string CardNumber { get; set; }

        public string CardExpiryDate { get; set; }

        protected override void AppendFields(StringBuilder message)
        {
            base.AppendFields(message);
            Append(message, Keys.EFTTransactionId, EFTTransactionId);
            Append(message, Keys.MaskedCardNumber, CardNumber);
            Append(message, Keys.CardExpiryDate, CardExpiryDate);
        }
    }
}
