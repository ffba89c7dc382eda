// Stand-in for the Nets BAXI library (BBS.BAXI), which these machines lack: the request and event
// argument types and delegates the Nets Baxi payment plug-in (034) uses.
using System;

namespace BBS.BAXI
{
    public class AdministrationArgs
    {
        public int AdmCode { get; set; }
        public string OperID { get; set; }
    }

    public class TransferAmountArgs
    {
        public string OperID { get; set; }
        public int Type1 { get; set; }
        public int Amount1 { get; set; }
        public int Type2 { get; set; }
        public int Amount2 { get; set; }
        public int Type3 { get; set; }
        public int Amount3 { get; set; }
        public string HostData { get; set; }
        public string ArticleDetails { get; set; }
        public string PaymentConditionCode { get; set; }
        public string AuthCode { get; set; }
        public string OptionalData { get; set; }
    }

    public class DisplayTextEventArgs : EventArgs { public string DisplayText { get; set; } }
    public class PrintTextEventArgs : EventArgs { public string PrintText { get; set; } }
    public class BaxiErrorEventArgs : EventArgs { public string ErrorString { get; set; } public int ErrorCode { get; set; } }
    public class JsonReceivedArgs : EventArgs { public string JsonString { get; set; } }
    public class StdRspReceivedArgs : EventArgs { public string Response { get; set; } }
    public class TerminalReadyEventArgs : EventArgs { }

    /// <summary>The result of a transaction; amounts are in minor units (øre/cents).</summary>
    public class ResultEventArgs : EventArgs
    {
        public int Result { get; set; }
        public int AccumulatorUpdate { get; set; }
        public int IssuerId { get; set; }
        public string TruncatedPan { get; set; }
        public string Timestamp { get; set; }
        public int VerificationMethod { get; set; }
        public int TotalAmount { get; set; }
        public int TipAmount { get; set; }
        public int SurchargeAmount { get; set; }
        public string SessionNumber { get; set; }
        public string StanAuth { get; set; }
        public string SequenceNumber { get; set; }
        public int RejectionSource { get; set; }
        public string RejectionReason { get; set; }
        public string TerminalID { get; set; }
        public string AcquirerMerchantID { get; set; }
        public string CardIssuerName { get; set; }
        public string ResponseCode { get; set; }
        public string TCC { get; set; }
        public string AID { get; set; }
        public string TVR { get; set; }
        public string TSI { get; set; }
        public string ATC { get; set; }
        public string AED { get; set; }
        public string IAC { get; set; }
        public string OrganisationNumber { get; set; }
        public string BankAgent { get; set; }
        public string EncryptedPAN { get; set; }
        public string AccountType { get; set; }
        public string OptionalData { get; set; }
        public string XZCounter { get; set; }
        public int TransactionType { get; set; }
    }

    public class LocalModeEventArgs : ResultEventArgs { public string LocalModeResultData { get; set; } }
    public class LastFinancialResultEventArgs : ResultEventArgs { public string ResultData { get; set; } }

    public delegate void DisplayTextEventHandler(object sender, DisplayTextEventArgs e);
    public delegate void PrintTextEventHandler(object sender, PrintTextEventArgs e);
    public delegate void LocalModeEventHandler(object sender, LocalModeEventArgs e);
    public delegate void BaxiErrorEventHandler(object sender, BaxiErrorEventArgs e);
    public delegate void JsonReceivedHandler(object sender, JsonReceivedArgs e);
    public delegate void StdRspReceivedHandler(object sender, StdRspReceivedArgs e);
    public delegate void TerminalReadyEventHandler(object sender, TerminalReadyEventArgs e);
    public delegate void LastFinancialResultEventHandler(object sender, LastFinancialResultEventArgs e);
}
