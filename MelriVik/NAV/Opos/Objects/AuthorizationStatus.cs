/*
 * Explicit values fix each outcome's number; Approved is 0, so an unset status reads as Approved.
 */
namespace MelriVik.NAV.Opos.Objects
{
    public enum AuthorizationStatus
    {
        Approved = 0,
        Declined = 1,
        Cancelled = 2,
        UserRejected = 3,
        TerminalOffline = 4,
        None = 5,
        WaitingForInput = 6,
        Pending = 7,
        FatalError = 8,
        // The virtual EFT's outcomes.
        Completed = 9,
        Failed = 10,
        NoAuth = 11
    }
}
