namespace MelveDex.Plugin.Moneris.Standard.Model.Response
{
    /// <summary>
    /// Fields every receipt polled from the terminal service carries; flags stay strings, as
    /// the callers parse them.
    /// </summary>
    public class MonerisBaseResponseReceipt
    {
        public string Completed { get; set; }
        public string Error { get; set; }
        public string ErrorCode { get; set; }
        public string TxnName { get; set; }
        public string InitRequired { get; set; }
    }
}
