/*
 * Holds an init reply whose receipt adds transaction time, terminal ID, timer, response code and
 * TCRRL, all as strings, to the base fields.
 */
namespace MelveDex.Plugin.Moneris.Standard.Model.Response
{
    public class InitResponse
    {
        public InitResponseReceipt Receipt { get; set; }
    }
    public class InitResponseReceipt : MonerisBaseResponseReceipt
    {
        public string TransDateTime { get; set; }
        public string TerminalId { get; set; }
        public string Timer { get; set; }
        public string ResponseCode { get; set; }
        public string TCRRL { get; set; }
    }
}
