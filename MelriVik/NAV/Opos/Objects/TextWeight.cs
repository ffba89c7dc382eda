/*
 * NORMAL is 0, so an unset text weight reads as normal.
 */
namespace MelriVik.NAV.Opos.Objects
{
    public enum TextWeight
    {
        NORMAL = 0,
        BOLD = 1,
    }
}
