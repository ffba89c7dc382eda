// Stand-in for the vendor's MX SDK (Ixdara Israel, SHVA/UGP): the SHVA terminal behind the gateway, simulated in
// process. It answers each UGPREQUEST from its content: lane and session state, discovery echoes the amount with the
// card's terms, authorize declines amounts over 1000.00 and approves the rest with an auth number and a UID of its
// own, LAST_AUTH returns the last authorization, EOD totals the batch into a report. It keeps no canned answers.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace MX
{
    internal static class Terminal
    {
        private static readonly object gate = new object();
        private static readonly Random random = new Random();
        private static bool laneOpen;
        private static bool sessionOpen;
        private static int batch = 1;
        private static XElement lastAuth;
        private static readonly List<XElement> journal = new List<XElement>();

        internal static string Process(string requestXml)
        {
            lock (gate)
            {
                var request = XElement.Parse(requestXml);
                string command = request.Element("COMMAND")?.Value;
                var response = new XElement("UGPRESPONSE", new XElement("COMMAND", command));
                string code = "0", text = "OK";
                switch (command)
                {
                    case "PING":
                    case "CANCEL":
                        response.Add(new XElement("CANCEL_SUCCEED", "1"));
                        break;
                    case "STATUS":
                        response.Add(new XElement("SHVA_STATUS", "1"), new XElement("IS_LANE_OPEN", laneOpen ? "1" : "0"), new XElement("IS_SESSION_OPEN", sessionOpen ? "1" : "0"));
                        break;
                    case "OPEN_LANE": laneOpen = true; break;
                    case "CLOSE_LANE": laneOpen = false; sessionOpen = false; break;
                    case "START_TRANSACTION":
                        if (sessionOpen) { code = "1001"; text = "TheSessionIsAlreadyOpen"; }
                        else if (!laneOpen) { code = "1003"; text = "LaneIsClosed"; }
                        else sessionOpen = true;
                        break;
                    case "FINISH_TRANSACTION":
                        if (!sessionOpen) { code = "1002"; text = "NoOpenSession"; }
                        sessionOpen = false;
                        break;
                    case "DISCOVERY":
                        if (!sessionOpen) { code = "1002"; text = "NoOpenSession"; break; }
                        response.Add(Details(request, new XElement("TERMS_REGULAR", "1"), new XElement("TERMS_SPECIAL", "1"), new XElement("TERMS_IMMEDIATE", "1"),
                            new XElement("TERMS_CREDIT", "1"), new XElement("TERMS_INSTALLMENTS", "1"), new XElement("TERMS_DEFER", "0"),
                            new XElement("MAX_PAYMENTS", "36"), new XElement("MIN_PAYMENTS", "2"), new XElement("CREDIT_MAX_PAYMENTS", "36"), new XElement("CREDIT_MIN_PAYMENTS", "3"),
                            new XElement("MASKED_PAN", "458045******1234"), new XElement("CARD_EXPIRY", "1229"), new XElement("BALANCE", "2500.00"), new XElement("SPECIAL_CARD_TYPE", "0")));
                        break;
                    case "AUTHORIZE":
                        code = Authorize(request, response, out text);
                        break;
                    case "LAST_AUTH":
                        if (lastAuth == null) { code = "1004"; text = "NoTransaction"; }
                        else response.Add(new XElement(lastAuth));
                        break;
                    case "EOD":
                        if (laneOpen) { code = "1005"; text = "LaneIsOpen"; break; }
                        response.Add(new XElement("TRANS_DATETIME", DateTime.Now.ToString("yyyyMMddHHmmss")), new XElement("SETTLED_TERMS",
                            new XElement("SETTLED_TERM", new XElement("PROCESSOR_TERM_ID", "SHVA0001"), new XElement("TRANSMISSION_DATETIME", DateTime.Now.ToString("yyyyMMddHHmmss")),
                                new XElement("ISSUERS", new XElement("ISSUER", new XElement("ISSUER_NAME", "ISRACARD"), new XElement("ISSUER_NUM", "1"))),
                                new XElement("REPORT", Report(request)))));
                        journal.Clear();
                        batch++;
                        break;
                    case "SIGNATURE":
                        response.Add(new XElement("SIGNATURE", Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("SIG:" + request.Element("DISPLAY_TEXT")?.Value))));
                        break;
                    case "CARD_DATA":
                        response.Add(new XElement("TRACK2", "4580451234561234=2912" + random.Next(100000, 999999)));
                        break;
                    default: code = "9001"; text = "UnknownCommand"; break;
                }
                response.AddFirst(new XElement("RESULT_CODE", code), new XElement("POS_TEXT", text));
                return response.ToString();
            }
        }

        private static XElement Details(XElement request, params XElement[] extra)
        {
            var details = new XElement("TRANSACTION_DETAILS",
                new XElement("AMOUNT", request.Element("AMOUNT")?.Value),
                new XElement("TRANSACTION_TYPE", request.Element("TRANSACTION_TYPE")?.Value));
            details.Add(extra);
            return details;
        }

        private static string Authorize(XElement request, XElement response, out string text)
        {
            if (!sessionOpen) { text = "NoOpenSession"; return "1002"; }
            decimal amount = decimal.Parse(request.Element("AMOUNT")?.Value ?? "0", CultureInfo.InvariantCulture);
            string original = request.Element("TRANS_ID")?.Value ?? request.Element("UID")?.Value;
            string code;
            var details = Details(request, new XElement("MASKED_PAN", "458045******1234"), new XElement("CARD_EXPIRY", "1229"));
            if (original != null && !journal.Any(d => d.Element("UID")?.Value == original || d.Element("TRANS_ID")?.Value == original)) { code = "004"; text = "OriginalNotFound"; }
            else if (amount > 1000.00m) { code = "003"; text = "Declined"; }
            else
            {
                code = "000"; text = "Approved";
                string uid = DateTime.Now.ToString("yyMMddHHmmss") + random.Next(1000, 9999);
                details.Add(new XElement("UID", uid), new XElement("TRANS_ID", batch + "-" + (journal.Count + 1)), new XElement("AUTH_NUM", random.Next(100000, 999999).ToString()));
                if (original != null) details.Add(new XElement("ORIGINAL", original));
                journal.Add(details);
            }
            response.Add(details);
            lastAuth = details;
            return code;
        }

        private static string Report(XElement request)
        {
            decimal total(string type) => journal.Where(d => d.Element("TRANSACTION_TYPE")?.Value == type)
                .Sum(d => decimal.Parse(d.Element("AMOUNT").Value, CultureInfo.InvariantCulture));
            return $"BATCH {batch}\nTRANSACTIONS {journal.Count}\nCHARGES {total("1").ToString("0.00", CultureInfo.InvariantCulture)}\nREFUNDS {total("53").ToString("0.00", CultureInfo.InvariantCulture)}";
        }
    }
}
