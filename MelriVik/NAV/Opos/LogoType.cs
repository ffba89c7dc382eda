/*
 * Logo source kinds; None is 0, the value an unset field holds.
 */
namespace MelriVik.NAV.Opos
{
    public enum LogoType
    {
        None = 0,
        POSImage = 1,
        EpsonFlash = 2

    }

}
