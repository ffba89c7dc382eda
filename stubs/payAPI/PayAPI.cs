// Stand-in for the vendor payAPI library (a COM library on Windows) that the SytaRen Standard payment plug-in (001)
// calls; these machines lack it. A plain .NET class with the members the plug-in calls, simulating the terminal in
// process: it echoes the amount, declines above 1000.00, approves the rest with an authorization code and STAN of its
// own, keeps the last receipt for a reprint and the totals for the X/Z reports, and pushes status lines to the status
// address the plug-in gives it. The class and namespace names are not in the plug-in's code; they are chosen here.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace PayAPILib
{
    public class PayAPI
    {
        private const int PaymentFields = 64, RefundFields = 47, VoidFields = 42, LastFields = 38, ReportFields = 7;
        private const int DeclineAboveCents = 100000;

        private class Done
        {
            public string Operation, Stan, Auth, Card, Date, Time, Receipt;
            public int Cents;
            public bool Approved, Voided;
        }

        private readonly object sync = new object();
        private readonly List<Done> journal = new List<Done>();
        private readonly Random random = new Random();
        private int stan = 100;
        private Done last;

        // ---- Bluetooth SPP ----
        public void PagamentoPlus(int a, int amount, int b, ref string input, ref string rsp) => rsp = Payment(amount);
        public void Refund(int a, int amount, ref string input, ref string rsp) => rsp = DoRefund(amount, input);
        public void StornoPlus(int a, int b, int amount, ref string input, ref string rsp) => rsp = Reversal(amount, input);
        public void RePrintReceipt(ref string rsp) => rsp = LastTransaction();

        /// <summary>Host totals: mode 0 is the balance (X) report, mode 1 closes the day (Z report) and clears them.</summary>
        public void RichiestaTotaliHost(int mode, int b, ref string rsp)
        {
            lock (sync)
            {
                var approved = journal.Where(t => t.Approved && !t.Voided).ToList();
                var text = new StringBuilder();
                text.Append(mode == 1 ? "END OF DAY TOTALS" : "BALANCE TOTALS").Append('\n');
                foreach (var op in new[] { "PURCHASE", "REFUND" })
                {
                    var ofOp = approved.Where(t => t.Operation == op).ToList();
                    text.Append($"{op} {ofOp.Count} EUR {Money(ofOp.Sum(t => t.Cents))}\n");
                }
                text.Append($"VOIDED {journal.Count(t => t.Voided)}");
                if (mode == 1) journal.Clear();
                var fields = Fields(ReportFields);
                fields[0] = TerminalId;
                fields[2] = "OK";
                fields[6] = text.ToString();
                rsp = string.Join(";", fields);
            }
        }

        // ---- TCP ----
        public void PaymentPlusTCP(int amount, ref string ip, ref string port, ref string statusIp, ref string statusPort, int timeout, int a, ref string input, ref string rsp)
        {
            Status(statusIp, statusPort, "INSERT CARD");
            rsp = Payment(amount);
        }

        public void RefundTCP(int amount, ref string ip, ref string port, ref string statusIp, ref string statusPort, int timeout, int a, ref string input, ref string rsp)
        {
            Status(statusIp, statusPort, "INSERT CARD");
            rsp = DoRefund(amount, input);
        }

        public void ReversalPlusTCP(int amount, ref string ip, ref string port, ref string statusIp, ref string statusPort, int timeout, int a, ref string input, ref string rsp)
        {
            Status(statusIp, statusPort, "REVERSAL IN PROGRESS");
            rsp = Reversal(amount, input);
        }

        public void RePrintReceiptTCP(ref string ip, ref string port, ref string rsp) => rsp = LastTransaction();

        // ---- the simulated terminal ----
        private const string TerminalId = "SR000001";

        private string Payment(int cents)
        {
            lock (sync)
            {
                var t = Record("PURCHASE", cents, cents > 0 && cents <= DeclineAboveCents);
                var f = Fields(PaymentFields);
                f[0] = TerminalId; f[1] = cents.ToString(CultureInfo.InvariantCulture);
                f[2] = t.Approved ? "OK" : "KO"; f[3] = t.Approved ? "SUCCESSFUL" : "DECLINED";
                f[4] = "01"; f[5] = t.Receipt; f[7] = "TK" + t.Stan; f[8] = t.Card; f[9] = "ICC"; f[10] = t.Auth;
                f[13] = t.Stan; f[25] = "PURCHASE"; f[30] = t.Date; f[31] = t.Time; f[33] = t.Stan; f[34] = "Online";
                f[57] = "EUR"; f[58] = Money(cents);
                return string.Join(";", f);
            }
        }

        private string DoRefund(int cents, string original)
        {
            lock (sync)
            {
                bool known = string.IsNullOrEmpty(original) || journal.Any(j => j.Stan == original && j.Operation == "PURCHASE" && j.Approved && j.Cents >= cents);
                var t = Record("REFUND", cents, known && cents > 0 && cents <= DeclineAboveCents);
                var f = Fields(RefundFields);
                f[0] = TerminalId; f[1] = cents.ToString(CultureInfo.InvariantCulture);
                f[2] = t.Approved ? "OK" : "KO"; f[3] = t.Approved ? "SUCCESSFUL" : "DECLINED";
                f[4] = t.Receipt; f[5] = "TK" + t.Stan; f[6] = t.Card; f[7] = "ICC"; f[8] = t.Auth;
                f[14] = "REFUND"; f[19] = t.Date; f[20] = t.Time; f[22] = t.Stan; f[23] = "Online"; f[46] = "EUR";
                return string.Join(";", f);
            }
        }

        private string Reversal(int cents, string original)
        {
            lock (sync)
            {
                // Without a STAN the last transaction is reversed; the amount must match the original's.
                var target = string.IsNullOrEmpty(original) ? journal.LastOrDefault() : journal.FirstOrDefault(j => j.Stan == original);
                bool ok = target != null && target.Approved && !target.Voided && target.Cents == cents;
                if (ok) target.Voided = true;
                var t = Record("REVERSAL", cents, ok);
                var f = Fields(VoidFields);
                f[0] = TerminalId; f[1] = cents.ToString(CultureInfo.InvariantCulture);
                f[2] = ok ? "OK" : "KO"; f[3] = ok ? "SUCCESSFUL" : "DECLINED";
                f[5] = t.Receipt; f[9] = "REVERSAL"; f[14] = t.Date; f[15] = t.Time; f[17] = t.Stan; f[20] = t.Auth;
                f[24] = t.Card; f[41] = "EUR";
                return string.Join(";", f);
            }
        }

        /// <summary>The reprint of the last receipt, with the amount in major units.</summary>
        private string LastTransaction()
        {
            lock (sync)
            {
                var f = Fields(LastFields);
                if (last == null) return string.Join(";", f);
                f[0] = last.Receipt; f[4] = last.Operation; f[12] = last.Stan; f[13] = "Online"; f[14] = "ICC";
                f[19] = last.Card; f[36] = "EUR"; f[37] = Money(last.Cents);
                return string.Join(";", f);
            }
        }

        private Done Record(string operation, int cents, bool approved)
        {
            var now = DateTime.Now;
            var t = new Done
            {
                Operation = operation, Cents = cents, Approved = approved, Stan = (++stan).ToString("D6"),
                Auth = approved ? random.Next(100000, 999999).ToString(CultureInfo.InvariantCulture) : "",
                Card = "************" + random.Next(1000, 9999).ToString(CultureInfo.InvariantCulture),
                Date = now.ToString("dd/MM/yy", CultureInfo.InvariantCulture), Time = now.ToString("HH:mm", CultureInfo.InvariantCulture)
            };
            t.Receipt = $"SYTAREN TERMINAL {TerminalId}\n{operation}\nAMOUNT EUR {Money(cents)}\nCARD {t.Card}\nSTAN {t.Stan}\n" +
                        (approved ? $"AUTH {t.Auth}\nSUCCESSFUL" : "DECLINED");
            journal.Add(t);
            last = t;
            return t;
        }

        private static string[] Fields(int n) => Enumerable.Repeat(string.Empty, n).ToArray();

        private static string Money(int cents) => (cents / 100m).ToString("0.00", CultureInfo.InvariantCulture);

        /// <summary>Pushes one status line to the plug-in's status listener, then an empty one that ends it.</summary>
        private static void Status(string ip, string port, string message)
        {
            if (string.IsNullOrEmpty(ip) || !int.TryParse(port, out int p)) return;
            foreach (var text in new[] { message + "\r\n", "\0" })
            {
                for (int attempt = 0; attempt < 20; attempt++)
                {
                    try
                    {
                        using (var client = new TcpClient(ip, p))
                        {
                            var bytes = Encoding.GetEncoding("ISO-8859-1").GetBytes(text);
                            client.GetStream().Write(bytes, 0, bytes.Length);
                        }
                        break;
                    }
                    catch (SocketException)
                    {
                        Thread.Sleep(50);
                    }
                }
            }
        }
    }
}
