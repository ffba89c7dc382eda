namespace MelveDex.Plugin.LorsaDex.PAX.Responses
{
    /// <summary>
    /// Answer to a started transaction; its transactionId is the one the state is polled for.
    /// </summary>
    class StartTransaction
    {
        public TransactionDetails transactionDetails { get; set; }
    }
}
