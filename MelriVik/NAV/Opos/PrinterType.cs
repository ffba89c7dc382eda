/*
 * Windows is 0; the others follow as 1 to 4.
 */
namespace MelriVik.NAV.Opos
{
    public enum PrinterType
    {
        Windows = 0,
        OPOS,
        Virtual,
        eMail,
        WinPrinter
    }
}
