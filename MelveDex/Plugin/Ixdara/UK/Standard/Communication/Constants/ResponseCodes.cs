namespace MelveDex.Plugin.Ixdara.UK.Standard.Communication.Constants
{
    /// <summary>
    /// The result code in the first field of a message on the main port. Negative codes are errors; a
    /// cancelled transaction is negative too but is still reported as a result.
    /// </summary>
    public enum ResponseCodes
    {
        Success = 0,
        Authorised = 1,
        Referred = 2,
        Declined = 3,
        RejectedOrReversed = 4,
        CommunicationsFailure = 5,
        UnspecifiedError = -1,
        LoginRequired = -2,
        Canceled = -3,
        CardWaitTimeout = -4,
        Timeout = -5,
        TransactionStoreUnavailable = -6,
        ServiceNotAllowed = -7,
        Unspecified = -99
    }
}
