using System;

namespace MelveDex.Plugin.Worldpay.Standard.WorldpayResponse
{
    /// <summary>
    /// Raw markers and key-value pairs seen in the terminal's message stream.
    /// </summary>
    internal class WPResponse
    {
        #region Constants

        /// <summary>
        /// Key 2 with value 24, ending in LF like the lines Response2Dict splits on.
        /// </summary>
        public const string Ping = "2=24\n";

        /// <summary>
        /// 1=81   -   card not present
        /// </summary>
        public const string CNP = "1=81";
        /// <summary>
        /// 2=12   -   Token Sale / normal sale
        /// </summary>
        public const string TokenSale = "2=12";
        /// <summary>
        /// 2=13   -   Token Refund
        /// </summary>
        public const string TokenRefund = "2=13";
        /// <summary>
        /// 2=400   -   Voice Authentication
        /// </summary>
        public const string VoiceAuthentication = "2=400";
        /// <summary>
        /// 2=401    -   Signature verification
        /// </summary>
        public const string SignatureVerification = "2=401";
        /// <summary>
        /// 2=402    -   FallbackConfirmation
        /// </summary>
        public const string FallbackConfirmation = "2=402";
        /// <summary>
        /// 2=403    -   CNPDetailsConfirmation
        /// </summary>
        public const string CNPDetailsConfirmation = "2=403";
        /// <summary>
        /// 2=405    -   CashbackConfirmation
        /// </summary>
        public const string CashbackConfirmation = "2=405";
        /// <summary>
        /// 3=42    -   Merchant receipt response
        /// </summary>
        public const string MerchantReceiptResponse = "3=42";

        /// <summary>
        /// info:CardRemoved  -    Remove card from terminal card reader
        /// </summary>
        public const string CardRemoved = "info:CardRemoved";
        /// <summary>
        /// chipCardInserted99   -    Card is inserted, for chip cards
        /// </summary>
        public const string CardInserted = "chipCardInserted99";
        /// <summary>
        /// 99=0    -   end of message
        /// </summary>
        public const string EndOfMessage = "99=0";
        /// <summary>
        /// R_approved99=0    -    Transaction has been approved
        /// </summary>
        public const string TransactionApproved = "R_approved99=0";
        /// <summary>
        /// info:R_CancelApproved    -    Void transaction has been approved
        /// </summary>
        public const string VoidTransactionApproved = "info:R_CancelApproved";
        /// <summary>
        /// info:cancel_declined    -    Void transaction has been declined
        /// </summary>
        public const string VoidTransactionDeclined = "info:cancel_declined";
        /// <summary>
        /// info:cancelled    -    Transaction has been cancelled
        /// </summary>
        public const string TransactionCancelled = "info:cancelled";
        /// <summary>
        /// info:InvalidReq    -    Invalid request from client
        /// </summary>
        public const string InvalidRequestReceived = "info:InvalidReq";
        /// <summary>
        /// info:R_authCode    -    Authorisation code
        /// </summary>
        public const string AuthCode = "info:R_authCode";
        /// <summary>
        /// info:plsRemoveCard    -    Please remove card from terminal reader
        /// </summary>
        public const string RemoveCard = "info:plsRemoveCard";

        #endregion

        #region Constructor

        public WPResponse()
        {
        }

        #endregion
    }
}
