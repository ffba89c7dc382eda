/*
 * Success is 0; the other values mark an error or a further need.
 */
namespace MelriVik.NAV.Opos.Objects
{
    public enum ResultCode
    {
        Success = 0,
        Error = 1,
        InfoNeeded = 2,
        SignNeed = 3,
        VoiceNeed = 4,
        CBConfNeed = 5,
        CardDataNeeded = 6
    }
}
