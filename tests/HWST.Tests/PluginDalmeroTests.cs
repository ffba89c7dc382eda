/*
 * Tests the external-accessory payment plug-in that PluginFactory builds, against a local Python
 * host that speaks its protocol over HTTPS. xUnit makes a new instance per test, so each test
 * starts its own host on a free port, waits for it to report "ready" and kills it in Dispose.
 * Plugin points the plug-in's settings at that host, initializes it and, unless told not to, pairs
 * it with the fixed code. The tests cover the pairing token, purchases with receipts and progress
 * messages, declines over 1000.00, refunds and reversals, the last transaction and its raw data,
 * and the cashier and end-of-day reports.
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
using Xunit;

namespace HWST.Tests
{
    /// <summary>
    /// The Dalmero Weblink PAX plug-in (042) as the factory creates it, against its stand-in POSitiveWebLink host over
    /// HTTPS: the terminal is paired with the code 123456; sales and refunds over 1000.00 are declined; a reversal
    /// reverses the terminal's last transaction.
    /// </summary>
    [Collection("HWST")]
    public class PluginDalmeroTests : IDisposable
    {
        /// <summary>
        /// The host is started with this code, and only this code pairs: "999999" is refused.
        /// </summary>
        private const string PairingCode = "123456";
        private readonly HardwareStationFixture _hwst;
        private readonly Process _host;
        /// <summary>
        /// A fresh free port for each test instance, so each test's host listens on its own port.
        /// </summary>
        private readonly int _port = HardwareStationFixture.FreePort();

        public PluginDalmeroTests(HardwareStationFixture hwst)
        {
            _hwst = hwst;
            // Standard output is redirected so the constructor can read the host's first line;
            // UseShellExecute must be false for that.
            _host = Process.Start(new ProcessStartInfo("python3", $"{hwst.RepositoryFile("stubs/DalmeroHost/Dalmero_host.py")} --port {_port} --pairing-code {PairingCode}")
            { UseShellExecute = false, RedirectStandardOutput = true });
            // Blocks until the host prints its first line; anything other than "ready" fails the
            // test before it starts.
            Assert.Equal("ready", _host.StandardOutput.ReadLine());
        }

        public void Dispose() => _host.Kill();

        /// <summary>The plug-in as the program creates it, the stand-in's address, port and the terminal id set in its settings.</summary>
        private async Task<IEAManagement> Plugin(string id, bool pair = true, string terminalId = null)
        {
            // The settings are written before InitAsync, so initialization already uses the local
            // address, the port and the terminal id.
            var eam = new PluginFactory().GetEAM(ExternalAccessoryType.DalmeroWeblinkPax, id);
            eam.GetSettingsService().UpdateValue(SettingType.IPAdress, "127.0.0.1");
            eam.GetSettingsService().UpdateValue(SettingType.MainPort, _port);
            // The terminal id defaults to the plug-in id, so a second plug-in can address the same
            // terminal only by passing terminalId explicitly.
            eam.GetSettingsService().UpdateValue(SettingType.TerminalId, terminalId ?? id);
            await eam.InitAsync();
            if (pair)
                Assert.True(await ((IPairOnPOS)eam).PairDeviceAsync(PairingCode));
            return eam;
        }

        private static PurchaseRequest Purchase(decimal total, string id, decimal tip = 0, decimal cashback = 0) =>
            new PurchaseRequest { AmountBreakdown = new AmountBreakdown { TotalAmount = total, TipAmount = tip, CashbackAmount = cashback }, TransactionId = id };

        private static RefundRequest Refund(decimal total, string id) =>
            new RefundRequest { AmountBreakdown = new AmountBreakdown { TotalAmount = total }, TransactionId = id };

        /// <summary>
        /// A line must match a receipt line exactly, not just contain it.
        /// </summary>
        private static bool HasLine(Receipt receipt, string line) => receipt.Lines.Any(l => l.Line == line);

        [Fact]
        public async Task PairingGivesTheTokenThatTheRequestsCarry()
        {
            var eam = await Plugin("DALPAIR", pair: false);
            var pairing = (IPair)eam;
            var eft = (IPED)eam.GetEFT();
            Assert.False(await pairing.IsPairedAsync());
            // Before pairing, a purchase throws an EAException with the error code
            // AuthTokenMissing.
            var unpaired = await Assert.ThrowsAsync<EAException>(() => eft.PurchaseAsync(Purchase(5m, "P0")));
            Assert.Equal(EAException.EAErrorCode.AuthTokenMissing, unpaired.ErrorCode);

            Assert.False(await ((IPairOnPOS)eam).PairDeviceAsync("999999"));
            Assert.False(await pairing.IsPairedAsync());
            Assert.True(await ((IPairOnPOS)eam).PairDeviceAsync(PairingCode));
            Assert.True(await pairing.IsPairedAsync());
            // The connection status reads Connected only while paired; after UnpairDeviceAsync it
            // reads Disconnected and purchases throw again.
            Assert.Equal(ConnectionStatus.Connected, await eam.GetConnectionStatusAsync());
            Assert.Equal(AuthorizationStatus.Approved, (await eft.PurchaseAsync(Purchase(5m, "P1"))).AuthorizationStatus);

            Assert.True(await pairing.UnpairDeviceAsync());
            Assert.False(await pairing.IsPairedAsync());
            Assert.Equal(ConnectionStatus.Disconnected, await eam.GetConnectionStatusAsync());
            await Assert.ThrowsAsync<EAException>(() => eft.PurchaseAsync(Purchase(5m, "P2")));

            // A new pairing replaces the token: the one a second plug-in holds for the same terminal no longer counts.
            var other = await Plugin("DALPAIR2", terminalId: "DALPAIR");
            // Re-pairing the first plug-in replaces the token that "DALPAIR2" got for the same
            // terminal id, so that plug-in's purchase is refused.
            Assert.True(await ((IPairOnPOS)eam).PairDeviceAsync(PairingCode));
            await Assert.ThrowsAsync<EAException>(() => ((IPED)other.GetEFT()).PurchaseAsync(Purchase(5m, "P3")));
        }

        [Fact]
        public async Task PurchaseIsApprovedWithItsReceiptAndProgress()
        {
            var eft = (IPED)(await Plugin("DALBUY")).GetEFT();
            // A ConcurrentQueue lets the ProgressUpdate handler add messages from whatever thread
            // raises the event while the test reads them.
            var progress = new ConcurrentQueue<string>();
            eft.ProgressUpdate += message => progress.Enqueue(message);

            var tapped = await eft.PurchaseAsync(Purchase(12.50m, "P1", tip: 1m, cashback: 2m));
            Assert.Equal(AuthorizationStatus.Approved, tapped.AuthorizationStatus);
            Assert.Equal(TransactionType.Purchase, tapped.TransactionType);
            Assert.Equal(12.50m, tapped.AmountBreakdown.TotalAmount);
            Assert.Equal(1m, tapped.AmountBreakdown.TipAmount);
            Assert.Equal(2m, tapped.AmountBreakdown.CashbackAmount);
            // ISK is reported although the request names no currency.
            Assert.Equal(CurrencyCode.ISK, tapped.AmountBreakdown.CurrencyCode);
            Assert.Equal("P1", tapped.Ids.TransactionId);
            // EFTTransactionId is a GUID. AdditionalId is twelve digits and is printed after "RRN"
            // on the merchant receipt.
            Assert.True(Guid.TryParse(tapped.Ids.EFTTransactionId, out _));
            Assert.Matches("^[0-9]{12}$", tapped.Ids.AdditionalId);
            Assert.Equal("DalmeroResponseCode: 00", tapped.EftMessage);
            Assert.Equal("Mastercard", tapped.CardDetails.CardIssuer);
            Assert.Equal(TenderType.CreditCard, tapped.TenderType);
            Assert.Equal(EFTVerificationMethod.None, tapped.VerificationMethod);
            Assert.True(HasLine(tapped.CustomerReceipt, "TOTAL 12.50 ISK"));
            Assert.True(HasLine(tapped.CustomerReceipt, "AMOUNT 9.50 ISK"));
            Assert.True(HasLine(tapped.MerchantReceipt, "RRN " + tapped.Ids.AdditionalId));
            Assert.Equal(ReceiptType.Customer, tapped.CustomerReceipt.ReceiptType);
            // Compared in arrival order; the first purchase is contactless and needs no
            // verification.
            Assert.Equal(new[] { "Transaction started", "Card type CTLS", "Transaction approved" }, progress);

            // The next transaction's statuses are announced again.
            while (progress.TryDequeue(out _)) { }
            // A 250.00 purchase goes through as chip with a PIN, on a different card, and gets a
            // new EFTTransactionId.
            var chip = await eft.PurchaseAsync(Purchase(250m, "P2"));
            Assert.Equal(AuthorizationStatus.Approved, chip.AuthorizationStatus);
            Assert.Equal(250m, chip.AmountBreakdown.TotalAmount);
            Assert.Equal("VISA", chip.CardDetails.CardIssuer);
            Assert.Equal(EFTVerificationMethod.Pin, chip.VerificationMethod);
            Assert.NotEqual(tapped.Ids.EFTTransactionId, chip.Ids.EFTTransactionId);
            Assert.Equal(new[] { "Transaction started", "Card type EMV", "PIN requested online", "Transaction approved" }, progress);
        }

        [Fact]
        public async Task PurchaseAndRefundOver1000AreDeclined()
        {
            var eft = (IPED)(await Plugin("DALDECLINE")).GetEFT();
            var progress = new ConcurrentQueue<string>();
            eft.ProgressUpdate += message => progress.Enqueue(message);

            // 1500.00 is over the limit and is declined with response code 05 and "DECLINED 05" on
            // the customer receipt.
            var declined = await eft.PurchaseAsync(Purchase(1500m, "P1"));
            Assert.NotEqual(AuthorizationStatus.Approved, declined.AuthorizationStatus);
            Assert.Equal("DalmeroResponseCode: 05", declined.EftMessage);
            Assert.Equal(1500m, declined.AmountBreakdown.TotalAmount);
            Assert.True(HasLine(declined.CustomerReceipt, "DECLINED 05"));
            Assert.Equal("Issuer declined", progress.Last());

            // A refund 0.01 over 1000.00 is declined with the same code.
            var refund = await eft.RefundAsync(Refund(1000.01m, "R1"));
            Assert.NotEqual(AuthorizationStatus.Approved, refund.AuthorizationStatus);
            Assert.Equal("DalmeroResponseCode: 05", refund.EftMessage);
        }

        [Fact]
        public async Task RefundAndReversal()
        {
            var eft = (IPED)(await Plugin("DALREFUND")).GetEFT();
            var refund = await eft.RefundAsync(Refund(10m, "R1"));
            Assert.Equal(AuthorizationStatus.Approved, refund.AuthorizationStatus);
            Assert.Equal(TransactionType.Refund, refund.TransactionType);
            Assert.Equal(10m, refund.AmountBreakdown.TotalAmount);
            Assert.True(HasLine(refund.MerchantReceipt, "REFUND"));

            var purchase = await eft.PurchaseAsync(Purchase(42.50m, "P1"));
            // The void request carries the purchase's ids, yet the host reverses the terminal's
            // last transaction, here that same purchase.
            var voided = await eft.VoidAsync(new VoidRequest { TransactionId = "V1", OriginalIds = purchase.Ids });
            Assert.Equal(AuthorizationStatus.Approved, voided.AuthorizationStatus);
            Assert.Equal(TransactionType.Void, voided.TransactionType);
            Assert.Equal(42.50m, voided.AmountBreakdown.TotalAmount);
            Assert.NotEqual(purchase.Ids.EFTTransactionId, voided.Ids.EFTTransactionId);
            Assert.True(HasLine(voided.CustomerReceipt, "REVERSAL"));
            // After the reversal, the last transaction on the terminal is the void.
            Assert.Equal(TransactionType.Void, (await eft.GetLastTransactionAsync()).TransactionType);

            // The reversal names no transaction: the terminal's last one is already reversed.
            var again = await eft.VoidAsync(new VoidRequest { TransactionId = "V2", OriginalIds = purchase.Ids });
            // The repeated reversal is declined with response code 25.
            Assert.NotEqual(AuthorizationStatus.Approved, again.AuthorizationStatus);
            Assert.Equal("DalmeroResponseCode: 25", again.EftMessage);
        }

        [Fact]
        public async Task LastTransactionWithTheLanguageAndPrintingSet()
        {
            var eam = await Plugin("DALLAST");
            // Changed after initialization; the raw data shows the language "en" sent as "en_EN"
            // and DisablePrinting false sent as PrintedOnTerminal true.
            eam.GetSettingsService().UpdateValue(SettingType.Language, "en");
            eam.GetSettingsService().UpdateValue(SettingType.DisablePrinting, false);
            var eft = (IPED)eam.GetEFT();
            var purchase = await eft.PurchaseAsync(Purchase(25m, "P1"));

            var last = await eft.GetLastTransactionAsync();
            Assert.Equal(purchase.Ids.EFTTransactionId, last.Ids.EFTTransactionId);
            Assert.Equal(TransactionType.Purchase, last.TransactionType);
            Assert.Equal(25m, last.AmountBreakdown.TotalAmount);
            // The last transaction returns the same customer receipt lines as the purchase itself.
            Assert.Equal(purchase.CustomerReceipt.Lines.Select(l => l.Line), last.CustomerReceipt.Lines.Select(l => l.Line));

            var raw = await eft.GetLastRawTransactionDataAsync();
            // The raw JSON's "Uti" field holds the EFTTransactionId.
            Assert.Contains("\"Uti\": \"" + purchase.Ids.EFTTransactionId + "\"", raw);
            Assert.Contains("\"Language\": \"en_EN\"", raw);
            Assert.Contains("\"PrintedOnTerminal\": true", raw);

            await eft.RefundAsync(Refund(5m, "R1"));
            // A later refund replaces the purchase as the last transaction.
            Assert.Equal(TransactionType.Refund, (await eft.GetLastTransactionAsync()).TransactionType);
        }

        [Fact]
        public async Task CashierReportAndEndOfDayTotalTheBatch()
        {
            var eft = (IPED)(await Plugin("DALREPORT")).GetEFT();
            // One sale of 42.50 and one refund of 10.00 give the net total 42.50 − 10.00 = 32.50
            // in both reports.
            await eft.PurchaseAsync(Purchase(42.50m, "P1"));
            await eft.RefundAsync(Refund(10m, "R1"));
            var reports = (IReport)eft;

            var x = await reports.XReportAsync();
            Assert.Equal(ReceiptType.Report, x.Receipt.ReceiptType);
            Assert.True(HasLine(x.Receipt, "CASHIER REPORT"));
            Assert.True(HasLine(x.Receipt, "SALE COUNT 1"));
            Assert.True(HasLine(x.Receipt, "SALE TOTAL 42.50 ISK"));
            Assert.True(HasLine(x.Receipt, "REFUND TOTAL 10.00 ISK"));
            Assert.True(HasLine(x.Receipt, "NET TOTAL 32.50 ISK"));

            // The Z report closes the batch, unlike the X report.
            var z = await reports.ZReportAsync();
            Assert.Equal(ReceiptType.EOD, z.Receipt.ReceiptType);
            Assert.True(HasLine(z.Receipt, "NET TOTAL 32.50 ISK"));
            Assert.True(HasLine(z.Receipt, "BATCH CLOSED"));

            // After the batch is closed, a new X report counts no sales.
            Assert.True(HasLine((await reports.XReportAsync()).Receipt, "SALE COUNT 0"));
        }
    }
}
