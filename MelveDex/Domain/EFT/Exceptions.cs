/*
 * Defines the payment error and its argument variant. Both derive from EngineException, so a
 * handler for that base catches them, and the error code travels on the exception as a property
 * rather than inside its message.
 */
using System;

namespace MelveDex.Domain.EFT
{
    /// <summary>An error of a payment operation.</summary>
    public class EFTException : EngineException
    {
        /// <summary>What went wrong.</summary>
        public enum EFTErrorCode
        {
            /// <summary>
            /// No member has an explicit number, so each is its position from 0, and
            /// AbortTransaction is 0 and the default. Names that differ only in case or wording,
            /// such as CommandNotSupported and COMMAND_NOT_SUPPORTED, are distinct values, so a
            /// check for one does not match the other. ParameterInvalid and ParameterMissing follow
            /// ZReportFailed at the end. Adding a member anywhere but the end renumbers every
            /// member after it.
            /// </summary>
            AbortTransaction,
            ArgumentMissing,
            AuthorisationNumberMissing,
            Cancelled,
            CardError,
            CardReadError,
            CloseShiftFailed,
            COMMAND_NOT_SUPPORTED,
            CommandNotSupported,
            ConnectionTimeout,
            CustomMessage,
            Decline,
            DeviceError,
            DeviceNoResponse,
            EFT_ReportsError,
            EFT_TERMINAL_PARSEERROR,
            EFT_UNKNOWN_ERROR,
            EftErrorArgumentOutOfRange,
            EftErrorCodeJSONError,
            EftErrorCodeMissingEssentialValue,
            EftErrorNotSupport,
            EftErrorUnauthorized,
            EftErrorUnexpected,
            Error,
            Fail,
            FailedToProcessResponse,
            FEATURE_NOT_SUPPORTED,
            General,
            GeneralArgumentFailure,
            GeneralError,
            GENERIC,
            Generic,
            GenericError,
            InternalError,
            InternalErrorInEFT,
            INVALID_ARGUMENT,
            InvalidAmount,
            InvalidAPIResponse,
            InvalidArgument,
            InvalidCashierId,
            InvalidData,
            InvalidParameter,
            InvalidParameterValue,
            InvalidRequest,
            InvalidResponseData,
            InvalidTransactionReference,
            InvalidVerificationStatus,
            MandatoryFieldMissing,
            Message,
            MissingOrInvalid,
            MissingParameter,
            MissingRequestParam,
            NotAvailableForTenderType,
            NoTransactionInProgress,
            NotRunning,
            NotSupported,
            NotSupportedByPlugin,
            OnGetTransactionUnableToGetTransactionType,
            OnTransactionReqInvalidAmount,
            OnVerifyInvalidVerificationType,
            OnVerifyNoListOfVerifications,
            OnXReportNotSupported,
            Other,
            OtherError,
            ParseError,
            PluginError,
            ProcessingRequestFailed,
            ReceiptFileNotFound,
            RequestedFunctionNotSupported,
            RuleExceeded,
            SignatureVerificationFailed,
            SystemUnavailable,
            TERMINAL_ERROR,
            TerminalConnectionError,
            TerminalConnectionLost,
            TerminalError,
            TerminalUnreachable,
            Timeout,
            TransactionNotFound,
            TransactionResponseUnclear,
            TransactionTimeout,
            TransactionTypeNotPerformed,
            TransactionTypeUnavailable,
            TransactionWithIdsNotFound,
            TransResponseInvalidNotSpecific,
            UnableToParseResponse,
            UnableToReadResponse,
            Undefined,
            UNEXPECTED_RESULT,
            UnexpectedMessageReceived,
            Unknown,
            UnknownError,
            UnspecifiedEFTFailure,
            UnsupportedCardType,
            UnsupportedOperation,
            UnsupportedOperationError,
            UnsupportedRequest,
            ValidationError,
            ValueOutOfRange,
            VerificationTypeNotSupported,
            VerifyError,
            VirtualDevice,
            WrongData,
            WrongInput,
            ZReportFailed,
            ParameterInvalid,
            ParameterMissing
        }

        /// <summary>
        /// Sets no code, so ErrorCode on an exception built this way reads AbortTransaction, the
        /// enum's first member.
        /// </summary>
        public EFTException(string message) : base(message) { }

        /// <summary>
        /// TransactionResponseValidationService raises each of its failures through this
        /// constructor with ValidationError.
        /// </summary>
        public EFTException(EFTErrorCode errorCode, string message) : base(message) { ErrorCode = errorCode; }

        /// <summary>
        /// Keeps the caught error as InnerException, so its message and stack stay reachable from
        /// the payment error.
        /// </summary>
        public EFTException(EFTErrorCode errorCode, string message, Exception innerException) : base(message, innerException) { ErrorCode = errorCode; }

        /// <summary>
        /// Has no setter, so the code is fixed once the constructor has run.
        /// </summary>
        public EFTErrorCode ErrorCode { get; }
    }

    /// <summary>A request parameter that is missing or wrong.</summary>
    public class EFTArgumentException : EFTException
    {
        /// <summary>
        /// Always passes a code, unlike the message-only base constructor, and also records which
        /// request parameter the error concerns, so a caller can point at that field.
        /// </summary>
        public EFTArgumentException(EFTErrorCode errorCode, ParamName paramName, string message) : base(errorCode, message) { ParamName = paramName; }

        public ParamName ParamName { get; }
    }
}
