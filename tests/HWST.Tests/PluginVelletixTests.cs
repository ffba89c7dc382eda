/*
 * Tests the plug-in that the factory returns for ExternalAccessoryType.Staticoptomatic against an
 * in-process VelletixTerminal service on a free loopback port. Each test instance opens its own
 * terminal in the constructor. Eft then points a new plug-in at that terminal through the settings
 * service, initializes it, polls until it reports Connected, and feeds its progress texts into a
 * queue. Dispose terminates the plug-in before closing the terminal, and the tests cover sales,
 * refunds, voids, the last transaction, signature checks and cancellation.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using MelveDex.Domain;
using MelveDex.Domain.EFT;
using MelveDex.Domain.ExternalAccessoryManagement;
using MelveDex.Factory.Standard2;
using VelletixServiceStub;
using Xunit;

namespace HWST.Tests
{
    /// <summary>
    /// The Velletix Standard plug-in (037) as the factory creates it (Staticoptomatic), against its stand-in WCF
    /// service on 127.0.0.1: the terminal echoes the amount, declines totals over 1000.00 and approves the rest.
    /// </summary>
    [Collection("HWST")]
    public class PluginVelletixTests : IDisposable
    {
        /// <summary>
        /// The port is picked during field initialization, before the constructor body opens the
        /// terminal on it.
        /// </summary>
        private readonly int _port = HardwareStationFixture.FreePort();
        private readonly VelletixTerminal _terminal;
        /// <summary>
        /// The queue is concurrent because progress events may be raised on plug-in threads while
        /// the test thread reads it with Contains.
        /// </summary>
        private readonly ConcurrentQueue<string> _progress = new ConcurrentQueue<string>();
        /// <summary>
        /// Eft sets this field, so it stays null if a test fails before reaching Eft, and Dispose
        /// has to tolerate that.
        /// </summary>
        private IEAManagement _eam;

        public PluginVelletixTests(HardwareStationFixture hwst)
        {
            _terminal = new VelletixTerminal(_port);
        }

        public void Dispose()
        {
            // The plug-in is terminated while the service is still up, and only then is the
            // service closed. Wait blocks because Dispose is synchronous.
            _eam?.TerminateAsync().Wait();
            _terminal.Dispose();
        }

        /// <summary>The plug-in from the factory, its service's address and port set in its settings, logged on.</summary>
        private async Task<IPED> Eft(string id, int? port = null)
        {
            // Each call overwrites _eam, so only the last plug-in built is terminated in Dispose.
            _eam = new PluginFactory().GetEAM(ExternalAccessoryType.Staticoptomatic, id);
            Assert.IsType<MelveDex.Plugin.Velletix.Standard.EAManagement>(_eam);
            var settings = _eam.GetSettingsService();
            settings.UpdateValue(SettingType.IPAddress, "127.0.0.1");
            // The optional port lets a test point the plug-in at a slower terminal of its own
            // instead of the class terminal.
            settings.UpdateValue(SettingType.PortNumber, port ?? _port);
            settings.UpdateValue(SettingType.EdqUserName, "pos1");
            await _eam.InitAsync();
            var watch = Stopwatch.StartNew();
            // InitAsync may return before the connection is up. Status is therefore polled every
            // 50 ms for up to 10 s, and the assertion below reports whatever status remains at the
            // deadline.
            while (await _eam.GetConnectionStatusAsync() != ConnectionStatus.Connected && watch.Elapsed < TimeSpan.FromSeconds(10))
                await Task.Delay(50);
            Assert.Equal(ConnectionStatus.Connected, await _eam.GetConnectionStatusAsync());
            var eft = (IPED)_eam.GetEFT();
            // Every progress text goes straight into the queue, which the cancellation test polls
            // for the card prompt.
            eft.ProgressUpdate += _progress.Enqueue;
            return eft;
        }

        private static AmountBreakdown Amount(decimal total) => new AmountBreakdown { TotalAmount = total, CurrencyCode = CurrencyCode.GBP };

        [Fact]
        public async Task PurchaseEchoesTheAmountAndTheTerminalDeclinesOver1000()
        {
            var eft = await Eft("VX1");
            // 42.50 is under the 1000.00 limit, so the terminal echoes the amount and approves it
            // with PIN.
            var purchase = await eft.PurchaseAsync(new PurchaseRequest { AmountBreakdown = Amount(42.50m), TransactionId = "T1" });
            Assert.Equal(AuthorizationStatus.Authorized, purchase.AuthorizationStatus);
            Assert.Equal(TransactionType.Purchase, purchase.TransactionType);
            Assert.Equal(42.50m, purchase.AmountBreakdown.TotalAmount);
            Assert.Equal(CurrencyCode.GBP, purchase.AmountBreakdown.CurrencyCode);
            Assert.Equal("T1", purchase.Ids.TransactionId);
            Assert.Equal(EFTVerificationMethod.PIN, purchase.VerificationMethod);
            Assert.Contains("AMOUNT 42.50", purchase.CustomerReceipt.GetReceiptText());
            Assert.Contains("AUTH CODE", purchase.MerchantReceipt.GetReceiptText());
            // The card prompt has already been queued by the time the purchase completes.
            Assert.Contains("Insert, swipe or tap card", _progress);

            // A decline over the limit comes back as Declined, with a DECLINED receipt and a
            // terminal reference of its own.
            var declined = await eft.PurchaseAsync(new PurchaseRequest { AmountBreakdown = Amount(1500m), TransactionId = "T2" });
            Assert.Equal(AuthorizationStatus.Declined, declined.AuthorizationStatus);
            Assert.Equal(1500m, declined.AmountBreakdown.TotalAmount);
            Assert.Contains("DECLINED", declined.CustomerReceipt.GetReceiptText());
            Assert.NotEqual(purchase.Ids.EFTTransactionId, declined.Ids.EFTTransactionId);
        }

        [Fact]
        public async Task RefundsAndVoidsGoToTheTerminalAsRefunds()
        {
            var eft = await Eft("VX2");
            var refund = await eft.RefundAsync(new RefundRequest { AmountBreakdown = Amount(12.34m), TransactionId = "R1" });
            Assert.Equal(AuthorizationStatus.Authorized, refund.AuthorizationStatus);
            Assert.Equal(TransactionType.Refund, refund.TransactionType);
            Assert.Equal(12.34m, refund.AmountBreakdown.TotalAmount);
            Assert.Contains("REFUND", refund.CustomerReceipt.GetReceiptText());
            // 1000.01, one penny over 1000.00, is declined, so the limit applies to refunds as
            // well.
            var tooLarge = await eft.RefundAsync(new RefundRequest { AmountBreakdown = Amount(1000.01m), TransactionId = "R2" });
            Assert.Equal(AuthorizationStatus.Declined, tooLarge.AuthorizationStatus);

            // A void without original ids still succeeds, and its TransactionType comes back as
            // Refund.
            var voided = await eft.VoidAsync(new VoidRequest { AmountBreakdown = Amount(20m), TransactionId = "V1" });
            Assert.Equal(AuthorizationStatus.Authorized, voided.AuthorizationStatus);
            Assert.Equal(TransactionType.Refund, voided.TransactionType);
            Assert.Equal(20m, voided.AmountBreakdown.TotalAmount);
        }

        [Fact]
        public async Task LastTransactionAndItsRawDataComeFromTheTerminal()
        {
            var eft = await Eft("VX3");
            var purchase = await eft.PurchaseAsync(new PurchaseRequest { AmountBreakdown = Amount(7.25m), TransactionId = "G1" });

            var last = await eft.GetLastTransactionAsync();
            Assert.Equal(purchase.Ids.EFTTransactionId, last.Ids.EFTTransactionId);
            Assert.Equal(AuthorizationStatus.Authorized, last.AuthorizationStatus);
            Assert.Equal(7.25m, last.AmountBreakdown.TotalAmount);
            // The raw data is JSON text from the terminal. It carries the terminal reference and
            // the merchant id as CardAcceptorTransactionReference.
            var raw = await eft.GetLastRawTransactionDataAsync();
            Assert.Contains(purchase.Ids.EFTTransactionId, raw);
            Assert.Contains("\"CardAcceptorTransactionReference\":\"G1\"", raw);
        }

        [Fact]
        public async Task ASaleOver500WaitsForTheSignatureToBeVerified()
        {
            var eft = await Eft("VX5");
            // 600 is over 500, so the sale is held: ActionRequired, PendingVoid, and exactly one
            // Check verification until the signature is answered.
            var pending = await eft.PurchaseAsync(new PurchaseRequest { AmountBreakdown = Amount(600m), TransactionId = "S1" });
            Assert.Equal(ResultCode.ActionRequired, pending.ResultCode);
            Assert.Equal(AuthorizationStatus.PendingVoid, pending.AuthorizationStatus);
            Assert.Equal(VerificationType.Check, Assert.Single(pending.VerificationInfo).VerificationType);

            // Accepting the signature approves the held sale. The verification method becomes
            // Signature, and the receipt now has an auth code.
            var signed = await ((ISignatureVerification)eft).VerifySignatureAsync(true);
            Assert.Equal(AuthorizationStatus.Authorized, signed.AuthorizationStatus);
            Assert.Equal(EFTVerificationMethod.Signature, signed.VerificationMethod);
            Assert.Equal(600m, signed.AmountBreakdown.TotalAmount);
            Assert.Contains("AUTH CODE", signed.CustomerReceipt.GetReceiptText());

            // 700 is held the same way, and refusing the signature turns it into a decline with a
            // DECLINED receipt.
            await eft.PurchaseAsync(new PurchaseRequest { AmountBreakdown = Amount(700m), TransactionId = "S2" });
            var refused = await ((ISignatureVerification)eft).VerifySignatureAsync(false);
            Assert.Equal(AuthorizationStatus.Declined, refused.AuthorizationStatus);
            Assert.Contains("DECLINED", refused.CustomerReceipt.GetReceiptText());
        }

        [Fact]
        public async Task CancelStopsThePurchaseWhileTheCardIsRead()
        {
            // A terminal that takes 5 s to read the card.
            var port = HardwareStationFixture.FreePort();
            // This terminal takes 5 s to read a card, and the using block closes it when the test
            // ends.
            using (new VelletixTerminal(port, 5000))
            {
                var eft = await Eft("VX4", port);
                // The purchase is not awaited, so it keeps running while the test watches for the
                // card prompt.
                var purchase = eft.PurchaseAsync(new PurchaseRequest { AmountBreakdown = Amount(15m), TransactionId = "C1" });
                var watch = Stopwatch.StartNew();
                // Polling every 20 ms for up to 10 s means the cancel lands inside the 5 s card
                // read.
                while (!_progress.Contains("Insert, swipe or tap card") && watch.Elapsed < TimeSpan.FromSeconds(10))
                    await Task.Delay(20);
                await ((ICancel)eft).CancelAsync();
                // The cancelled purchase completes normally instead of throwing, with status
                // Cancelled and no customer receipt.
                var cancelled = await purchase;
                Assert.Equal(AuthorizationStatus.Cancelled, cancelled.AuthorizationStatus);
                Assert.Null(cancelled.CustomerReceipt);
            }
        }
    }
}
