/*
 * Holds the txnType strings written into outgoing terminal requests. Several builders in
 * RequestConstructor assign one of these directly. CreatePurchaseRequest and
 * CreateFinalizePreAuthRequest instead receive txnType as an argument and compare it with Purchase
 * and PreAuthCompletion to decide which fields to fill.
 */
namespace MelveDex.Plugin.Moneris.Standard.Constants
{
    public class MonerisTransactionType
    {
        public const string Init = "initialization";
        public const string Pair = "pair";
        public const string Unpair = "unpair";
        public const string SetTip = "setTip";
        public const string CardRead = "cardRead";
        public const string BatchClose = "batchClose";
        public const string OpenTotal = "openTotal";
        public const string Purchase = "purchase";
        public const string PreAuth = "preauth";
        public const string PreAuthCompletion = "completion";
        public const string PurchaseCorrect = "purchaseCorrection";
        public const string Refund = "refund";
        public const string GetReceipt = "getReceipt";
        public const string Cashback = "cashback";
        public const string Surcharge = "surcharge";
    }
}
