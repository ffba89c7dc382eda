namespace MelriVik.NAV.Opos
{
    /// <summary>
    /// 3 means both double wide and double high.
    /// </summary>
    public enum LogoSize
    {
        Normal = 0,
        DoubleWide = 1,
        DoubleHigh = 2,
        DoubleWideAndHigh = 3

    }

}
