/*
 * Pairs optional transaction details with a confirmation flag, a numeric code and a message.
 */
namespace MelveDex.Plugin.LorsaDex.PAX.Responses
{
    class Details
    {
        public TransactionDetails transactionDetails { get; set; }
        public bool waitingForConfirmation { get; set; }
        public int code { get; set; }
        public string message { get; set; }

        /// <summary>
        /// A null transactionDetails adds an empty string here, so the output then goes straight to
        /// the confirmation flag.
        /// </summary>
        public override string ToString()
        {
            return "[Details: \n" + transactionDetails?.ToString() + "waitingForConfirmation: " + waitingForConfirmation + "\ncode: " + this.code + "\nmessage: " + this.message + "\n]";
        }
    }
}
