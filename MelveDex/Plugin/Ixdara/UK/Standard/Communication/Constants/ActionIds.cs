namespace MelveDex.Plugin.Ixdara.UK.Standard.Communication.Constants
{
    /// <summary>
    /// The action sent as the numeric second field of a CONTTXN request, telling the terminal how to go on
    /// with the transaction it is waiting on.
    /// </summary>
    public enum ActionIds
    {
        ContinueTransaction = 1,
        ReconnectToServer = 2,
        ReplaceAccount = 3,
        SignatureBankAuthorised = 4,
        SignatureBankRejected = 5,
        VoiceReferralAuthorised = 6,
        VoiceReferralRejected = 7,
        ReceiptPrinted = 8,
        ReceiptNotPrinted = 9,
        Reprint = 10
    }
}
