using MelveDex.Plugin.Velletix.Standard.VelletixService;

namespace MelveDex.Plugin.Velletix.Standard
{
    /// <summary>Status of the terminal's transaction manager.</summary>
    internal enum Status
    {
        Undefined = 0,
        Processing = 1,
        ActionRequired = 2,
        Finished = 3
    }

    /// <summary>Reason codes of the terminal's transaction and payment managers.</summary>
    internal enum ReasonCode
    {
        Undefined = 0,
        TransactionStarted = 1,
        PaymentRequired = 2,
        TransactionProcessed = 3,
        PinEntryComplete = 4,
        Cancel = 9,
        SignatureRequired = 23,
        AddressVerificationFailed = 25,
        VoiceReferral = 30,
        TransactionCompleted = 37,
        NoConnection = 55,
        SignatureVerification = 66
    }

    /// <summary>
    /// The state of one transaction manager as the plug-in reads it: its status, reason code, the
    /// reason code of its payment manager, and its progress text.
    /// </summary>
    internal class ManagerInfo
    {
        public Status Status { get; }
        public ReasonCode ReasonCode { get; }
        public ReasonCode StatusData { get; }
        public string ProgressMessage { get; }

        public bool ActionNeeded => Status == Status.ActionRequired;

        /// <summary>The transaction has ended, or waits for a decision of the POS other than its payment.</summary>
        public bool IsLastMessage => Status == Status.Finished || (ActionNeeded && ReasonCode != ReasonCode.PaymentRequired);

        public ManagerInfo(TransactionManager manager)
        {
            Status = (Status)(manager?.Status?.Status ?? 0);
            ReasonCode = (ReasonCode)(manager?.Status?.ReasonCode ?? 0);
            StatusData = (ReasonCode)((manager?.Status?.StatusData as PaymentManagerProcessing)?.ReasonCode ?? 0);
            ProgressMessage = manager?.Status?.Description;
        }

        public string GetInfoString()
        {
            return $"Status={Status}, ReasonCode={ReasonCode}, StatusData={StatusData}, Message={ProgressMessage}";
        }
    }
}
