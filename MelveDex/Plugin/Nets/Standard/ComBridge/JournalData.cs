/*
 * Holds one journal record reported by the terminal, with the transaction kind stored as an enum.
 * SetTransactionType maps the terminal's numeric code onto that enum, and ToString renders every
 * field for logging.
 */
using System;

namespace MelveDex.Plugin.Nets.Standard.ComBridge
{
    /// <summary>
    /// The members take the default values 0 to 5 in order, and SetTransactionType relies on that
    /// when it parses the numeric code.
    /// </summary>
    public enum NetsTransactionType
    {
        PURCHASE,
        REFUND,
        ORIGINALAUTHORIZATION,
        SUPPAUTHORIZATION,
        CAPTURE,
        REVERSAL
    }
    public class JournalData
    {

        public string BatchNumber { get; set; }
        public string ReconciliationDate { get; set; }
        public int ReconciliationIndicator { get; set; }
        public int Amount { get; set; }
        public string Currency { get; set; }
        public int CardReconciliationCounterId { get; set; }
        public string CardReconciliationCounterName { get; set; }
        public int HasFinancielImpact { get; set; }
        public int Stan { get; set; }
        public string PsamId { get; set; }
        public string Pan { get; set; }
        public string ResponseCode { get; set; }
        public string TransactionId { get; set; }
        public NetsTransactionType TransactionType { get; set; }

        /// <summary>
        /// The number is parsed as text, so 1 gives REFUND and 5 gives REVERSAL. A number outside 0
        /// to 5 also parses and gives an enum value with no name, which prints as the number.
        /// </summary>
        public void SetTransactionType(int type)
        {
            NetsTransactionType nett = NetsTransactionType.PURCHASE;
            Enum.TryParse(type.ToString(), out nett);
            TransactionType = nett;
        }

        public override string ToString()
        {
            return string.Format("[JournalData: BatchNumber={0}; ReconciliationDate={1}; ReconciliationIndicator={2}; Amount={3}; Currency={4}; CardReconciliationCounterId={5}; CardCeconciliationCounterName={6}; HasFinancielImpact={7}; Stan={8}; PsamId={9}; Pan={10}; ResponseCode={11}; TransactionId={12}; TransactionType={13}]", BatchNumber, ReconciliationDate, ReconciliationIndicator, Amount, Currency, CardReconciliationCounterId, CardReconciliationCounterName, HasFinancielImpact, Stan, PsamId, Pan, ResponseCode, TransactionId, TransactionType);
        }
    }
}
