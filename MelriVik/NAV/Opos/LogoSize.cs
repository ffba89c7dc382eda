/*
 * The upper-case names are aliases that share values, so ToString may return either name for 1 to
 * 3.
 */
namespace MelriVik.NAV.Opos
{
    public enum LogoSize
    {
        Normal = 0,
        DoubleWide = 1,
        DoubleHigh = 2,
        DoubleWideAndHigh = 3,

        LOGO_SIZE_DOUBLE_WIDTH = DoubleWide,
        LOGO_SIZE_DOUBLE_HEIGHT = DoubleHigh,
        LOGO_SIZE_DOUBLE = DoubleWideAndHigh

    }

}
