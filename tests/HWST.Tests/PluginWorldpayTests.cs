/*
 * Tests the plug-in that the factory returns for ExternalAccessoryType.Worldpay against a Python
 * script started for each test instance. The script listens on three distinct free loopback ports
 * and prints "ready" on its first output line. Eft writes those ports into the plug-in's settings,
 * initializes it, queues its progress texts and starts a session, and Progress polls that queue
 * for texts the script triggers. The tests cover sales, refunds, token sales, voids,
 * pre-authorizations, lookups, reports, verifications and cancellation. A static constructor grows
 * the thread pool once before any test, and Dispose terminates the plug-in before killing the
 * script.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using MelveDex.Domain;
using MelveDex.Domain.EFT;
using MelveDex.Domain.ExternalAccessoryManagement;
using MelveDex.Factory.Standard2;
using Xunit;

namespace HWST.Tests
{
    /// <summary>
    /// The Worldpay Standard plug-in (045) as the factory creates it, against its stand-in payment client on three
    /// ports of 127.0.0.1: sales, refunds and pre-sales over 1000.00 are declined.
    /// </summary>
    [Collection("HWST")]
    public class PluginWorldpayTests : IDisposable
    {
        private readonly Process _terminal;
        /// <summary>
        /// The three ports are handed to the script as --main-port, --message-port and
        /// --receipt-port, and to the plug-in as DevicePort, IntraPortNumber and ReceiptPort.
        /// </summary>
        private readonly int _mainPort, _messagePort, _receiptPort;
        private readonly ConcurrentQueue<string> _progress = new ConcurrentQueue<string>();
        /// <summary>
        /// Eft sets this field, so Dispose must allow it to be null.
        /// </summary>
        private IEAManagement _eam;

        /// <summary>
        /// The plug-in keeps its three port listeners and its wait loop spinning on pool threads. Mono's pool starts
        /// with a thread a core and adds one each half second, so the receipt listener would start after the result
        /// it should precede: the pool is grown once, before the first test.
        /// </summary>
        static PluginWorldpayTests()
        {
            const int threads = 16;
            System.Threading.ThreadPool.GetMinThreads(out int workers, out int ports);
            // Only the worker minimum is raised, to at least 16. A higher existing minimum and the
            // I/O completion minimum are kept as they are.
            System.Threading.ThreadPool.SetMinThreads(Math.Max(workers, threads), ports);
            using (var started = new System.Threading.CountdownEvent(threads))
            using (var go = new System.Threading.ManualResetEventSlim())
            {
                // Sixteen tasks block on go until each has signalled started, which forces the
                // pool to create the threads now rather than gradually later.
                var tasks = Enumerable.Range(0, threads).Select(_ => Task.Run(() => { started.Signal(); go.Wait(); })).ToArray();
                // The wait gives up after 30 s. Releasing go afterwards still lets any task that
                // starts late pass straight through, so WaitAll finishes.
                started.Wait(TimeSpan.FromSeconds(30));
                go.Set();
                Task.WaitAll(tasks);
            }
        }

        public PluginWorldpayTests(HardwareStationFixture hwst)
        {
            var ports = new HashSet<int>();
            // The HashSet keeps asking FreePort until three different ports are in hand, so no two
            // listeners share a port.
            while (ports.Count < 3)
                ports.Add(HardwareStationFixture.FreePort());
            (_mainPort, _messagePort, _receiptPort) = (ports.ElementAt(0), ports.ElementAt(1), ports.ElementAt(2));
            _terminal = Process.Start(new ProcessStartInfo("python3",
                $"{hwst.RepositoryFile("stubs/WorldpayTerminal/worldpay_terminal.py")} --main-port {_mainPort} --message-port {_messagePort} --receipt-port {_receiptPort}")
            { UseShellExecute = false, RedirectStandardOutput = true });
            // ReadLine blocks until the script writes its first line. Any line other than "ready"
            // fails the constructor before a test can talk to it.
            Assert.Equal("ready", _terminal.StandardOutput.ReadLine());
        }

        public void Dispose()
        {
            // The plug-in is terminated while the script still answers, and only then is the
            // script killed.
            _eam?.TerminateAsync().Wait();
            _terminal.Kill();
        }

        /// <summary>The plug-in as the program creates it, its ports set in its settings, its session started.</summary>
        private async Task<IPED> Eft(string id)
        {
            _eam = new PluginFactory().GetEAM(ExternalAccessoryType.Worldpay, id);
            var settings = _eam.GetSettingsService();
            settings.UpdateValue(SettingType.DevicePort, _mainPort);
            settings.UpdateValue(SettingType.IntraPortNumber, _messagePort);
            settings.UpdateValue(SettingType.ReceiptPort, _receiptPort);
            await _eam.InitAsync();
            var eft = (IPED)_eam.GetEFT();
            eft.ProgressUpdate += message => _progress.Enqueue(message);
            // Every test starts its session with id S1 before sending any transaction.
            Assert.Equal(SessionResponse.SUCCESS, await ((ISession)eft).StartSessionAsync("S1"));
            return eft;
        }

        /// <summary>Whether the plug-in has passed on this progress text, within 5 s.</summary>
        private async Task<bool> Progress(string text)
        {
            // 100 polls of 50 ms give the 5 s window. The final Contains catches a text that
            // arrives during the last delay.
            for (int i = 0; i < 100 && !_progress.Contains(text); i++)
                await Task.Delay(50);
            return _progress.Contains(text);
        }

        /// <summary>
        /// Cashback defaults to 0, so among the tests only Amount(25m, 5m) requests cashback.
        /// </summary>
        private static AmountBreakdown Amount(decimal total, decimal cashback = 0) =>
            new AmountBreakdown { TotalAmount = total, CashbackAmount = cashback, CurrencyCode = CurrencyCode.GBP };

        private static PurchaseRequest Purchase(decimal total, string id, decimal cashback = 0) =>
            new PurchaseRequest { AmountBreakdown = Amount(total, cashback), TransactionId = id };

        /// <summary>
        /// Builds a void or pre-auth cancel from the original's response, using the same amount
        /// breakdown, terminal reference and card number under a new merchant id.
        /// </summary>
        private static VoidRequest Void(TransactionResponse original, string id) => new VoidRequest
        {
            AmountBreakdown = original.AmountBreakdown, TransactionId = id,
            OriginalIds = new TransactionIdentification { EFTTransactionId = original.Ids.EFTTransactionId },
            CardDetails = new CardDetails { CardNumber = original.CardDetails.CardNumber }
        };

        [Fact]
        public async Task PurchaseWithReceiptRefundTokenSaleAndDecline()
        {
            var eft = await Eft("WP1");
            var purchase = await eft.PurchaseAsync(Purchase(42.50m, "P1"));
            Assert.Equal(AuthorizationStatus.Approved, purchase.AuthorizationStatus);
            Assert.Equal(42.50m, purchase.AmountBreakdown.TotalAmount);
            Assert.Equal("P1", purchase.Ids.TransactionId);
            Assert.StartsWith("WP", purchase.Ids.EFTTransactionId);
            Assert.Contains(purchase.CustomerReceipt.Lines, l => l.Line == "TOTAL GBP 42.50");
            Assert.Contains(purchase.MerchantReceipt.Lines, l => l.Line == "WORLDPAY STAND-IN");
            // The token is "TKN" followed by the terminal reference, and the token sale below
            // reuses it.
            Assert.Equal("TKN" + purchase.Ids.EFTTransactionId, purchase.Token);
            // If a text never arrives, the failure message lists every text seen so far, joined by
            // "|".
            Assert.True(await Progress("PresentCard"), string.Join("|", _progress));
            Assert.True(await Progress("chipCardInserted"), string.Join("|", _progress));

            var refund = await eft.RefundAsync(new RefundRequest { AmountBreakdown = Amount(10m), TransactionId = "P2" });
            Assert.Equal(AuthorizationStatus.Approved, refund.AuthorizationStatus);
            Assert.Equal(10m, refund.AmountBreakdown.TotalAmount);
            Assert.Contains(refund.CustomerReceipt.Lines, l => l.Line == "REFUND");

            // A sale by token alone is approved and reports the verification method
            // MailelectronicCommeCommerceIndicator.
            var token = await eft.PurchaseAsync(new PurchaseRequest { AmountBreakdown = Amount(5m), TransactionId = "P3", Token = purchase.Token });
            Assert.Equal(AuthorizationStatus.Approved, token.AuthorizationStatus);
            Assert.Equal(EFTVerificationMethod.MailelectronicCommeCommerceIndicator, token.VerificationMethod);

            // 1500 is over 1000.00, so the sale is not approved and the message reads "Declined
            // Online".
            var declined = await eft.PurchaseAsync(Purchase(1500m, "P4"));
            Assert.NotEqual(AuthorizationStatus.Approved, declined.AuthorizationStatus);
            Assert.Equal("Declined Online", declined.EftMessage);
            Assert.Equal(SessionResponse.SUCCESS, await ((ISession)eft).FinishSessionAsync());
        }

        [Fact]
        public async Task VoidPreAuthCompletionAndPreAuthCancel()
        {
            var eft = await Eft("WP2");
            var purchase = await eft.PurchaseAsync(Purchase(20m, "V1"));
            var voided = await eft.VoidAsync(Void(purchase, "V2"));
            Assert.Equal(AuthorizationStatus.Approved, voided.AuthorizationStatus);
            Assert.Equal(20m, voided.AmountBreakdown.TotalAmount);
            // A second void of the same original is not approved.
            Assert.NotEqual(AuthorizationStatus.Approved, (await eft.VoidAsync(Void(purchase, "V3"))).AuthorizationStatus);

            // The pre-auth is for 80 and the completion for 75, less than was authorized. The
            // completion references both merchant id V4 and the terminal reference, and reports
            // FINALISE_PREAUTH.
            var preAuth = await ((IPreAuth)eft).PreAuthAsync(Purchase(80m, "V4"));
            Assert.Equal(AuthorizationStatus.Approved, preAuth.AuthorizationStatus);
            var completion = await ((IPreAuth)eft).FinalizePreAuthAsync(new FinalizePreAuthRequest
            {
                AmountBreakdown = Amount(75m), TransactionId = "V5",
                OriginalIds = new TransactionIdentification { TransactionId = "V4", EFTTransactionId = preAuth.Ids.EFTTransactionId },
                CardDetails = new CardDetails { CardNumber = preAuth.CardDetails.CardNumber }
            });
            Assert.Equal(AuthorizationStatus.Approved, completion.AuthorizationStatus);
            Assert.Equal(TransactionType.FINALISE_PREAUTH, completion.TransactionType);
            Assert.Equal(75m, completion.AmountBreakdown.TotalAmount);

            var second = await ((IPreAuth)eft).PreAuthAsync(Purchase(30m, "V6"));
            // Cancelling a pre-auth reuses the Void helper, and the cancel reports the full 30.
            var cancelled = await ((ICancelPreAuth)eft).CancelPreAuthAsync(Void(second, "V7"));
            Assert.Equal(AuthorizationStatus.Approved, cancelled.AuthorizationStatus);
            Assert.Equal(30m, cancelled.AmountBreakdown.TotalAmount);
        }

        [Fact]
        public async Task LastTransactionGetTransactionAndReports()
        {
            var eft = await Eft("WP3");
            var purchase = await eft.PurchaseAsync(Purchase(12.34m, "L1"));
            await eft.RefundAsync(new RefundRequest { AmountBreakdown = Amount(2m), TransactionId = "L2" });

            // The refund, sent after the sale, is the last transaction.
            var last = await eft.GetLastTransactionAsync();
            Assert.Equal("L2", last.Ids.TransactionId);
            Assert.Equal(2m, last.AmountBreakdown.TotalAmount);

            // The lookup by merchant id alone returns the first sale with its receipt lines
            // intact.
            var got = await ((IGetTransaction)eft).GetTransactionAsync(new TransactionIdentification { TransactionId = "L1" });
            Assert.Equal(purchase.Ids.EFTTransactionId, got.Ids.EFTTransactionId);
            Assert.Contains(got.CustomerReceipt.Lines, l => l.Line == "TOTAL GBP 12.34");

            var x = await ((IReport)eft).XReportAsync();
            // The X report is a single semicolon-joined line. It shows one sale of 12.34 and one
            // refund of 2.00, for a net of 12.34 − 2.00 = 10.34.
            Assert.Equal("X REPORT;SALES 1 GBP 12.34;REFUNDS 1 GBP 2.00;NET GBP 10.34", x.Receipt.Lines.Single().Line);
            // The Z report carries the same totals and clears them, so the next X report starts
            // "SALES 0".
            var z = await ((IReport)eft).ZReportAsync();
            Assert.StartsWith("Z REPORT;SALES 1 GBP 12.34", z.Receipt.Lines.Single().Line);
            Assert.StartsWith("X REPORT;SALES 0", (await ((IReport)eft).XReportAsync()).Receipt.Lines.Single().Line);
        }

        [Fact]
        public async Task SignatureVoiceAuthorisationAndCashbackConfirmation()
        {
            var eft = await Eft("WP4");
            var signature = await eft.PurchaseAsync(Purchase(10.77m, "S1"));
            // A sale of 10.77 comes back needing a Signature verification, and a BOOLEAN true
            // against its ids approves it.
            Assert.Contains(signature.VerificationInfo, v => v.VerificationType == VerificationType.Signature);
            var signed = await ((IVerification)eft).VerifyAsync(
                new List<Verification> { new Verification { VerificationType = VerificationType.BOOLEAN, Value = true } }, signature.Ids);
            Assert.Equal(AuthorizationStatus.Approved, signed.AuthorizationStatus);
            Assert.Equal(10.77m, signed.AmountBreakdown.TotalAmount);

            var voice = await eft.PurchaseAsync(Purchase(10.88m, "S2"));
            // A sale of 10.88 asks for voice authorization, and confirming with an authorization
            // code approves it.
            Assert.Equal(ResultCode.VoiceAuthentication, voice.ResultCode);
            var authorised = await ((IVoiceAuthentication)eft).ConfirmVoiceAuthenticationAsync("123456");
            Assert.Equal(AuthorizationStatus.Approved, authorised.AuthorizationStatus);

            var cashback = await eft.PurchaseAsync(Purchase(25m, "S3", 5m));
            // 25 with 5 cashback stops for cashback confirmation. Confirming the same breakdown
            // approves it and keeps the cashback at 5.
            Assert.Equal(ResultCode.CashbackConfirmation, cashback.ResultCode);
            var confirmed = await ((IAmountConfirmation)eft).ConfirmAmountAsync(Amount(25m, 5m));
            Assert.Equal(AuthorizationStatus.Approved, confirmed.AuthorizationStatus);
            Assert.Equal(5m, confirmed.AmountBreakdown.CashbackAmount);

            // A sale of 3.77 also waits for a signature, and refusing it leaves the sale not
            // approved.
            var refused = await eft.PurchaseAsync(Purchase(3.77m, "S4"));
            Assert.NotEqual(AuthorizationStatus.Approved, (await ((ISignatureVerification)eft).VerifySignatureAsync(false)).AuthorizationStatus);
        }

        [Fact]
        public async Task CancelEndsAWaitingPurchase()
        {
            var eft = await Eft("WP5");
            // The purchase is left running until PresentCard appears, then cancelled, so the
            // cancel lands while the card is awaited.
            var waiting = eft.PurchaseAsync(Purchase(9.99m, "C1"));
            Assert.True(await Progress("PresentCard"));
            await ((ICancel)eft).CancelAsync();
            var cancelled = await waiting;
            // The cancelled sale completes with the message "Cancelled", followed by a "cancelled"
            // progress text.
            Assert.Equal("Cancelled", cancelled.EftMessage);
            Assert.NotEqual(AuthorizationStatus.Approved, cancelled.AuthorizationStatus);
            Assert.True(await Progress("cancelled"));
            // A second cancel with no purchase running throws EFTException.
            await Assert.ThrowsAsync<EFTException>(() => ((ICancel)eft).CancelAsync());

            // The session still finishes successfully after the cancelled sale.
            Assert.Equal(SessionResponse.SUCCESS, await ((ISession)eft).FinishSessionAsync());
        }

        [Fact]
        public async Task ConnectionStatusIsAskedWithAPing()
        {
            // A plug-in of its own: a port listener that meets the stream closed under it dies still marked as running,
            // so a session opened after a closed one may get no listener.
            _eam = new PluginFactory().GetEAM(ExternalAccessoryType.Worldpay, "WP6");
            // The same three ports are set as in Eft, but no session is started. The status check
            // alone must report Connected.
            var settings = _eam.GetSettingsService();
            settings.UpdateValue(SettingType.DevicePort, _mainPort);
            settings.UpdateValue(SettingType.IntraPortNumber, _messagePort);
            settings.UpdateValue(SettingType.ReceiptPort, _receiptPort);
            await _eam.InitAsync();
            Assert.Equal(ConnectionStatus.Connected, await _eam.GetConnectionStatusAsync());
        }
    }
}
