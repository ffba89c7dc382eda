namespace Ixdara.Israel.Standard.COM.Objects
{
    /// <summary>
    /// Result codes of a parameter update; both 1 and 2 leave the terminal usable, only 3 is a
    /// failure.
    /// </summary>
    class ShvaStatus
    {
        public ShvaStatus()
        {
        }

        // === Status codes

        /// <summary>

        /// 1 Update completed successfully, or parameter file is up to date

        /// </summary>
        internal static int UpdateCompletedSuccessfully = 1;

        /// <summary>

        /// 2: No updates needed

        /// </summary>
        internal static int NoUpdatesNeeded = 2;

        /// <summary>

        /// 3: Update failed

        /// </summary>
        internal static int UpdateFailed = 3;

    }
}
