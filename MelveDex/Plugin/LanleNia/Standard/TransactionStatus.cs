/*
 * Three-character status codes. ResponseHandler.GetAuthStatus reads a bare three-character reply
 * field as one of these.
 */
namespace MelveDex.Plugin.LanleNia.Standard
{
    class TransactionStatus
    {
        /// <summary>
        /// Full and partial approval both map to Authorized, so the parsed result does not tell
        /// them apart.
        /// </summary>
        public const string Approved = "000";
        public const string PartialApproved = "010";

        public const string DeclinedByAcquirer = "100";
        /// <summary>
        /// GetAuthStatus does not list this code, so it maps to Error, as do BatchEmpty and
        /// BatteryLow.
        /// </summary>
        public const string CommunicationError = "110";
        public const string CancelledByUser = "120";
        public const string TimedOutOnUserInput = "130";
        public const string TransactionNotCompleted = "140";
        public const string BatchEmpty = "150";
        public const string DeclinedByMerchant = "160";
        public const string RecordNotFound = "170";
        public const string TransactionAlreadyVoided = "180";

        public const string InvalidECRParameter = "300";
        public const string BatteryLow = "310";
    }
}
