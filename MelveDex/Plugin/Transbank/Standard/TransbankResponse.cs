/*
 * Holds the result code of each step of one transaction of the given type, together with its SPDH
 * data, and turns itself into JSON text.
 */
using MelveDex.Domain.EFT;
using Newtonsoft.Json;

namespace MelveDex.Plugin.Transbank.Standard
{
    internal class TransbankResponse
    {
        internal TransbankResponse(TransactionType transactionType)
        {
            TransactionType = transactionType;
        }

        public TransactionType TransactionType { get; set; }
        public short InitializeTransactionResult { get; set; }
        public short ReadCardResult { get; set; }
        public short ProcessTransactionResult { get; set; }
        public short FinalizeTransactionResult { get; set; }
        public short CancelTransactionResult { get; set; }
        public SPDHData SPDHData { get; set; }

        /// <summary>
        /// Newtonsoft serializes every public property, including the nested SPDHData.
        /// </summary>
        public override string ToString()
        {
            return JsonConvert.SerializeObject(this);
        }
    }
}
