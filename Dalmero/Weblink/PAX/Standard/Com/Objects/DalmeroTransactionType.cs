/*
 * Holds the transaction type strings that ResponseHandler compares against the type the terminal
 * reports.
 */
namespace Dalmero.Weblink.PAX.Standard.Com.Objects
{
    internal static class DalmeroTransactionType
    {
        public const string Sale = "SALE";
        public const string Refund = "REFUND";
        public const string Reversal = "REVERSAL";
        public const string Cashback = "CASHBACK";
    }
}
