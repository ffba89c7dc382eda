/*
 * Session outcomes 0 to 6, with NotSupported set apart at 100.
 */
namespace MelriVik.NAV.Opos.Objects
{
    public enum SessionResponse
    {
        Success = 0,
        StartingSessionUnsuccessful = 1,
        FinishSessionUnsuccessful = 2,
        SessionAlreadyStarted = 3,
        NoSessionStarted = 4,
        ACCEPTED = 5,
        CANCELED = 6,
        NotSupported = 100
    }
}
