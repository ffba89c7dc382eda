namespace MelveDex.Plugin.Moneris.Standard.Model.Response
{
    /// <summary>
    /// Wrapper whose single Receipt property holds the response payload.
    /// </summary>
    public class ValidateResponse
    {
        public ValidateResponseReceipt Receipt { get; set; }
    }
    /// <summary>
    /// First answer to every POST: response code "001" accepts the request, and ReceiptUrl is
    /// where its result is polled.
    /// </summary>
    public class ValidateResponseReceipt : MonerisBaseResponseReceipt
    {
        public string ResponseCode { get; set; }
        public string Message { get; set; }
        public string ReceiptUrl { get; set; }
    }
}
