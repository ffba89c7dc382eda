namespace MelriVik.NAV.Opos
{
    /// <summary>
    /// The numbers are fixed; 0 is left alignment.
    /// </summary>
    public enum LogoAlign
    {
        Left = 0,
        Center = 1,
        Right = 2,

        LOGO_ALIGN_CENTER = Center,
        LOGO_ALIGN_RIGHT = Right,

        // The names that the virtual printer gives them.
        CENTER = Center,
        RIGHT = Right
    }
}
