/*
 * Describes a transaction to start: cashier, transaction IDs, currency, a tip-prompt flag and
 * integer amounts.
 */
namespace MelveDex.Plugin.LorsaDex.PAX.Requests
{
    class StartTransaction
    {
        public string cashierId { get; set; }
        public string posTransactionId { get; set; }
        public string currency { get; set; }
        public bool promptTip { get; set; }
        public int totalAmount { get; set; }
        public int tipAmount { get; set; }
        public int requestAmount { get; set; }
        public string transactionType { get; set; }
        /// <summary>
        /// Nullable, so a request can leave the original transaction ID unset.
        /// </summary>
        public int? originalTransactionId { get; set; }
    }
}
