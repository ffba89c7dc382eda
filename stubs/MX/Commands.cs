// Stand-in for the vendor's MX SDK (Ixdara Israel, SHVA/UGP): the XML commands. Each command renders its request as
// UGPREQUEST XML, the simulated terminal answers with UGPRESPONSE XML, and the response model is read from that XML.
using System;
using System.Globalization;
using System.Xml.Linq;
using MX.Models.CommandsStruct;

namespace MX.Commands
{
    public class RequestModel
    {
        internal readonly XElement Xml;

        internal RequestModel(string command) { Xml = new XElement("UGPREQUEST", new XElement("COMMAND", command)); }

        internal void Set(string name, object value)
        {
            if (value == null) return;
            string text = value is decimal d ? d.ToString("0.00", CultureInfo.InvariantCulture) : Convert.ToString(value, CultureInfo.InvariantCulture);
            Xml.SetElementValue(name, text);
        }

        public void SetTerminalTimeOut(int seconds) => Set("TIMEOUT", seconds);

        public string ToXml() => Xml.ToString();
    }

    public abstract class Command
    {
        public RequestModel RequestModel { get; }
        public Response Response { get; private set; }

        protected Command(string command) { RequestModel = new RequestModel(command); }

        public void SendCommand()
        {
            if (!Gateway.IsConnected())
            {
                Response = Response.Parse(new XElement("UGPRESPONSE", new XElement("RESULT_CODE", "9999"), new XElement("POS_TEXT", "No link to the terminal")).ToString());
                return;
            }
            Response = Response.Parse(Terminal.Process(RequestModel.ToXml()));
        }
    }
}

namespace MX.Commands.Admin
{
    public class STATUS : Command { public STATUS() : base("STATUS") { } }
    public class OPEN_LANE : Command { public OPEN_LANE() : base("OPEN_LANE") { } }
    public class CLOSE_LANE : Command { public CLOSE_LANE() : base("CLOSE_LANE") { } }
    public class EOD : Command { public EOD(int batchId) : base("EOD") { RequestModel.Set("BATCH_ID", batchId); } }
}

namespace MX.Commands.Session
{
    public class START_TRANSACTION : Command
    {
        public START_TRANSACTION(string laneId, string cashierId, int invoice, DateTime time, int type, bool training, string reference, string extra) : base("START_TRANSACTION")
        {
            RequestModel.Set("LANE_ID", laneId);
            RequestModel.Set("CASHIER_ID", cashierId);
            RequestModel.Set("INVOICE", invoice);
            RequestModel.Set("TIME", time.ToString("yyyyMMddHHmmss"));
        }
    }

    public class FINISH_TRANSACTION : Command { public FINISH_TRANSACTION() : base("FINISH_TRANSACTION") { } }
}

namespace MX.Commands.Device
{
    public class SIGNATURE : Command
    {
        public SIGNATURE(int timeout, string displayText) : base("SIGNATURE") { RequestModel.Set("TIMEOUT", timeout); RequestModel.Set("DISPLAY_TEXT", displayText); }
    }

    public class CARD_DATA : Command
    {
        public CARD_DATA(int timeout, string displayText, string track, int mode) : base("CARD_DATA") { RequestModel.Set("TIMEOUT", timeout); RequestModel.Set("DISPLAY_TEXT", displayText); }
    }
}

namespace MX.Commands.General
{
    public class CANCEL : Command { public CANCEL() : base("CANCEL") { } }
}

namespace MX.Commands.Report
{
    public class LAST_AUTH : Command { public LAST_AUTH() : base("LAST_AUTH") { } }
}

namespace MX.Commands.Payment
{
    public enum ISOCurrencyCode { ILS = 376, USD = 840, EUR = 978 }

    public class discoverTransactionDetails
    {
        internal decimal Amount; internal int Currency; internal int TransactionType; internal bool Manual;
        public string AUTH_CODE { get; set; }
        public string MTI { get; set; }
        public string TRANS_ID { get; set; }
        public string UID { get; set; }

        public discoverTransactionDetails(decimal amount, int currency, int transactionType, bool a, string b, bool manual, bool c, bool d, bool e, bool f)
        {
            Amount = amount; Currency = currency; TransactionType = transactionType; Manual = manual;
        }
    }

    public class transactionDetails
    {
        internal decimal Amount; internal int Currency; internal int TransactionType; internal int CreditTerm;
        public string BATCH_ID { get; set; }
        public string AUTH_NUM { get; set; }
        public string TRANS_ID { get; set; }
        public string UID { get; set; }
        public string CREDIT_TERMS { get; set; }
        public string PAYMENTS_NUMBER { get; set; }
        public string NEXT_PAYMENT_AMOUNT { get; set; }
        public string FIRST_PAYMENT_AMOUNT { get; set; }

        public transactionDetails(bool a, int transactionType, decimal amount, int currency, string b, int creditTerm, int c)
        {
            TransactionType = transactionType; Amount = amount; Currency = currency; CreditTerm = creditTerm;
        }
    }

    public class DISCOVERY : Command
    {
        public DISCOVERY(discoverTransactionDetails d, int timeout, int a, bool b) : base("DISCOVERY")
        {
            RequestModel.Set("AMOUNT", d.Amount); RequestModel.Set("CURRENCY", d.Currency); RequestModel.Set("TRANSACTION_TYPE", d.TransactionType);
            RequestModel.Set("AUTH_CODE", d.AUTH_CODE); RequestModel.Set("MTI", d.MTI); RequestModel.Set("TRANS_ID", d.TRANS_ID); RequestModel.Set("UID", d.UID);
        }
    }

    public class AUTHORIZE : Command
    {
        public AUTHORIZE(transactionDetails d, int a, bool b) : base("AUTHORIZE")
        {
            RequestModel.Set("AMOUNT", d.Amount); RequestModel.Set("CURRENCY", d.Currency); RequestModel.Set("TRANSACTION_TYPE", d.TransactionType);
            RequestModel.Set("CREDIT_TERMS", d.CREDIT_TERMS ?? d.CreditTerm.ToString()); RequestModel.Set("PAYMENTS_NUMBER", d.PAYMENTS_NUMBER);
            RequestModel.Set("FIRST_PAYMENT_AMOUNT", d.FIRST_PAYMENT_AMOUNT); RequestModel.Set("NEXT_PAYMENT_AMOUNT", d.NEXT_PAYMENT_AMOUNT);
            RequestModel.Set("BATCH_ID", d.BATCH_ID); RequestModel.Set("AUTH_NUM", d.AUTH_NUM); RequestModel.Set("TRANS_ID", d.TRANS_ID); RequestModel.Set("UID", d.UID);
        }
    }
}
