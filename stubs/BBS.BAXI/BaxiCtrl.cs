// Stand-in for the Nets BAXI library (BBS.BAXI BaxiCtrl), which these machines lack: a plain .NET class with the
// members the Nets Baxi payment plug-in (034) calls. It simulates the terminal behind the library: every answer is
// computed from the request (the amount is echoed, amounts over 1000.00 are declined, the rest approved with an
// authorisation code of its own) and comes back, as from BAXI, as events raised on a background thread.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace BBS.BAXI
{
    public class BaxiCtrl : IDisposable
    {
        // Transfer types (Type1) and administration codes this simulated terminal understands.
        public const int Purchase = 0x30, ReturnOfGoods = 0x31, Reversal = 0x32, PreAuthorisation = 0x34,
            Adjustment = 0x35, IncrementalAuthorisation = 0x36, PreAuthorisationReversal = 0x37, ForceOffline = 0x46;
        public const int AdmSettlement = 0x3130, AdmCancel = 0x3132, AdmXReport = 0x3136, AdmZReport = 0x3137,
            AdmLastReceipt = 0x313C, AdmLastFinancialResult = 0x313D;

        private const int DeclineAbove = 100000; // 1000.00 in minor units
        private static readonly Random random = new Random();
        private static int stan;
        // The terminal outlives one control: its last result and its totals are the terminal's.
        private static LastFinancialResultEventArgs last;
        private static string lastReceipt;
        private static readonly List<(int type, int amount)> batch = new List<(int, int)>();

        private readonly object gate = new object();
        private bool open, busy, cancelled;

        public string DeviceString { get; set; }
        public string SerialDriver { get; set; }
        public string LogFilePrefix { get; set; }
        public string LogFilePath { get; set; }
        public int AlwaysUseTotalAmountInExtendedLM { get; set; }
        public int SocketListener { get; set; }
        public int ComPort { get; set; }
        public string HostIpAddress { get; set; }
        public int HostPort { get; set; }
        public int BaudRate { get; set; }
        public string VendorInfoExtended { get; set; }
        public int MethodRejectCode { get; private set; }
        public string MethodRejectInfo { get; private set; }
        /// <summary>
        /// Fixed strings, whereas the real library reports the versions of the library and of the
        /// connected terminal.
        /// </summary>
        public string Version => "1.0.0 (stand-in)";
        public string TerminalSwVersion => "STANDIN-1.0";
        public string TermType => "Telium stand-in";
        /// <summary>
        /// Made from a hash of the connection settings (address, port and COM port, cut to six
        /// digits) and not read from a terminal as with the real library.
        /// </summary>
        public string TerminalID => "ST" + Math.Abs(((HostIpAddress ?? "") + HostPort + ComPort).GetHashCode() % 1000000).ToString("D6");
        public byte[] TerminalDeviceData_TLD => Encoding.ASCII.GetBytes(TerminalID);

        public event DisplayTextEventHandler OnDisplayText;
        public event PrintTextEventHandler OnPrintText;
        public event LocalModeEventHandler OnLocalMode;
        public event BaxiErrorEventHandler OnError;
        public event JsonReceivedHandler OnJsonReceived;
        public event StdRspReceivedHandler OnStdRsp;
        public event TerminalReadyEventHandler OnTerminalReady;
        public event LastFinancialResultEventHandler OnLastFinancialResult;

        /// <summary>1 when the terminal link starts (the terminal reports in by events), 0 with a reject code.</summary>
        public int Open()
        {
            // Open only checks the settings and starts no connection; the open, local-mode and
            // ready events follow from a background task after a fixed 200 ms delay.
            if (SocketListener == 1 ? string.IsNullOrEmpty(HostIpAddress) || HostPort <= 0 : ComPort <= 0)
                return Reject(7401, SocketListener == 1 ? "HostIpAddress/HostPort" : "ComPort");
            if (string.IsNullOrEmpty(VendorInfoExtended))
                return Reject(7410, "VendorInfoExtended");
            open = true;
            Run(() =>
            {
                Thread.Sleep(200);
                Raise(OnStdRsp, new StdRspReceivedArgs { Response = "OPEN " + TerminalID });
                Raise(OnLocalMode, new LocalModeEventArgs { Result = 1, TerminalID = TerminalID, LocalModeResultData = "OPEN" });
                Raise(OnTerminalReady, new TerminalReadyEventArgs());
            });
            return 1;
        }

        public int Close() { open = false; return 1; }

        public bool IsOpen() => open;

        public void Dispose() => open = false;

        public int TransferAmount(TransferAmountArgs args)
        {
            if (!open) return Reject(7102, "Not open");
            lock (gate)
            {
                if (busy) return Reject(7100, "Processing previous command");
                busy = true;
                cancelled = false;
            }
            Run(() =>
            {
                Raise(OnDisplayText, new DisplayTextEventArgs { DisplayText = "PRESENT CARD " + Money(args.Amount1) + " " });
                for (int i = 0; i < 10 && !cancelled; i++)
                    Thread.Sleep(100);
                var result = Authorise(args, cancelled);
                Raise(OnDisplayText, new DisplayTextEventArgs { DisplayText = result.Result == 0 ? "APPROVED" : result.RejectionReason.ToUpperInvariant() });
                Raise(OnPrintText, new PrintTextEventArgs { PrintText = lastReceipt });
                // The terminal takes the next request as soon as it has reported this result.
                lock (gate) busy = false;
                Raise(OnLocalMode, result);
                Raise(OnTerminalReady, new TerminalReadyEventArgs());
            });
            return 1;
        }

        public int Administration(AdministrationArgs args)
        {
            if (!open) return Reject(7102, "Not open");
            if (args.AdmCode == AdmCancel)
            {
                lock (gate)
                    if (!busy) return Reject(7105, "Nothing to cancel");
                cancelled = true;
                return 1;
            }
            lock (gate)
            {
                if (busy) return Reject(7100, "Processing previous command");
                busy = true;
            }
            Run(() =>
            {
                // The terminal takes the next request as soon as it has reported this result.
                lock (gate) busy = false;
                switch (args.AdmCode)
                {
                    case AdmSettlement:
                    case AdmXReport:
                    case AdmZReport:
                        Raise(OnPrintText, new PrintTextEventArgs { PrintText = Report(args.AdmCode) });
                        Raise(OnLocalMode, new LocalModeEventArgs { Result = 1, TerminalID = TerminalID });
                        break;
                    case AdmLastReceipt:
                        if (lastReceipt != null)
                            Raise(OnPrintText, new PrintTextEventArgs { PrintText = lastReceipt });
                        Raise(OnLocalMode, new LocalModeEventArgs { Result = 1, TerminalID = TerminalID });
                        break;
                    case AdmLastFinancialResult:
                        Raise(OnLastFinancialResult, last ?? new LastFinancialResultEventArgs { Result = 99, ResultData = "" });
                        break;
                    default:
                        Raise(OnError, new BaxiErrorEventArgs { ErrorCode = 7101, ErrorString = "Unknown administration code " + args.AdmCode });
                        break;
                }
                Raise(OnTerminalReady, new TerminalReadyEventArgs());
            });
            return 1;
        }

        /// <summary>The terminal's decision, which becomes the last financial result and the last receipt.</summary>
        private LocalModeEventArgs Authorise(TransferAmountArgs args, bool cancel)
        {
            int amount = args.Amount1;
            bool offline = args.Type3 == ForceOffline;
            string reason = cancel ? "Cancelled" : amount <= 0 ? "Invalid amount" : amount > DeclineAbove ? "Declined" : null;
            int n = Interlocked.Increment(ref stan);
            string auth = reason == null ? random.Next(100000, 1000000).ToString(CultureInfo.InvariantCulture) : "";
            string pan = "************" + (4000 + n % 6000).ToString("D4");
            var r = new LocalModeEventArgs
            {
                Result = reason == null ? 0 : 2,
                TransactionType = args.Type1,
                TotalAmount = amount,
                TruncatedPan = pan,
                Timestamp = DateTime.Now.ToString("yyyyMMddHHmmss"),
                VerificationMethod = 0,
                SessionNumber = batch.Count.ToString("D3"),
                StanAuth = n.ToString("D6") + auth,
                SequenceNumber = n.ToString("D4"),
                RejectionSource = reason == null ? 0 : 1,
                RejectionReason = reason ?? "",
                TerminalID = TerminalID,
                CardIssuerName = "VISA",
                ResponseCode = offline ? (reason == null ? "Y3" : "Z1") : (reason == null ? "00" : cancel ? "17" : "05"),
                OptionalData = args.OptionalData,
                LocalModeResultData = "",
            };
            var lines = new List<string>
            {
                "NETS BAXI STAND-IN", "TERMINAL " + TerminalID, TypeName(args.Type1) + (offline ? " OFFLINE" : ""),
                pan, "AMOUNT " + Money(amount), reason == null ? "APPROVED" : reason.ToUpperInvariant(),
            };
            if (reason == null) lines.Add("AUTH CODE " + auth);
            lastReceipt = string.Join("\n", lines);
            last = new LastFinancialResultEventArgs();
            foreach (var p in typeof(ResultEventArgs).GetProperties())
                p.SetValue(last, p.GetValue(r));
            last.ResultData = string.Join(";", r.Result, r.TransactionType, r.TotalAmount, r.StanAuth, r.ResponseCode, r.TruncatedPan, r.Timestamp);
            if (reason == null)
                lock (batch) batch.Add((args.Type1, amount));
            return r;
        }

        private string Report(int code)
        {
            var sb = new StringBuilder();
            sb.AppendLine("NETS BAXI STAND-IN");
            sb.AppendLine(code == AdmSettlement ? "RECONCILIATION" : code == AdmXReport ? "X REPORT" : "Z REPORT");
            lock (batch)
            {
                foreach (var g in batch.GroupBy(t => t.type))
                    sb.AppendLine($"{TypeName(g.Key)} {g.Count()} {Money(g.Sum(t => t.amount))}");
                sb.Append("TOTAL " + batch.Count + " " + Money(batch.Sum(t => t.type == ReturnOfGoods || t.type == Reversal ? -t.amount : t.amount)));
                if (code == AdmZReport)
                    batch.Clear();
            }
            return sb.ToString();
        }

        private static string TypeName(int type)
        {
            switch (type)
            {
                case Purchase: return "PURCHASE";
                case ReturnOfGoods: return "REFUND";
                case Reversal: return "REVERSAL";
                case PreAuthorisation: return "PRE-AUTH";
                case Adjustment: return "PRE-AUTH COMPLETION";
                case IncrementalAuthorisation: return "PRE-AUTH INCREMENT";
                case PreAuthorisationReversal: return "PRE-AUTH REVERSAL";
                default: return "TYPE " + type;
            }
        }

        private static string Money(int minor) => (minor / 100m).ToString("0.00", CultureInfo.InvariantCulture);

        private int Reject(int code, string info)
        {
            MethodRejectCode = code;
            MethodRejectInfo = info;
            return 0;
        }

        private static void Run(Action action) => Task.Run(action);

        private void Raise<T>(Delegate handler, T args)
        {
            if (open)
                handler?.DynamicInvoke(this, args);
        }
    }
}
