namespace MelveDex.Plugin.Ixdara.UK.Standard.Communication.Constants
{
    /// <summary>
    /// The status code in the third field of a message on the status port. Only the states the plugin
    /// acts on are named; any other code is a progress state whose text is passed on as progress.
    /// </summary>
    public enum StatusCodes
    {
        Unknown = -1,
        Ready = 0,
        LoginRequired = 1,
        UnexpectedLogin = 2,
        InvalidConfiguration = 3,
        ServerConnectionFailed = 4,
        ContinueRequired = 5,
        AuthReceived = 6,
        VerifySignature = 7,
        VoiceReferral = 8,
        CustomerReceiptRequired = 9,
        OutOfPaperConfirmationRequired = 10,
        MerchantReceipt = 11,
        CustomerReceipt = 12,
        ReportReceipt = 13
    }
}
