namespace MelveDex.Plugin.Moneris.Standard.Model.Response
{
    /// <summary>
    /// Transaction result receipt; amounts arrive as strings and are parsed by the response
    /// constructor.
    /// </summary>
    public class MonerisTransBaseResponseReceipt : MonerisBaseResponseReceipt
    {
        public string ResponseCode { get; set; }
        public string TimedOut { get; set; }
        public string ReceiptId { get; set; }
        public string TransId { get; set; }
        public string TransDate { get; set; }
        public string Amount { get; set; }
        public string TipAmount { get; set; }
        public string EMVCashBackAmount { get; set; }
        public string SurchargeAmount { get; set; }
        public string CvmIndicator { get; set; }
        public string CardType { get; set; }
        public string Pan { get; set; }
    }
}
