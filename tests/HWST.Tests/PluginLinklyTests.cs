/*
 * Runs the Linkly Cloud plug-in against a Python HTTPS host script. Each test instance starts the
 * script on a free port, with a data directory under the fixture's data folder. StartHost is kept
 * separate from the constructor so that a test can restart the host on the same port. Plugin
 * writes the auth and API URLs, a fresh PosId and the credentials before InitAsync, and PairedEFT
 * pairs with a code before handing out the IPED part, because unpaired requests are refused. The
 * host writes lines to standard output ("pending", "reprint"), which tests read in order to see
 * what reached it.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using MelveDex.Core;
using MelveDex.Domain;
using MelveDex.Domain.EFT;
using MelveDex.Domain.ExternalAccessoryManagement;
using MelveDex.Factory.Standard2;
using Xunit;

namespace HWST.Tests
{
    /// <summary>
    /// The Linkly Cloud plug-in (007) as the factory creates it, against its stand-in cloud service over HTTPS (pairing,
    /// tokens, sessions): purchases and refunds over 1000.00 are declined (response code 30), the rest approved.
    /// </summary>
    [Collection("HWST")]
    public class PluginLinklyTests : IDisposable
    {
        /// <summary>
        /// Kept so that StartHost can resolve the script and the data folder again when the host is
        /// restarted.
        /// </summary>
        private readonly HardwareStationFixture _hwst;
        /// <summary>
        /// Not readonly because the token test replaces it with a new process.
        /// </summary>
        private Process _host;
        /// <summary>
        /// Stays the same across restarts, so URLs already stored in a plug-in's settings keep
        /// pointing at the host.
        /// </summary>
        private readonly int _port = HardwareStationFixture.FreePort();

        public PluginLinklyTests(HardwareStationFixture hwst)
        {
            _hwst = hwst;
            StartHost();
        }

        private void StartHost()
        {
            // Only standard output is redirected; tests read the host's log lines from it.
            _host = Process.Start(new ProcessStartInfo("python3",
                $"{_hwst.RepositoryFile("stubs/LinklyHost/Linkly_host.py")} --port {_port} --dir {Path.Combine(_hwst.DataFolder, "linkly")}")
            { UseShellExecute = false, RedirectStandardOutput = true });
            // Waits for the ready handshake before any test uses the host.
            Assert.Equal("ready", _host.StandardOutput.ReadLine());
        }

        /// <summary>
        /// Kills whichever host is current, including a restarted one.
        /// </summary>
        public void Dispose() => _host.Kill();

        /// <summary>The plug-in as the program creates it, the stand-in's endpoints and the POS's credentials set in its settings.</summary>
        private async Task<IEAManagement> Plugin(string id)
        {
            var eam = new PluginFactory().GetEAM(ExternalAccessoryType.LinklyCloud, id);
            var settings = eam.GetSettingsService();
            // Both endpoints sit on the same host and port and differ only in their path prefix.
            settings.UpdateValue(SettingType.AuthenticationUrl, $"https://127.0.0.1:{_port}/auth/v1/");
            settings.UpdateValue(SettingType.ApiUrl, $"https://127.0.0.1:{_port}/rest/v1/");
            // A new Guid for every plug-in, so no two plug-ins share a PosId.
            settings.UpdateValue(SettingType.PosId, Guid.NewGuid().ToString());
            settings.UpdateValue(SettingType.Username, "pos-user");
            settings.UpdateValue(SettingType.Password, "pos-password");
            await eam.InitAsync();
            return eam;
        }

        private async Task<IPED> PairedEFT(string id)
        {
            var eam = await Plugin(id);
            // "123456" is accepted here, and the reprint test pairs with "654321"; "not-a-code" is
            // refused.
            Assert.True(await ((IPairOnPOS)eam).PairDeviceAsync("123456"));
            return (IPED)eam.GetEFT();
        }

        /// <summary>
        /// Cash out defaults to 0, and every amount is in AUD.
        /// </summary>
        private static PurchaseRequest Purchase(decimal total, string id, decimal cash = 0) => new PurchaseRequest
        {
            AmountBreakdown = new AmountBreakdown { TotalAmount = total, CashbackAmount = cash, CurrencyCode = CurrencyCode.AUD }, TransactionId = id
        };

        private static RefundRequest Refund(decimal total, string id, TransactionIdentification original) => new RefundRequest
        {
            AmountBreakdown = new AmountBreakdown { TotalAmount = total, CurrencyCode = CurrencyCode.AUD }, TransactionId = id, OriginalIds = original
        };

        /// <summary>
        /// Trailing spaces are trimmed before the end is compared, so a padded line such as "AMOUNT
        /// AUD 42.50   " still matches.
        /// </summary>
        private static bool HasLine(Receipt receipt, string start, string end) =>
            receipt.Lines.Any(l => l.Line.StartsWith(start) && l.Line.TrimEnd().EndsWith(end));

        [Fact]
        public async Task PairingWithACodeGivesTheTokens()
        {
            var eam = await Plugin("LK-PAIR");
            var features = await eam.GetPluginFeaturesAsync();
            Assert.Contains(InterfaceTypes.PairOnPOS, features);
            Assert.Contains(InterfaceTypes.Report, features);
            // A plug-in that was just initialised starts unpaired.
            Assert.False(await ((IPair)eam).IsPairedAsync());

            // Nothing goes to the host before the POS is paired.
            var unpaired = await Assert.ThrowsAsync<EAException>(() => ((IPED)eam.GetEFT()).PurchaseAsync(Purchase(10m, "P0")));
            // An unpaired purchase fails with AccessDenied before anything is sent.
            Assert.Equal(EAException.EAErrorCode.AccessDenied, unpaired.ErrorCode);

            var refused = await Assert.ThrowsAsync<EAException>(() => ((IPairOnPOS)eam).PairDeviceAsync("not-a-code"));
            // A bad code raises EAErrorCode.Pair and leaves the plug-in unpaired.
            Assert.Equal(EAException.EAErrorCode.Pair, refused.ErrorCode);
            Assert.False(await ((IPair)eam).IsPairedAsync());

            Assert.True(await ((IPairOnPOS)eam).PairDeviceAsync("123456"));
            Assert.True(await ((IPair)eam).IsPairedAsync());
            Assert.Equal(ConnectionStatus.Connected, await eam.GetConnectionStatusAsync());
            var unpair = await Assert.ThrowsAsync<EAException>(() => ((IPair)eam).UnpairDeviceAsync());
            // Unpairing is not offered, even right after a successful pairing.
            Assert.Equal(EAException.EAErrorCode.NotSupported, unpair.ErrorCode);
        }

        [Fact]
        public async Task PurchaseIsApprovedWithItsReceiptAndProgress()
        {
            var eft = await PairedEFT("LK-PURCHASE");
            var progress = new ConcurrentQueue<string>();
            eft.ProgressUpdate += message => progress.Enqueue(message);

            // With cash out the terminal takes longer than the host holds the request (408): the outcome is polled.
            var purchase = await eft.PurchaseAsync(Purchase(52.50m, "P1", cash: 10m));
            // The host logs "pending P1" when it answers 408, which shows the plug-in went on to
            // poll for the outcome.
            Assert.Equal("pending P1", _host.StandardOutput.ReadLine());
            Assert.Equal(AuthorizationStatus.Approved, purchase.AuthorizationStatus);
            Assert.Equal(ResultCode.Success, purchase.ResultCode);
            Assert.Equal(TransactionType.Purchase, purchase.TransactionType);
            Assert.Equal(52.50m, purchase.AmountBreakdown.TotalAmount);
            // A total of 52.50 with 10.00 cash out: the receipt's AMOUNT line shows 42.50 (52.50 -
            // 10.00) and its CASH line shows 10.00.
            Assert.Equal(10m, purchase.AmountBreakdown.CashbackAmount);
            Assert.Equal(CurrencyCode.AUD, purchase.AmountBreakdown.CurrencyCode);
            Assert.Equal("P1", purchase.Ids.TransactionId);
            // Twelve digits; the merchant receipt prints the same value on its RRN line.
            Assert.Matches("^[0-9]{12}$", purchase.Ids.EFTTransactionId);
            // AdditionalId holds JSON text that includes the terminal's Catid.
            Assert.Contains("\"Catid\":\"LNKY0001\"", purchase.Ids.AdditionalId);
            Assert.Equal("00 APPROVED", purchase.EftMessage);
            Assert.Equal(TenderType.Visa, purchase.TenderType);
            Assert.Equal(ReceiptType.Customer, purchase.CustomerReceipt.ReceiptType);
            Assert.True(HasLine(purchase.CustomerReceipt, "AMOUNT", "AUD 42.50"));
            Assert.True(HasLine(purchase.CustomerReceipt, "CASH", "AUD 10.00"));
            Assert.True(HasLine(purchase.MerchantReceipt, "RRN", purchase.Ids.EFTTransactionId));
            // Exactly four messages; polling after the 408 adds none.
            Assert.Equal(new[] { "Validating data", "Getting token", "Sending purchase request", "Received purchase response" }, progress);
        }

        [Fact]
        public async Task PurchaseOver1000IsDeclined()
        {
            var eft = await PairedEFT("LK-DECLINE");
            var declined = await eft.PurchaseAsync(Purchase(1500m, "P2"));
            // A decline here is reported as Failure with ResultCode.Fail, not as Declined.
            Assert.Equal(AuthorizationStatus.Failure, declined.AuthorizationStatus);
            Assert.Equal(ResultCode.Fail, declined.ResultCode);
            Assert.Equal(1500m, declined.AmountBreakdown.TotalAmount);
            Assert.Equal("30 DECLINED", declined.EftMessage);
            // A declined purchase gets no EFT transaction id.
            Assert.True(string.IsNullOrEmpty(declined.Ids.EFTTransactionId));
        }

        [Fact]
        public async Task RefundOfAPurchaseAndNoVoid()
        {
            var eft = await PairedEFT("LK-REFUND");
            var purchase = await eft.PurchaseAsync(Purchase(42.50m, "P3"));

            // Refers to the purchase through all of its Ids; the refund gets an EFT id of its own.
            var refund = await eft.RefundAsync(Refund(10m, "R1", purchase.Ids));
            Assert.Equal(AuthorizationStatus.Approved, refund.AuthorizationStatus);
            Assert.Equal(TransactionType.Refund, refund.TransactionType);
            Assert.Equal(10m, refund.AmountBreakdown.TotalAmount);
            Assert.Equal("R1", refund.Ids.TransactionId);
            Assert.NotEqual(purchase.Ids.EFTTransactionId, refund.Ids.EFTTransactionId);
            Assert.True(HasLine(refund.CustomerReceipt, "TOTAL", "AUD 10.00"));

            // 1200.00 is over the limit, so the refund is declined.
            var declined = await eft.RefundAsync(Refund(1200m, "R2", purchase.Ids));
            Assert.Equal(AuthorizationStatus.Failure, declined.AuthorizationStatus);
            Assert.Equal(1200m, declined.AmountBreakdown.TotalAmount);

            // A reversal is a refund here.
            Assert.True(((IPayFeatureFlag)eft).IsVoidHandledAsRefund);
            // VoidAsync throws NotSupported, so callers are expected to send a refund when the
            // flag is set.
            var noVoid = await Assert.ThrowsAsync<EFTException>(() => eft.VoidAsync(new VoidRequest
            {
                AmountBreakdown = new AmountBreakdown { TotalAmount = 42.50m }, TransactionId = "V1", OriginalIds = purchase.Ids
            }));
            Assert.Equal(EFTException.EFTErrorCode.NotSupported, noVoid.ErrorCode);
        }

        [Fact]
        public async Task LastTransactionIsReadBack()
        {
            var eft = await PairedEFT("LK-LAST");
            var purchase = await eft.PurchaseAsync(Purchase(25m, "P4"));

            var last = await eft.GetLastTransactionAsync();
            // The last transaction read back carries the same RRN and POS id as the purchase.
            Assert.Equal(purchase.Ids.EFTTransactionId, last.Ids.EFTTransactionId);
            Assert.Equal("P4", last.Ids.TransactionId);
            Assert.Equal(TransactionType.Purchase, last.TransactionType);
            Assert.Equal(25m, last.AmountBreakdown.TotalAmount);
            // The raw data is JSON with a space after the colon, which the expected text depends
            // on.
            Assert.Contains("\"RRN\": \"" + purchase.Ids.EFTTransactionId + "\"", await eft.GetLastRawTransactionDataAsync());

            await eft.RefundAsync(Refund(5m, "R3", purchase.Ids));
            // After the refund, the last transaction is the refund and no longer the purchase.
            var lastRefund = await eft.GetLastTransactionAsync();
            Assert.Equal(TransactionType.Refund, lastRefund.TransactionType);
            Assert.Equal(5m, lastRefund.AmountBreakdown.TotalAmount);
        }

        [Fact]
        public async Task PreSettlementAndSettlementTotalTheBatch()
        {
            var eft = await PairedEFT("LK-REPORT");
            var purchase = await eft.PurchaseAsync(Purchase(30m, "P5"));
            await eft.RefundAsync(Refund(5m, "R4", purchase.Ids));
            // 2000.00 is declined and therefore not counted in the batch.
            await eft.PurchaseAsync(Purchase(2000m, "P6"));
            var reports = (IReport)eft;

            var x = await reports.XReportAsync();
            Assert.Equal(ReceiptType.XReport, x.Receipt.ReceiptType);
            // One purchase of 30.00 and one refund of 5.00 give a net of 25.00 (30.00 - 5.00).
            Assert.Equal("PRE-SETTLEMENT PURCHASES 1 AUD 30.00 REFUNDS 1 AUD 5.00 NET AUD 25.00", x.Receipt.Lines.Single().Line);

            // Settlement shows the same totals and closes the batch, so the next pre-settlement
            // counts 0 purchases.
            var z = await reports.ZReportAsync();
            Assert.Equal(ReceiptType.ZReport, z.Receipt.ReceiptType);
            Assert.Equal("SETTLEMENT PURCHASES 1 AUD 30.00 REFUNDS 1 AUD 5.00 NET AUD 25.00", z.Receipt.Lines.Single().Line);

            Assert.StartsWith("PRE-SETTLEMENT PURCHASES 0 ", (await reports.XReportAsync()).Receipt.Lines.Single().Line);
        }

        [Fact]
        public async Task ATokenTheHostNoLongerKnowsIsDropped()
        {
            var eft = await PairedEFT("LK-TOKEN");
            Assert.Equal(AuthorizationStatus.Approved, (await eft.PurchaseAsync(Purchase(10m, "P9"))).AuthorizationStatus);

            // A new host knows neither the token nor the secret.
            _host.Kill();
            // Waits for the process to exit so that the port is free before the new host binds it.
            _host.WaitForExit();
            StartHost();
            // The first request after the restart does not throw; it comes back as a Failure with
            // the host's message.
            var unauthorized = await eft.PurchaseAsync(Purchase(10m, "P10"));
            Assert.Equal(AuthorizationStatus.Failure, unauthorized.AuthorizationStatus);
            Assert.Equal("Unauthorized. Please try again.", unauthorized.EftMessage);
            // The token was dropped, so the next purchase asks for a new one with the secret, which is refused.
            var noToken = await Assert.ThrowsAsync<EFTException>(() => eft.PurchaseAsync(Purchase(10m, "P11")));
            // The second request fails to get a token and throws with this message.
            Assert.StartsWith("Could not get token", noToken.Message);
        }

        [Fact]
        public async Task ReprintOfATransactionOrTheLast()
        {
            var eam = await Plugin("LK-REPRINT");
            Assert.True(await ((IPairOnPOS)eam).PairDeviceAsync("654321"));
            var eft = (IPED)eam.GetEFT();
            var first = await eft.PurchaseAsync(Purchase(12m, "P7"));
            await eft.PurchaseAsync(Purchase(13m, "P8"));
            var printer = ((IPrinter)eam).GetPrinterService();

            // Reprints the first purchase by its Ids; the host logs it by its POS TransactionId.
            await ((IReprintReceipt)printer).PrintAsync(first.Ids);
            Assert.Equal("reprint P7", _host.StandardOutput.ReadLine());
            // The last transaction is the second purchase, P8.
            await ((IReprintLast)printer).PrintAsync();
            Assert.Equal("reprint P8", _host.StandardOutput.ReadLine());
            // An unknown TransactionId does not throw; the host logs that it refused the reprint.
            await ((IReprintReceipt)printer).PrintAsync(new TransactionIdentification { TransactionId = "NOPE" });
            Assert.Equal("reprint refused NOPE", _host.StandardOutput.ReadLine());
        }
    }
}
