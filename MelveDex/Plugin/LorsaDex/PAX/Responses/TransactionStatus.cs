/*
 * Reports a confirmation flag, the transaction state wrapper, a numeric code and a message.
 */
namespace MelveDex.Plugin.LorsaDex.PAX.Responses
{
    class TransactionStatus
    {
        public bool waitingForConfirmation { get; set; }
        public State transactionState { get; set; }
        public int code { get; set; }
        public string message { get; set; }
    }
}
