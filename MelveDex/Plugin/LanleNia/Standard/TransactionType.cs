/*
 * Two-character transaction codes, one of which begins every request RequestHandler builds.
 */
namespace MelveDex.Plugin.LanleNia.Standard
{
    class TransactionType
    {
        /// <summary>
        /// ResponseHandler maps 00, 01, 02, 03 and 05 back to domain types; 04 and every other code
        /// become Other.
        /// </summary>
        public const string Purchase = "00";
        public const string PreAuth = "01";
        public const string Completion = "02";
        public const string Refund = "03";
        public const string Force = "04";
        public const string Void = "05";

        public const string Settlement = "20";
        public const string AutoSettlement = "21";
        public const string Reprint = "22";

        public const string RecallTransaction = "91";
    }
}
