using System.Collections.Generic;

namespace Dalmero.Weblink.PAX.Standard.Com.Model
{
    /// <summary>
    /// The terminal's reply to a transaction: only the Uti when one is started, the progress Statuses while it runs
    /// and the full result when it is done. Amounts are in minor units.
    /// </summary>
    internal class DalmeroBaseResponse
    {
        public string Uti { get; set; }
        public string ResponseCode { get; set; }
        public string RetrievalReferenceNumber { get; set; }
        public string TransCurrencyCode { get; set; }
        public decimal AmountTrans { get; set; }
        public decimal AmountGratuity { get; set; }
        public decimal AmountCashback { get; set; }
        public string CardTypeExtra { get; set; }
        public string CardScheme { get; set; }
        public string CardExpiryDate { get; set; }
        public string CardPan { get; set; }
        public string TransType { get; set; }
        public string CardType { get; set; }
        public bool CvmPinVerified { get; set; }
        public bool CvmSigRequired { get; set; }
        public List<string> MerchantReceipt { get; set; }
        public List<string> CardholderReceipt { get; set; }
        public bool TransApproved { get; set; }
        public bool TransCancelled { get; set; }

        /// <summary>A JSON array of the statuses so far, sent as a string.</summary>
        public string Statuses { get; set; }
    }
}
