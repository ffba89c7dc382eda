using System.Text;
using MelveDex.Plugin.Worldpay.Standard.WorldpayResponse;

namespace MelveDex.Plugin.Worldpay.Standard.WorldpayRequest
{
    /// <summary>
    /// A request to the payment client: key=value lines under the keys of its replies (see Keys),
    /// closed by the end marker 99=0. Fields left empty are not sent. Amounts are in minor units.
    /// </summary>
    public class WorldpayBaseRequest
    {
        #region Properties

        public string TransactionType { get; set; }

        /// <summary>
        /// The answer to a signature check: 1 accepted, 0 refused; 42 asks for the merchant receipt.
        /// </summary>
        public string AuthorizationStatus { get; set; }

        public string AuthorisationCode { get; set; }

        public string TotalAmount { get; set; }

        public string CashbackAmount { get; set; }

        public string TokenReference { get; set; }

        public string TransactionId { get; set; }

        #endregion

        #region Public methods

        public override string ToString()
        {
            var message = new StringBuilder();
            AppendFields(message);
            return message.Append(Keys.EndOfMessage).Append("=0").ToString();
        }

        #endregion

        #region Protected methods

        protected virtual void AppendFields(StringBuilder message)
        {
            Append(message, Keys.TransactionType, TransactionType);
            Append(message, Keys.AuthorizationStatus, AuthorizationStatus);
            Append(message, Keys.AuthorisationCode, AuthorisationCode);
            Append(message, Keys.TotalAmount, TotalAmount);
            Append(message, Keys.CashbackAmount, CashbackAmount);
            Append(message, Keys.TokenReference, TokenReference);
            Append(message, Keys.TransactionId, TransactionId);
        }

        protected static void Append(StringBuilder message, string key, string value)
        {
            if (!string.IsNullOrEmpty(value))
            {
                message.Append(key).Append('=').Append(value).Append('\n');
            }
        }

        #endregion
    }
}
