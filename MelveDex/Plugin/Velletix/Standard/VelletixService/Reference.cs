// The service proxy of the terminal's local Velletix (Optomany) standard integration service. The
// generated proxy was missing from the repository; this contract and client are written from the
// plug-in's calls, with only the operations and members it uses.
using System;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading.Tasks;

namespace MelveDex.Plugin.Velletix.Standard.VelletixService
{
    /// <summary>
    /// Holds the XML namespace shared by the service contract and every data contract; client and
    /// service must agree on it, or data members are read as defaults and operations do not match.
    /// </summary>
    internal static class Contract
    {
        internal const string Namespace = "http://velletix/standardintegration";
    }

    /// <summary>
    /// Synchronous operations as the channel exposes them, each wrapped by the client below. Each
    /// operation's SOAP action is built from the contract namespace, the interface name and the
    /// method name, so renaming either the interface or a method changes what the service is asked
    /// to do.
    /// </summary>
    [ServiceContract(Namespace = Contract.Namespace)]
    public interface IStandardIntegrationService
    {
        [OperationContract] int RetrieveStatus();
        [OperationContract] void PerformLogOn(LogOnDetails details);
        [OperationContract] void PerformLogOff();
        [OperationContract] UpdateManager[] RetrieveUpdateManagers();
        [OperationContract] void StartInstallUpdate(string updateManagerId, InstallUpdateDetails details);
        [OperationContract] LogUploadManager[] RetrieveLogUploadManagers();
        [OperationContract] LogUploadManager RetrieveLogUploadManager(string logUploadManagerId);
        [OperationContract] void StartUploadLogData(LogUploadDetails details);
        [OperationContract] TransactionStorageManager[] RetrieveTransactionStorageManagers();
        [OperationContract] void StartStoredTransactionSubmission(StoredTransactionSubmissionDetails details);
        /// <summary>
        /// Returns the new transaction's ID as a Guid, while StartPayment, CancelTransaction and
        /// RetrieveTransactionManager take IDs as strings, so a Guid has to be turned into text
        /// before it is passed.
        /// </summary>
        [OperationContract] Guid StartTransaction(TransactionDetails details);
        [OperationContract] TransactionManager[] RetrieveTransactionManagers();
        [OperationContract] TransactionManager RetrieveTransactionManager(string transactionManagerId);
        [OperationContract] string StartPayment(string transactionId, PaymentDetails details);
        [OperationContract] void CancelTransaction(string transactionId, CancelTransactionDetails details);
        /// <summary>
        /// These decision operations carry only the decision or referral details, with no
        /// transaction or manager ID.
        /// </summary>
        [OperationContract] void ProcessingDecisionMadeCardholderSignatureVerification(bool decision);
        [OperationContract] void ProcessingDecisionMadePaymentResultConfirmation(bool decision);
        [OperationContract] void ProcessingDecisionMadeVoiceReferral(VoiceReferralDetails details);
        [OperationContract] void ProcessingDecisionMadeAddressVerificationResultVerification(bool decision);
    }

    /// <summary>
    /// The client of the service. The generated proxy names its endpoint WSHttpBinding; Mono's WCF
    /// has no WS-* security, so the endpoint uses a plain SOAP 1.1 HTTP binding.
    /// </summary>
    public class StandardIntegrationServiceClient : ClientBase<IStandardIntegrationService>
    {
        /// <summary>
        /// GetBinding ignores this value, so its single member affects only the constructor's
        /// signature.
        /// </summary>
        public enum EndpointConfiguration
        {
            WSHttpBinding_IStandardIntegrationService
        }

        /// <summary>
        /// remoteAddress must be an absolute URI; EndpointAddress throws on text that is not one,
        /// so a bad address fails here rather than at the first call.
        /// </summary>
        public StandardIntegrationServiceClient(EndpointConfiguration endpointConfiguration, string remoteAddress)
            : base(GetBinding(endpointConfiguration), new EndpointAddress(remoteAddress))
        {
        }

        /// <summary>
        /// Builds a new binding for every client. MaxReceivedMessageSize is raised from the default
        /// of 65536 bytes to int.MaxValue, so large replies, such as transaction managers carrying
        /// receipt lines, are not rejected. SendTimeout limits each request and reply to 30 seconds
        /// before a TimeoutException is thrown.
        /// </summary>
        private static Binding GetBinding(EndpointConfiguration endpointConfiguration)
        {
            return new BasicHttpBinding()
            {
                MaxReceivedMessageSize = int.MaxValue,
                SendTimeout = TimeSpan.FromSeconds(30)
            };
        }

        /// <summary>
        /// Each Async method runs the blocking channel call on a thread-pool thread through
        /// Task.Run, so a fault or timeout surfaces only when the returned task is awaited.
        /// </summary>
        public Task<int> RetrieveStatusAsync() => Task.Run(() => Channel.RetrieveStatus());
        public Task PerformLogOnAsync(LogOnDetails details) => Task.Run(() => Channel.PerformLogOn(details));
        public Task PerformLogOffAsync() => Task.Run(() => Channel.PerformLogOff());
        /// <summary>
        /// Array-returning wrappers turn a null reply into an empty array, so callers can enumerate
        /// the result without a null check; the single-object wrappers for a log upload manager or
        /// a transaction manager pass null through.
        /// </summary>
        public Task<UpdateManager[]> RetrieveUpdateManagersAsync() => Task.Run(() => Channel.RetrieveUpdateManagers() ?? new UpdateManager[0]);
        public Task StartInstallUpdateAsync(string updateManagerId, InstallUpdateDetails details) => Task.Run(() => Channel.StartInstallUpdate(updateManagerId, details));
        public Task<LogUploadManager[]> RetrieveLogUploadManagersAsync() => Task.Run(() => Channel.RetrieveLogUploadManagers() ?? new LogUploadManager[0]);
        public Task<LogUploadManager> RetrieveLogUploadManagerAsync(string logUploadManagerId) => Task.Run(() => Channel.RetrieveLogUploadManager(logUploadManagerId));
        public Task StartUploadLogDataAsync(LogUploadDetails details) => Task.Run(() => Channel.StartUploadLogData(details));
        public Task<TransactionStorageManager[]> RetrieveTransactionStorageManagersAsync() => Task.Run(() => Channel.RetrieveTransactionStorageManagers() ?? new TransactionStorageManager[0]);
        public Task StartStoredTransactionSubmissionAsync(StoredTransactionSubmissionDetails details) => Task.Run(() => Channel.StartStoredTransactionSubmission(details));
        public Task<Guid> StartTransactionAsync(TransactionDetails details) => Task.Run(() => Channel.StartTransaction(details));
        public Task<TransactionManager[]> RetrieveTransactionManagersAsync() => Task.Run(() => Channel.RetrieveTransactionManagers() ?? new TransactionManager[0]);
        public Task<TransactionManager> RetrieveTransactionManagerAsync(string transactionManagerId) => Task.Run(() => Channel.RetrieveTransactionManager(transactionManagerId));
        public Task<string> StartPaymentAsync(string transactionId, PaymentDetails details) => Task.Run(() => Channel.StartPayment(transactionId, details));
        public Task CancelTransactionAsync(string transactionId, CancelTransactionDetails details) => Task.Run(() => Channel.CancelTransaction(transactionId, details));
        public Task ProcessingDecisionMadeCardholderSignatureVerificationAsync(bool decision) => Task.Run(() => Channel.ProcessingDecisionMadeCardholderSignatureVerification(decision));
        public Task ProcessingDecisionMadePaymentResultConfirmationAsync(bool decision) => Task.Run(() => Channel.ProcessingDecisionMadePaymentResultConfirmation(decision));
        public Task ProcessingDecisionMadeVoiceReferralAsync(VoiceReferralDetails details) => Task.Run(() => Channel.ProcessingDecisionMadeVoiceReferral(details));
        public Task ProcessingDecisionMadeAddressVerificationResultVerificationAsync(bool decision) => Task.Run(() => Channel.ProcessingDecisionMadeAddressVerificationResultVerification(decision));
    }

    /// <summary>
    /// No DataMember has an Order, so the serializer writes members in alphabetical order; here
    /// that is LogOnId, LogOnPassword, MerchantDepartmentId.
    /// </summary>
    [DataContract(Namespace = Contract.Namespace)]
    public class LogOnDetails
    {
        [DataMember] public string LogOnId { get; set; }
        [DataMember] public string LogOnPassword { get; set; }
        [DataMember] public int MerchantDepartmentId { get; set; }
    }

    [DataContract(Namespace = Contract.Namespace)]
    public class UpdateManager
    {
        /// <summary>
        /// A Guid here, while StartInstallUpdate takes the update manager ID as a string.
        /// </summary>
        [DataMember] public Guid Id { get; set; }
        [DataMember] public PendingUpdateInformation[] PendingUpdateInformation { get; set; }
    }

    /// <summary>
    /// Has the same members as InstallUpdateDetails, so a pending entry can be copied field by
    /// field into the details for StartInstallUpdate.
    /// </summary>
    [DataContract(Namespace = Contract.Namespace)]
    public class PendingUpdateInformation
    {
        [DataMember] public string DeviceId { get; set; }
        [DataMember] public string DeviceTypeId { get; set; }
        [DataMember] public string DownloadType { get; set; }
        /// <summary>
        /// Non-nullable, so a date that the reply omits is left at DateTime.MinValue.
        /// </summary>
        [DataMember] public DateTime EarliestApplicationDate { get; set; }
        [DataMember] public DateTime LatestApplicationDate { get; set; }
        [DataMember] public string Version { get; set; }
    }

    [DataContract(Namespace = Contract.Namespace)]
    public class InstallUpdateDetails
    {
        [DataMember] public string DeviceId { get; set; }
        [DataMember] public string DeviceTypeId { get; set; }
        [DataMember] public string DownloadType { get; set; }
        [DataMember] public DateTime EarliestApplicationDate { get; set; }
        [DataMember] public DateTime LatestApplicationDate { get; set; }
        [DataMember] public string Version { get; set; }
    }

    [DataContract(Namespace = Contract.Namespace)]
    public class LogUploadManager
    {
        [DataMember] public Guid Id { get; set; }
        /// <summary>
        /// The integer that LogUploadManagerStatus.GetStatusMessage turns into text: 0 to 3 have
        /// names, and any other value reads Unknown status.
        /// </summary>
        [DataMember] public int Status { get; set; }
        [DataMember] public int ProgressPercentage { get; set; }
    }

    [DataContract(Namespace = Contract.Namespace)]
    public class LogUploadDetails
    {
        /// <summary>
        /// The serializer writes each date with the offset its Kind implies: UTC with Z, local with
        /// the machine's offset, and unspecified with none.
        /// </summary>
        [DataMember] public DateTime InclusiveFromDateTime { get; set; }
        [DataMember] public DateTime InclusiveToDateTime { get; set; }
    }

    [DataContract(Namespace = Contract.Namespace)]
    public class TransactionStorageManager
    {
        [DataMember] public int OutstandingTransactionSummarySubmissions { get; set; }
        [DataMember] public int SubmissionStatus { get; set; }
    }

    [DataContract(Namespace = Contract.Namespace)]
    public class StoredTransactionSubmissionDetails
    {
        [DataMember] public bool PerformFullSettlement { get; set; }
    }

    [DataContract(Namespace = Contract.Namespace)]
    public class TransactionDetails
    {
        [DataMember] public int AuthorizationType { get; set; }
        [DataMember] public string CardAcceptorTransactionReference { get; set; }
        [DataMember] public TransactionAmount Amount { get; set; }
    }

    [DataContract(Namespace = Contract.Namespace)]
    public class TransactionAmount
    {
        /// <summary>
        /// decimal keeps the amounts exact. TotalAmount is a member of its own and is not computed
        /// here from Amount, Gratuity, Cashback and Surcharge, so the caller has to fill it.
        /// </summary>
        [DataMember] public decimal Amount { get; set; }
        [DataMember] public decimal TotalAmount { get; set; }
        [DataMember] public decimal Gratuity { get; set; }
        [DataMember] public decimal Cashback { get; set; }
        [DataMember] public decimal Surcharge { get; set; }
        [DataMember] public int CurrencyId { get; set; }
    }

    [DataContract(Namespace = Contract.Namespace)]
    public class PaymentDetails
    {
        /// <summary>
        /// Same type as SupportedPaymentProcessor.PaymentProcessorId, which the
        /// TransactionStartedPaymentRequired status data lists.
        /// </summary>
        [DataMember] public Guid PaymentProcessorId { get; set; }
        [DataMember] public TransactionAmount Amount { get; set; }
    }

    /// <summary>
    /// Has no members, so it is sent as an empty element.
    /// </summary>
    [DataContract(Namespace = Contract.Namespace)]
    public class CancelTransactionDetails
    {
    }

    [DataContract(Namespace = Contract.Namespace)]
    public class VoiceReferralDetails
    {
        [DataMember] public bool Decision { get; set; }
        [DataMember] public string AuthorizationCode { get; set; }
    }

    [DataContract(Namespace = Contract.Namespace)]
    public class TransactionManager
    {
        [DataMember] public Guid Id { get; set; }
        [DataMember] public TransactionManagerStatus Status { get; set; }
        [DataMember] public Transaction Transaction { get; set; }
    }

    /// <summary>
    /// StatusData is declared as object, so the serializer can accept only the concrete types
    /// listed here; a reply carrying an unlisted type fails to deserialize.
    /// </summary>
    [DataContract(Namespace = Contract.Namespace)]
    [KnownType(typeof(TransactionStartedPaymentRequired))]
    [KnownType(typeof(PaymentManagerProcessing))]
    [KnownType(typeof(VerifyAddressVerificationResult))]
    public class TransactionManagerStatus
    {
        /// <summary>
        /// ManagerInfo casts Status and ReasonCode to its enums; a number with no enum name stays
        /// as that number, for example a ReasonCode of 7.
        /// </summary>
        [DataMember] public int Status { get; set; }
        [DataMember] public int ReasonCode { get; set; }
        [DataMember] public string Description { get; set; }
        /// <summary>
        /// ManagerInfo reads this as PaymentManagerProcessing; any other type, or null, gives a
        /// reason code of 0 there.
        /// </summary>
        [DataMember] public object StatusData { get; set; }
    }

    [DataContract(Namespace = Contract.Namespace)]
    public class TransactionStartedPaymentRequired
    {
        /// <summary>
        /// Null if the reply omits it; nothing here substitutes an empty array.
        /// </summary>
        [DataMember] public SupportedPaymentProcessor[] SupportedPaymentProcessors { get; set; }
    }

    [DataContract(Namespace = Contract.Namespace)]
    public class SupportedPaymentProcessor
    {
        [DataMember] public Guid PaymentProcessorId { get; set; }
        [DataMember] public AmountPropertyListEntry[] PaymentAmountPropertyList { get; set; }
    }

    [DataContract(Namespace = Contract.Namespace)]
    public class AmountPropertyListEntry
    {
        /// <summary>
        /// The range of amounts a processor accepts for a property; nothing here checks an amount
        /// against it.
        /// </summary>
        [DataMember] public decimal MinimumValue { get; set; }
        [DataMember] public decimal MaximumValue { get; set; }
    }

    /// <summary>
    /// Its own StatusData is also declared as object, so VerifyAddressVerificationResult is listed
    /// here as a known type as well.
    /// </summary>
    [DataContract(Namespace = Contract.Namespace)]
    [KnownType(typeof(VerifyAddressVerificationResult))]
    public class PaymentManagerProcessing
    {
        [DataMember] public int ReasonCode { get; set; }
        [DataMember] public object StatusData { get; set; }
    }

    [DataContract(Namespace = Contract.Namespace)]
    public class VerifyAddressVerificationResult
    {
        [DataMember] public int AddressVerificationSystemHouseNumberResult { get; set; }
        [DataMember] public int AddressVerificationSystemPostcodeResult { get; set; }
        [DataMember] public int CardSecurityCodeResult { get; set; }
    }

    [DataContract(Namespace = Contract.Namespace)]
    public class Transaction
    {
        [DataMember] public Guid Id { get; set; }
        [DataMember] public string CardAcceptorTransactionReference { get; set; }
        [DataMember] public int AuthorizationType { get; set; }
        [DataMember] public TransactionAmount Amount { get; set; }
        /// <summary>
        /// The serializer does not run initializers when it reads a reply, so Payments is null if
        /// the reply omits it; the empty array applies only to instances created in code.
        /// </summary>
        [DataMember] public Payment[] Payments { get; set; } = new Payment[0];
    }

    [DataContract(Namespace = Contract.Namespace)]
    public class Payment
    {
        /// <summary>
        /// A string, unlike the Guid IDs of Transaction and TransactionManager.
        /// </summary>
        [DataMember] public string Id { get; set; }
        [DataMember] public CardDetails CardDetails { get; set; }
        [DataMember] public PrintReceipts PrintReceipts { get; set; }
    }

    [DataContract(Namespace = Contract.Namespace)]
    public class CardDetails
    {
        [DataMember] public string CardSchemeName { get; set; }
        [DataMember] public string ExpiryDateMM { get; set; }
        [DataMember] public string ExpiryDateYY { get; set; }
        [DataMember] public string StarredPrimaryAccountNumber { get; set; }
    }

    [DataContract(Namespace = Contract.Namespace)]
    public class PrintReceipts
    {
        [DataMember] public ReceiptPrintData[] ReceiptPrintData { get; set; }
    }

    [DataContract(Namespace = Contract.Namespace)]
    public class ReceiptPrintData
    {
        [DataMember] public int ReceiptType { get; set; }
        [DataMember] public ReceiptData ReceiptData { get; set; }
    }

    [DataContract(Namespace = Contract.Namespace)]
    public class ReceiptData
    {
        [DataMember] public ReceiptOutcome Outcome { get; set; }
        [DataMember] public int CardholderVerificationMethod { get; set; }
        /// <summary>
        /// May be null when the reply has no lines, like the other arrays here.
        /// </summary>
        [DataMember] public string[] ReceiptLines { get; set; }
    }

    [DataContract(Namespace = Contract.Namespace)]
    public class ReceiptOutcome
    {
        [DataMember] public int TransactionOutcome { get; set; }
    }
}
