/*
 * Defines the value sets that plug-in requests and responses are built from. Most enums give
 * several names to one number, so any comparison or switch treats every alias of a number as the
 * same case, and a value turned back into text may come out under any of its names.
 * Newtonsoft.Json, which the ToString overrides use, writes these enums as numbers, so only the
 * number survives. An unset property of any of these types reads as whatever member is 0.
 */
namespace MelveDex.Domain.EFT
{
    /// <summary>The outcome of an authorization. Words that mean the same share the value of the outcome the HWST knows it by.</summary>
    public enum AuthorizationStatus
    {
        /// <summary>
        /// Approved is 0, the default, so a TransactionResponse whose status is never set reads as
        /// Approved. TransactionResponseValidationService then requires its terminal id, a positive
        /// amount and, where the plug-in says so, a receipt. Every alias from Accepted to OnLine is
        /// the same value and passes that Approved check.
        /// </summary>
        Approved = 0,
        Accepted = 0,
        Authorised = 0,
        Authorized = 0,
        Success = 0,
        Successful = 0,
        OfflineSuccess = 0,
        OnLine = 0,
        /// <summary>
        /// Declined, its cancelled and timed-out variants and the referral names share 1.
        /// Declined_3rdPartyToUseEFTPOSTerminal and Voice sit apart at 11, so a check for Declined
        /// does not match them.
        /// </summary>
        Declined = 1,
        Declined_3rdPartyToUseEFTPOSTerminal = 11,
        Declined_Cancelled = 1,
        Declined_TimedOut = 1,
        NotAuthorized = 1,
        Rejected = 1,
        Refer = 1,
        Referral = 1,
        Voice = 11,
        /// <summary>
        /// Cancelled (2) and UserCancelled (3) are separate values, so a check for one misses the
        /// other; PendingVoid counts as 2 here.
        /// </summary>
        Cancelled = 2,
        Canceled = 2,
        CancelledByCardholder = 2,
        Aborted = 2,
        ApiCancel = 2,
        InterruptedByUser = 2,
        PendingVoid = 2,
        UserCancelled = 3,
        Timeout = 4,
        NoHostDataReceived = 4,
        Unknown = 5,
        UnknownAuthorizationStatus = 5,
        Unspecified = 5,
        NotProcessed = 5,
        Other = 5,
        WaitingAdditionalInput = 6,
        WaitingSignatureVerification = 6,
        Continuing = 6,
        Retry = 6,
        Processing = 7,
        Error = 8,
        Failed = 8,
        Failure = 8,
        DeviceError = 8
    }

    /// <summary>The outcome of an operation at the terminal.</summary>
    public enum ResultCode
    {
        /// <summary>
        /// Success is 0 and the default, so an unset ResultCode reads as Success. Each of the
        /// values 2 to 5 groups the names of one prompt, such as signature (3) or voice referral
        /// (4).
        /// </summary>
        Success = 0,
        Successful = 0,
        Succeeded = 0,
        Approved = 0,
        Normal = 0,
        Declined = 0,
        Error = 1,
        Fail = 1,
        Failed = 1,
        Failure = 1,
        SystemError = 1,
        Canceled = 1,
        Cancelled = 1,
        TransactionPending = 1,
        ActionRequired = 2,
        PrintCustomerReceiptVerification = 2,
        MagstripeConfirm = 2,
        SignatureRequired = 3,
        SignatureVerification = 3,
        ApprovedWithSignatureRequired = 3,
        VoiceAuthentication = 4,
        Referal = 4,
        CashbackConfirmation = 5
    }

    /// <summary>The kind of a transaction.</summary>
    public enum TransactionType
    {
        /// <summary>
        /// Unknown is 0, so an unset type reads as Unknown. TransactionResponseValidationService
        /// compares a response's type with the type asked for, logs a mismatch as a warning and
        /// overwrites it.
        /// </summary>
        Unknown = 0,
        None = 0,
        NotAssigned = 0,
        NotSet = 0,
        Other = 0,
        Purchase = 1,
        PURCHASE = 1,
        Sale = 1,
        Payment = 1,
        Approve = 1,
        AuthorizationSale = 1,
        ForceSale = 1,
        Cash = 1,
        CashAdvance = 1,
        Refund = 2,
        REFUND = 2,
        Credit = 2,
        PurchaseReturn = 2,
        Void = 3,
        VOID = 3,
        VoidPurchase = 3,
        VoidSale = 3,
        Cancellation = 3,
        CancelTransaction = 3,
        PreAuth = 4,
        PRE_AUTH = 4,
        PRE_AUTHORIZATION = 4,
        Authorisation = 4,
        Authorize = 4,
        FinalizePreAuth = 5,
        FINALISE_PREAUTH = 5,
        PREAUTH_COMPLETION = 5,
        Completion = 5,
        Capture = 5,
        AuthorizeCaptureCompletion = 5,
        UpdatePreAuth = 6,
        CancelPreAuth = 7,
        VOID_PREAUTH = 7,
        /// <summary>
        /// Only GET_LAST_TRANSACTION (8) and LAST (12) make TransactionResponseValidationService
        /// skip its approval checks. GetLastResponse (9), GetLastTransaction (10), GetTransaction
        /// (11) and LastTransactionInquiry (13) are distinct values, so an approved response of
        /// those types is checked like a purchase.
        /// </summary>
        GET_LAST_TRANSACTION = 8,
        GetLastResponse = 9,
        GetLastTransaction = 10,
        GetTransaction = 11,
        LAST = 12,
        LastTransactionInquiry = 13,
        ZReport = 14
    }

    /// <summary>The kind of card or payment.</summary>
    public enum TenderType
    {
        /// <summary>
        /// Unknown is 0, so a request or response that never sets TenderType reads as Unknown;
        /// Error is an alias of it, not a value of its own.
        /// </summary>
        Unknown = 0,
        None = 0,
        NotSet = 0,
        Undefined = 0,
        Unspecified = 0,
        Error = 0,
        Credit = 1,
        CreditCard = 1,
        Visa = 1,
        Mastercard = 1,
        ContactlessCard = 1,
        CreditPrivateLabels = 1,
        /// <summary>
        /// IsraCredit (17) and Immediate (18) sit among the credit names but have values of their
        /// own, so a test for Credit (1) does not match them, while it does match Regular.
        /// </summary>
        IsraCredit = 17,
        Regular = 1,
        Immediate = 18,
        Debit = 2,
        DebitCard = 2,
        Gift = 3,
        PrepaidCard = 3,
        Cash = 4,
        CashOrCheck = 4,
        QREndorsed = 5,
        Alipay = 5,
        AlipayPayWallet = 5,
        Installments = 7,
        EBT = 9,
        EBTFood = 9,
        EBTCash = 10,
        OtherBanking = 15,
        Transfer = 16
    }

    /// <summary>How the cardholder was verified.</summary>
    public enum EFTVerificationMethod
    {
        /// <summary>
        /// The numbers run from 0 to 16 with gaps at 5, 8, 9 and 13. Unknown sits at 6, so an unset
        /// VerificationMethod reads as None, not as Unknown.
        /// </summary>
        None = 0,
        NoVerification = 0,
        NotApplicable = 0,
        NoneOfTheAbove = 0,
        ContactlessEMVnoPIN = 0,
        SwipedNotSigned = 0,
        MagNoPin = 0,
        Signature = 1,
        SignatureVerification = 1,
        PartialSign = 1,
        OnlinePIN = 2,
        PIN = 2,
        Pin = 2,
        EMV_ChipAndPIN = 2,
        ChipAndPin = 2,
        ChipOnline = 2,
        MagOnline = 2,
        OfflinePIN = 3,
        ChipOffline = 3,
        PinAndSignature = 4,
        Both = 4,
        EMV_ChipAndPINSignature = 4,
        Unknown = 6,
        UNKNOWN = 6,
        Unknown2 = 6,
        Unspecified = 6,
        NotDefined = 6,
        Mobile = 7,
        CDCVM = 7,
        EWallet = 7,
        OBD = 7,
        Manual = 10,
        ManualEntry = 10,
        Keyed_CustomerPresent = 10,
        MailelectronicCommeCommerceIndicator = 10,
        PAN = 10,
        EMV_ContactlessMSD = 11,
        MagneticStripeReader = 12,
        Swiped = 12,
        Track2 = 12,
        EMV_MagStripeFallback = 12,
        CardOnFallback = 12,
        CardInChip = 14,
        Chip = 15,
        QuickChipRead = 16
    }

    /// <summary>The kind of a receipt.</summary>
    public enum ReceiptType
    {
        /// <summary>
        /// Merchant is 0, so a Receipt built with the parameterless constructor, such as the one a
        /// new ReportResponse holds, is a merchant receipt until its type is set. Combined shares 1
        /// with Customer, so the two can't be told apart by type.
        /// </summary>
        Merchant = 0,
        MERCHANT = 0,
        MerchantCopy = 0,
        MerchantReceipt = 0,
        Customer = 1,
        CUSTOMER = 1,
        CustomerCopy = 1,
        CustomerReceipt = 1,
        Combined = 1,
        XReport = 2,
        Xreport = 2,
        X_READ = 2,
        ReportX = 2,
        Current = 2,
        CashierReport = 2,
        BalanceReport = 2,
        ZReport = 3,
        Zreport = 3,
        ReportZ = 3,
        ZReportReceipt = 3,
        EndOfDay = 3,
        EOD = 3,
        EodReport = 3,
        EndOfShift = 3,
        BATCH_CLOSE = 3,
        Daily = 6,
        Promotional = 4,
        Report = 5,
        ReportReceipt = 5,
        Weekly = 5
    }

    /// <summary>What a verification asks for.</summary>
    public enum VerificationType
    {
        /// <summary>
        /// Signature is 0, so a Verification whose type is never set reads as a signature request.
        /// The numbers skip 3 and 12, and BOOLEAN and Confirm share 11 with LocalTransactionType.
        /// </summary>
        Signature = 0,
        SignatureConfirmation = 0,
        SignaturePrompt = 0,
        SignatureRequired = 0,
        CardData = 1,
        CheckCardData = 1,
        Check = 1,
        AMMOUNT_BREAKDOWN = 2,
        NumericalEntry = 2,
        AmountFirstInstallment = 4,
        AmountAccumulatingInstallments = 5,
        VoiceAuthentication = 6,
        VoiceAuthCode = 6,
        VoiceAuthorisation = 6,
        VoiceReferral = 6,
        VoiceReferralConfirmation = 6,
        VerifyVoiceAuthCode = 6,
        Print = 7,
        VerifyReceipt = 7,
        AccountCustomerReceiptRequired = 7,
        OutOfPaperConfirmation = 8,
        VerifyRefillPaperRoll = 8,
        EBT = 9,
        NumberOfInstallments = 10,
        YesNoText = 11,
        Confirm = 11,
        BOOLEAN = 11,
        LocalTransactionType = 11,
        STRING = 13
    }

    /// <summary>The kind of value a verification takes.</summary>
    public enum DataType
    {
        String = 0,
        Text = 0,
        Alphanumeric = 0,
        Image = 0,
        Options = 0,
        Numeric = 1,
        IntegerBetween = 1,
        Bool = 3,
        Boolean = 3
    }

    /// <summary>The size of a receipt line.</summary>
    public enum TextSize
    {
        Small = 0,
        Normal = 0,
        Medium = 1,
        Large = 2
    }

    /// <summary>The weight of a receipt line.</summary>
    public enum TextWeight
    {
        Regular = 0,
        Bold = 1
    }

    /// <summary>The outcome of starting or finishing a session.</summary>
    public enum SessionResponse
    {
        Success = 0,
        SUCCESS = 0,
        OK = 0,
        FailedStart = 1,
        Error = 1,
        ERROR = 1,
        Failure = 1,
        FAILURE = 1,
        UnknownError = 1,
        FailedFinish = 2,
        ErrorClosing = 2,
        AlreadyOpened = 3,
        NotOpen = 4
    }

    /// <summary>The request parameter that an argument error is about.</summary>
    public enum ParamName
    {
        /// <summary>
        /// Members have no explicit numbers, so each takes its position from 0: Amount is 0 and
        /// bankCode is 5. Inserting a member shifts the number of every later one.
        /// </summary>
        Amount,
        AmountBreakdown,
        AmountCashback,
        AmountTip,
        AmountTotal,
        bankCode,
        CardNumber,
        CashbackAmount,
        CashOutAmount,
        ClientReferenceId,
        CurrencyCode,
        EFTTransactionId,
        EFTTransactionIdentification,
        FiscalAmount,
        IgnoreMsg,
        LastBatchID,
        OriginalDocumentNumber,
        OriginalEFTTransactionId,
        OriginalIds,
        PointAmount,
        QRCode,
        Reference,
        SurchargeAmount,
        TaxAmount,
        TenderType,
        TipAmount,
        Token,
        TotalAmount,
        TransactionId,
        UID
    }

    /// <summary>How the card was read.</summary>
    public enum EntryMethod
    {
        /// <summary>
        /// Any is 0, so a Notification or CardReadDetails whose EntryMethod is never set reads as
        /// Any, not None or Unknown.
        /// </summary>
        Any,
        None,
        Unknown,
        Swipe,
        Tap,
        Insert
    }
}
