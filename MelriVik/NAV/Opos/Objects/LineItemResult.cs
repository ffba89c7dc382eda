/*
 * Error is 0, so an unset result reads as Error.
 */
namespace MelriVik.NAV.Opos.Objects
{
    public enum LineItemResult
    {
        Error = 0,
        Success = 1
    }
}
