/*
 * Holds the Shift4 interface's result codes as string constants, so code can compare them with
 * response text without parsing. Several constants cover timeouts at different layers (processor,
 * communication, UTG, response and transaction). Cancellation appears twice, as a plain cancel and
 * as a cancel by the customer.
 */
namespace MelveDex.Plugin.Shift4.Standard
{
    internal class ErrorCodes
    {
        /// <summary>
        /// Not the same as ProcessorNotAvailable below; the two names carry different codes.
        /// </summary>
        public const string ProcessorUnavailable = "1001";
        public const string ProcessorCommunicationFailure = "2011";
        public const string Timeout = "4003";
        public const string ComTimeout = "9012";
        public const string ComENQTimeout = "9018";
        public const string ComAckTimeout = "9020";
        public const string ComCharTimeout = "9023";
        public const string UTGTimeout = "9033";
        public const string InvalidData = "9036";
        public const string BaseKeyFailure = "9070";
        public const string EncryptionFailure = "9076";
        /// <summary>
        /// Unlike every other constant here, this value is not all digits, so an exact string match
        /// against a four-digit code never equals it.
        /// </summary>
        public const string HostError = "91XX";
        public const string USEMCEError = "9179";
        public const string PANMismatch = "9180";
        public const string NoMSRData = "9270";
        public const string NoCouponData = "9271";
        public const string NoDebitReturn = "9401";
        public const string CardTrackError = "9402";
        public const string Cancelled = "9501";
        public const string CanceledByCustomer = "9551";
        public const string ImgTypeNotSupported = "9553";
        public const string NoPinEntered = "9601";
        public const string ConfigurationError = "9803";
        public const string NoInvoice = "9815";
        public const string NoCardInfo = "9819";
        public const string LuhnFail = "9820";
        public const string InvoiceInvalid = "9824";
        public const string CardMismatch = "9836";
        public const string ExpirationError = "9837";
        public const string AmountExceeded = "9838";
        public const string CardError = "9842";
        public const string CardTokenNotFound = "9846";
        public const string NotAllowed = "9861";
        public const string AuthTokenError = "9862";
        public const string ResponseTimeout = "9951";
        public const string ProcessorNotAvailable = "9957";
        public const string TransactionTimeout = "9960";
        public const string TransactionTimeoutUnknown = "9961";
    }
}
