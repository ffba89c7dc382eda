// Stand-in for the vendor's MX SDK (Ixdara Israel, SHVA/UGP): the response model, read from the terminal's UGPRESPONSE XML.
using System.Xml.Linq;

namespace MX.Models.CommandsStruct
{
    public class TransactionDetails
    {
        public string TERMS_REGULAR { get; set; }
        public string TERMS_SPECIAL { get; set; }
        public string TERMS_IMMEDIATE { get; set; }
        public string TERMS_CREDIT { get; set; }
        public string TERMS_INSTALLMENTS { get; set; }
        public string TERMS_DEFER { get; set; }
        public string MAX_PAYMENTS { get; set; }
        public string MIN_PAYMENTS { get; set; }
        public string CREDIT_MAX_PAYMENTS { get; set; }
        public string CREDIT_MIN_PAYMENTS { get; set; }
        public string MASKED_PAN { get; set; }
        public string CARD_EXPIRY { get; set; }
        public string BALANCE { get; set; }
        public string SPECIAL_CARD_TYPE { get; set; }
        public string UID { get; set; }
        public string TRANS_ID { get; set; }
        public string AUTH_NUM { get; set; }
        public string AMOUNT { get; set; }
        public string TRANSACTION_TYPE { get; set; }
    }

    public class Response
    {
        /// <summary>The response XML as the terminal sent it.</summary>
        public string RowData { get; set; }
        public string RESULT_CODE { get; set; }
        public int ResultCode => int.TryParse(RESULT_CODE, out var code) ? code : -1;
        public string POS_TEXT { get; set; }
        public string SHVA_STATUS { get; set; }
        public string IS_LANE_OPEN { get; set; }
        public string IS_SESSION_OPEN { get; set; }
        public bool IsCancelSucceed { get; set; }
        public string SIGNATURE { get; set; }
        public string TRACK2 { get; set; }
        public string RECEIPT { get; set; }
        public TransactionDetails TRANSACTION_DETAILS { get; set; }

        internal static Response Parse(string xml)
        {
            var root = XElement.Parse(xml);
            string Get(XElement e, string name) => e?.Element(name)?.Value;
            var response = new Response
            {
                RowData = xml,
                RESULT_CODE = Get(root, "RESULT_CODE"),
                POS_TEXT = Get(root, "POS_TEXT"),
                SHVA_STATUS = Get(root, "SHVA_STATUS"),
                IS_LANE_OPEN = Get(root, "IS_LANE_OPEN"),
                IS_SESSION_OPEN = Get(root, "IS_SESSION_OPEN"),
                IsCancelSucceed = Get(root, "CANCEL_SUCCEED") == "1",
                SIGNATURE = Get(root, "SIGNATURE"),
                TRACK2 = Get(root, "TRACK2"),
                RECEIPT = Get(root, "RECEIPT"),
            };
            var details = root.Element("TRANSACTION_DETAILS");
            if (details != null)
            {
                var d = new TransactionDetails();
                foreach (var property in typeof(TransactionDetails).GetProperties())
                    property.SetValue(d, Get(details, property.Name));
                response.TRANSACTION_DETAILS = d;
            }
            return response;
        }
    }
}
