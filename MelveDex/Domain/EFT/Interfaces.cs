/*
 * Declares the contracts a payment plug-in implements. IPED builds on IEFT, which builds on
 * IPayFeatureFlag, so every terminal also reports its feature flags. Every other ability is a
 * separate interface, and a plug-in takes one on by implementing it. Each operation is
 * asynchronous, and most of them end in a TransactionResponse.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MelveDex.Domain.EFT
{
    /// <summary>
    /// Carries a single text message; IPED exposes it as its ProgressUpdate event.
    /// </summary>
    public delegate void EFTProgressUpdate(string message);

    /// <summary>What a payment plug-in supports, as flags.</summary>
    public interface IPayFeatureFlag
    {
        bool IsCashbackFromPOS { get; }
        bool IsCashbackOnTerminal { get; }
        bool IsTipFromPOS { get; }
        bool IsTipOnTerminal { get; }
        bool IsSurchargeFromPOS { get; }
        bool IsTaxFromPOS { get; }
        bool IsManualEntryFromPOS { get; }
        bool IsMOTOFromPOS { get; }
        bool IsTokenInResponse { get; }
        bool IsTokenEFT { get; }
        bool IsReferencedRefund { get; }
        bool IsStandaloneRefund { get; }
        bool IsVoidAny { get; }
        bool IsProductLevelBlocking { get; }
        bool IsVoucher { get; }
        /// <summary>
        /// When true, TransactionResponseValidationService rejects an approved response that has
        /// neither a customer nor a merchant receipt.
        /// </summary>
        bool IsReceiptInResponse { get; }
        bool IsVoidHandledAsRefund { get; }
        bool IsForceFlagPossible { get; }
        bool IsInstallmentFromPOS { get; }
        bool IsInstallmentFromPED { get; }
    }

    /// <summary>The payment part of an accessory.</summary>
    public interface IEFT : IPayFeatureFlag
    {
    }

    /// <summary>A payment terminal (PIN entry device): purchase, refund, void and the last transaction.</summary>
    public interface IPED : IEFT
    {
        event EFTProgressUpdate ProgressUpdate;
        Task<TransactionResponse> PurchaseAsync(PurchaseRequest purchaseRequest);
        Task<TransactionResponse> RefundAsync(RefundRequest refundRequest);
        Task<TransactionResponse> VoidAsync(VoidRequest voidRequest);
        Task<TransactionResponse> GetLastTransactionAsync();
        Task<string> GetLastRawTransactionDataAsync();
    }

    public interface IReport
    {
        Task<ReportResponse> XReportAsync();
        Task<ReportResponse> ZReportAsync();
    }

    public interface ICancel
    {
        Task CancelAsync();
    }

    public interface IGetTransaction
    {
        /// <summary>
        /// Both methods look a transaction up by a TransactionIdentification, the same type a
        /// request carries as OriginalIds.
        /// </summary>
        Task<TransactionResponse> GetTransactionAsync(TransactionIdentification originalIds);
        Task<string> GetRawTransactionAsync(TransactionIdentification originalIds);
    }

    public interface IVerification
    {
        Task<TransactionResponse> VerifyAsync(List<Verification> verifications, TransactionIdentification ids);
    }

    public interface ISignatureVerification
    {
        Task<TransactionResponse> VerifySignatureAsync(bool signatureConfirmation);
    }

    public interface IVoiceAuthentication
    {
        Task<TransactionResponse> ConfirmVoiceAuthenticationAsync(string authorizationCode);
    }

    public interface IPreAuth
    {
        Task<TransactionResponse> PreAuthAsync(PurchaseRequest purchaseRequest);
        Task<TransactionResponse> FinalizePreAuthAsync(FinalizePreAuthRequest finalizePreAuthRequest);
        /// <summary>
        /// UpdatePreAuthAsync and CancelPreAuthAsync have the same signatures as the methods of
        /// IUpdatePreAuth and ICancelPreAuth. In a class that implements these interfaces together,
        /// one public method of each name satisfies all of them.
        /// </summary>
        Task<TransactionResponse> UpdatePreAuthAsync(PurchaseRequest purchaseRequest);
        Task<TransactionResponse> CancelPreAuthAsync(VoidRequest voidRequest);
    }

    public interface IUpdatePreAuth
    {
        Task<TransactionResponse> UpdatePreAuthAsync(PurchaseRequest purchaseRequest);
    }

    public interface ICancelPreAuth
    {
        Task<TransactionResponse> CancelPreAuthAsync(VoidRequest voidRequest);
    }

    public interface IOfflineEFT
    {
        Task<TransactionResponse> PurchaseOfflineAsync(PurchaseRequest purchaseRequest);
    }

    public interface ICardData
    {
        Task<Dictionary<string, string>> GetCardData();
        Task<CardReadDetails> GetCardDetails(Notification notification);
    }

    public interface ICardVerification
    {
        Task<TransactionResponse> VerifyCardDataAsync(string cardData);
    }

    public interface IAmountConfirmation
    {
        Task<TransactionResponse> ConfirmAmountAsync(AmountBreakdown amountBreakdown);
    }

    public interface ISession
    {
        /// <summary>
        /// StartSessionAsync takes a transaction id and FinishSessionAsync takes nothing. Besides
        /// success and failure, SessionResponse has AlreadyOpened and NotOpen as outcomes.
        /// </summary>
        Task<SessionResponse> StartSessionAsync(string transactionId);
        Task<SessionResponse> FinishSessionAsync();
    }

    /// <summary>A plug-in that takes QR code payments.</summary>
    public interface IQR
    {
    }

    /// <summary>The gift card service a plug-in hands out (043's GiftCard).</summary>
    public interface IGiftCardService
    {
    }

    /// <summary>Imported statically by 043 (<c>using static MelveDex.Domain.EFT.Device</c>); it uses no member of it.</summary>
    public static class Device
    {
    }

    public interface ISignature
    {
        Task<Signature> SignatureCapture(string displayText);
    }

    public interface ITransactionDetails
    {
        Task SendTransactionDetails(TransactionDetails details);
        Task SetTransactionType(TransactionType type);
    }
}
