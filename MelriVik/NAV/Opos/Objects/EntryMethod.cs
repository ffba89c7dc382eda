namespace MelriVik.NAV.Opos.Objects
{
    /// <summary>
    /// Any means the method is not set, while None means manual entry; do not treat them as the
    /// same.
    /// </summary>
    public enum EntryMethod
    {
        /// <summary>
        /// when not defined
        /// </summary>
        Any = 0,

        /// <summary>
        /// for manual
        /// </summary>
        None = 1,
        Unknown = 2,
        Swipe = 3,
        Tap = 4,
        Insert = 5
    }
}
