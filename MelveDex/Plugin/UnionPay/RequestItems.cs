/*
 * Holds the code strings the UnionPay request builders put into the two-character ApplicationType
 * and TransactionType slots, plus two computed values. TransactionDate and Verification are
 * recomputed on every read: the current local date as yyyyMMdd, and a number from 100 to 998.
 */
using System;

namespace MelveDex.Plugin.UnionPay
{
    internal static class RequestItems
    {
        public static string TransactionDate
        {
            get => DateTime.Now.ToString("yyyyMMdd");
        }

        public static string Verification
        {
            get => new Random().Next(100, 999).ToString();
        }

        public static class ApplicationType
        {
            public const string BankCard = "00";
            public const string QRCode = "01";
        }

        public static class UMSTransactionType
        {
            public const string Payment = "00";
            public const string Void = "01";
            public const string Refund = "02";
            public const string Balance = "03";
            public const string Reprint = "04";
            public const string CheckIn = "05";
            public const string Settlement = "06";
            public const string ReprintSettlement = "07";
            public const string GetTransaction = "10";
        }
    }
}
