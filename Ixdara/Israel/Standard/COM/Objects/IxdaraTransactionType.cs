namespace Ixdara.Israel.Standard.COM.Objects
{  
    /// <summary>
    /// Numeric transaction-type codes sent to the terminal; the numbers are fixed protocol values
    /// and are not contiguous, so keep each one as written.
    /// </summary>
    class IxdaraTransactionType
    {
        public IxdaraTransactionType()
        {
        }

        /// <summary>
        ///  Charge - 1
        /// </summary>
        internal static int Charge = 1;

        /// <summary>
        ///  Unloading - 2
        /// </summary>
        internal static int Unloading = 2;

        /// <summary>
        ///  Forced transaction - 3
        /// </summary>
        internal static int ForcedTransaction = 3;

        /// <summary>
        ///  Cash back - 6
        /// </summary>
        internal static int Cashback = 6;

        /// <summary>
        ///  Cash - 7
        /// </summary>
        internal static int Cash = 7;

        /// <summary>
        ///  Standing order - 11
        /// </summary>
        internal static int StandingOrder = 11;

        /// <summary>
        ///  Balance check - 30
        /// </summary>
        internal static int BalanceCheck = 30;

        /// <summary>
        ///  Refund - 53
        /// </summary>
        internal static int Refund = 53;

        /// <summary>
        ///  Loading - 55
        /// </summary>
        internal static int Loading = 55;
    }
}
