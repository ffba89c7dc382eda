namespace MelveDex.Plugin.Moneris.Standard.Model.Response
{
    /// <summary>
    /// Wrapper with a single Receipt property for batch responses.
    /// </summary>
    public class BatchResponse
    {
        public BatchResponseReceipt Receipt { get; set; }
    }
}
