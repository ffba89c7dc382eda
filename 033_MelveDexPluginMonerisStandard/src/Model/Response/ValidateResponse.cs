namespace MelveDex.Plugin.Moneris.Standard.Model.Response
{
    /// <summary>
    /// Wrapper whose single Receipt property holds the response payload.
    /// </summary>
    public class ValidateResponse
    {
        public ValidateResponseReceipt Receipt { get; set; }
    }
}
