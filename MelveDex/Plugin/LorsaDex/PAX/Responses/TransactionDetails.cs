/*
 * Holds the full record of one transaction: identifiers, cashier, currency, amounts, card data,
 * receipt texts, creation time and state. Its ToString builds a multi-line text with one labelled,
 * indented line per field, for reading in logs or a debugger.
 */
using System;

namespace MelveDex.Plugin.LorsaDex.PAX.Responses
{
    class TransactionDetails
    {
        public int transactionId { get; set; }
        public string terminalGuid { get; set; }
        public string cardAcceptorGuid { get; set; }
        public string posTransactionId { get; set; }
        public string terminalTransactionId { get; set; }
        public string switchTransactionId { get; set; }
        public string cashierId { get; set; }
        public string currency { get; set; }
        public bool promptTip { get; set; }
        /// <summary>
        /// The three amounts are independent integers, and nothing in this class checks that
        /// totalAmount matches tipAmount plus requestAmount.
        /// </summary>
        public int totalAmount { get; set; }
        public int tipAmount { get; set; }
        public int requestAmount { get; set; }
        public string transactionType { get; set; }
        public string accountType { get; set; }
        public string authCode { get; set; }
        public string cardSchemeName { get; set; }
        public string cardMaskedNumber { get; set; }
        public string cardEntryMode { get; set; }
        public string cardVerificationType { get; set; }
        public string cardAcceptorReceipt { get; set; }
        public string cardHolderReceipt { get; set; }
        /// <summary>
        /// DateTime is a value type, so a createDate that is never set stays DateTime.MinValue
        /// rather than null.
        /// </summary>
        public DateTime createDate { get; set; }
        public string state { get; set; }


        /// <summary>
        /// The two receipts appear only as their lengths, not their text, and a null receipt prints
        /// an empty length. The text ends with a newline, which Details.ToString relies on so that
        /// its next label starts on a new line.
        /// </summary>
        public override string ToString()
        {
            return
                  $@"[transactionDetails:
      transactionId: {this.transactionId}
      terminalGuid: {this.terminalGuid}
      cardAcceptorGuid: {this.cardAcceptorGuid}
      posTransactionId: {this.posTransactionId}
      terminalTransactionId: {this.terminalTransactionId}
      switchTransactionId: {this.switchTransactionId}
      cashierId: {this.cashierId}
      currency: {this.currency}
      promptTip: {this.promptTip}
      totalAmount: {this.totalAmount}
      tipAmount: {this.tipAmount}
      requestAmount: {this.requestAmount}
      transactionType: {this.transactionType}
      accountType: {this.accountType}
      authCode: {this.authCode}
      cardSchemeName: {this.cardSchemeName}
      cardMaskedNumber: {this.cardMaskedNumber}
      cardEntryMode: {this.cardEntryMode}
      cardVerificationType: {this.cardVerificationType}
      cardAcceptorReceipt length: {this.cardAcceptorReceipt?.Length}
      cardHolderReceipt length: {this.cardHolderReceipt?.Length}
      createDate: {this.createDate}
      state: {this.state}]
";
        }
    }
}
