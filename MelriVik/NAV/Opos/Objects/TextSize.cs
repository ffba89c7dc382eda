/*
 * Text sizes from SMALL, which is 0, up to BIG, which is 3.
 */
namespace MelriVik.NAV.Opos.Objects
{
    public enum TextSize
    {
        SMALL = 0,
        MEDIUM = 1,
        LARGE = 2,
        BIG = 3,
    }
}
