using System.Collections.Generic;

namespace MelveDex.Plugin.NetworkInternational.Communication.Model
{
    /// <summary>
    /// A transaction as NGPAS reports it: the status fields and the result. Amounts are in minor
    /// units.
    /// </summary>
    public class NITransactionResponse : NIBaseResponse
    {
        public string AuthCode { get; set; }
        public string Amount { get; set; }
        public string TipAmount { get; set; }
        public string Cashback { get; set; }
        public string Currency { get; set; }
        public string CVM { get; set; }
        public bool Offline { get; set; }
        public string Type { get; set; }
        public string PanMasked { get; set; }
        public string CardType { get; set; }
        public string ResultCode { get; set; }
        public string ResultCodeDescription { get; set; }
        public List<NIReceiptLine> CustReceipt { get; set; }
        public List<NIReceiptLine> MerchReceipt { get; set; }
    }
}
