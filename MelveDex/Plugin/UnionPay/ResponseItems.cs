/*
 * Groups the string codes the terminal uses in its replies, which ResponseHandler compares against
 * UnionResponse fields. ResponseCode holds return codes, of which ProcessResponse and
 * ValidateZReportResponse treat only "00" as success. TransactionStatus holds per-transaction
 * status digits, which map to labels and authorisation, and CardType maps to tender types.
 */
namespace MelveDex.Plugin.UnionPay
{
    internal class ResponseItems
    {
        // Institution ID indicates digital wallet card
        public static class InstiutionID
        {
            public const string Alipay = "OZFB";
            public const string Wechat = "WXZF";
            public const string UnionPay = "YLSM";
        }

        public static class ResponseCode
        {
            public const string Success = "0";
            public const string ReportSuccess = "00";
            public const string UserCanceled = "XY";
            public const string OriginalTransactionDoesNotExist = "Y4";
            public const string CommunicationNotSuccessful = "Y5";
            public const string MessageError = "Y6";
            public const string HostNetworkError = "XO";
            public const string Recover = "M5";
            public const string NeedRecover = "Z0";
        }

        /// <summary>
        /// Only "0" counts as authorised here, alongside an empty status.
        /// </summary>
        public static class TransactionStatus
        {
            public const string Success = "0";
            public const string Timeout = "1";
            public const string Voided = "2";
            public const string Refunded = "3";
            public const string Reversed = "4";
            public const string Failed = "5";
        }

        public static class CardType
        {
            public const string Credit = "00";
            public const string Debit = "01";
            public const string Other = "02";
        }
    }
}
