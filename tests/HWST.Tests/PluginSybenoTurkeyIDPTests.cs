/*
 * Runs the factory-made plug-in end to end against a Python script that answers as the terminal on
 * a free local port. xUnit makes a new instance per test, so each test starts its own script in
 * the constructor and kills it in Dispose, after terminating the plug-in's management object. Eft
 * is the only way tests get the device: it points the settings at the script, initializes, checks
 * the connection and queues every progress message for later assertions.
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
    /// The Sybeno Turkey IDP plug-in (006) as the factory creates it, through its vendor library's stand-in
    /// (libImpProDLL.so) to the stand-in terminal on 127.0.0.1: amounts over 1000.00 are declined.
    /// </summary>
    [Collection("HWST")]
    public class PluginSybenoTurkeyIDPTests : IDisposable
    {
        /// <summary>
        /// Every amount sent by these tests carries this currency code.
        /// </summary>
        private static readonly CurrencyCode TRY = (CurrencyCode)949;
        private readonly Process _terminal;
        private readonly int _port;
        /// <summary>
        /// A concurrent queue lets progress handlers add messages off the test thread while
        /// assertions enumerate it.
        /// </summary>
        private readonly ConcurrentQueue<string> _progress = new ConcurrentQueue<string>();
        /// <summary>
        /// Null until Eft runs, which is why Dispose uses ?. on it.
        /// </summary>
        private IEAManagement _eam;

        public PluginSybenoTurkeyIDPTests(HardwareStationFixture hwst)
        {
            // The same port goes to the script's --port argument and into the plug-in's settings
            // in Eft.
            _port = HardwareStationFixture.FreePort();
            _terminal = Process.Start(new ProcessStartInfo("python3",
                $"{hwst.RepositoryFile("stubs/ImpProDLL/sybeno_terminal.py")} --port {_port}")
            { UseShellExecute = false, RedirectStandardOutput = true });
            // ReadLine blocks until the script's first line, so no test connects before it
            // listens; any other line, or end of output (null), fails the constructor.
            Assert.Equal("ready", _terminal.StandardOutput.ReadLine());
        }

        public void Dispose()
        {
            // Waiting for TerminateAsync lets the plug-in close its connection before the script
            // is killed.
            _eam?.TerminateAsync().Wait();
            _terminal.Kill();
        }

        /// <summary>The plug-in as the program creates it, its terminal's address set in its settings.</summary>
        private async Task<IPED> Eft(string id)
        {
            _eam = new PluginFactory().GetEAM(ExternalAccessoryType.Sybeno, id);
            var settings = _eam.GetSettingsService();
            // Address and port are written before InitAsync so the connection checked just after
            // is to this test's script.
            settings.UpdateValue(SettingType.CapitaCom_IpAdress, "127.0.0.1");
            settings.UpdateValue(SettingType.CapitaCom_MainPort, _port);
            await _eam.InitAsync();
            Assert.Equal(ConnectionStatus.Connected, await _eam.GetConnectionStatusAsync());
            // GetEFT's result is cast to IPED; a plug-in whose EFT is not a terminal would throw
            // InvalidCastException here.
            var eft = (IPED)_eam.GetEFT();
            // Only messages raised after this subscription reach the queue.
            eft.ProgressUpdate += message => _progress.Enqueue(message);
            return eft;
        }

        private static AmountBreakdown Amount(decimal total) => new AmountBreakdown { TotalAmount = total, CurrencyCode = TRY };

        [Fact]
        public async Task PurchaseApprovedWithReceiptsAndDeclinedOverLimit()
        {
            var eft = await Eft("SY1");
            var purchase = await eft.PurchaseAsync(new PurchaseRequest { AmountBreakdown = Amount(42.50m), TransactionId = "P1" });
            Assert.Equal(AuthorizationStatus.Approved, purchase.AuthorizationStatus);
            Assert.Equal(42.50m, purchase.AmountBreakdown.TotalAmount);
            Assert.Equal("P1", purchase.Ids.TransactionId);
            Assert.Matches("^[0-9]{6}$", purchase.Ids.EFTTransactionId);
            Assert.StartsWith("ONAY KODU ", purchase.EftMessage);
            Assert.Equal(EFTVerificationMethod.CardInChip, purchase.VerificationMethod);
            Assert.Contains(purchase.CustomerReceipt.Lines, l => l.Line == "MUSTERI NUSHASI");
            Assert.Contains(purchase.MerchantReceipt.Lines, l => l.Line == "TUTAR: 42.50 TL");
            // The customer-copy line appears on the customer receipt only, so the two receipts are
            // built separately.
            Assert.DoesNotContain(purchase.MerchantReceipt.Lines, l => l.Line == "MUSTERI NUSHASI");
            // The PIN prompt was reported through ProgressUpdate during the purchase.
            Assert.Contains("PIN IS REQUESTED", _progress);

            // Unlike the communication DAL, an over-limit purchase here returns a Declined
            // response, echoing the requested 1500 and a reason message, and does not throw.
            var declined = await eft.PurchaseAsync(new PurchaseRequest { AmountBreakdown = Amount(1500m), TransactionId = "P2" });
            Assert.Equal(AuthorizationStatus.Declined, declined.AuthorizationStatus);
            Assert.Equal(1500m, declined.AmountBreakdown.TotalAmount);
            Assert.Equal("DECLINED: AMOUNT OVER LIMIT", declined.EftMessage);
        }

        [Fact]
        public async Task RefundAndVoidOfTheOriginalSale()
        {
            var eft = await Eft("SY2");
            var purchase = await eft.PurchaseAsync(new PurchaseRequest { AmountBreakdown = Amount(20m), TransactionId = "R1" });
            // The refund links to the sale by its full Ids and takes 5 of its 20.
            var refund = await eft.RefundAsync(new RefundRequest { AmountBreakdown = Amount(5m), TransactionId = "R2", OriginalIds = purchase.Ids });
            Assert.Equal(AuthorizationStatus.Approved, refund.AuthorizationStatus);
            Assert.Equal(5m, refund.AmountBreakdown.TotalAmount);
            Assert.Contains(refund.CustomerReceipt.Lines, l => l.Line == "IADE / REFUND");

            var voided = await eft.VoidAsync(new VoidRequest { AmountBreakdown = Amount(20m), TransactionId = "R3", OriginalIds = purchase.Ids });
            Assert.Equal(AuthorizationStatus.Approved, voided.AuthorizationStatus);
            Assert.Equal(20m, voided.AmountBreakdown.TotalAmount);
            // A second void of the same sale is declined, so the terminal remembers which sales
            // are voided.
            var again = await eft.VoidAsync(new VoidRequest { AmountBreakdown = Amount(20m), TransactionId = "R4", OriginalIds = purchase.Ids });
            Assert.Equal(AuthorizationStatus.Declined, again.AuthorizationStatus);
        }

        [Fact]
        public async Task LastTransactionGetTransactionAndReports()
        {
            var eft = await Eft("SY3");
            var purchase = await eft.PurchaseAsync(new PurchaseRequest { AmountBreakdown = Amount(12.34m), TransactionId = "L1" });
            await eft.PurchaseAsync(new PurchaseRequest { AmountBreakdown = Amount(7.66m), TransactionId = "L2" });

            // The last transaction is L2, the later of the two purchases.
            var last = await eft.GetLastTransactionAsync();
            Assert.Equal("L2", last.Ids.TransactionId);
            Assert.Equal(7.66m, last.AmountBreakdown.TotalAmount);
            // Lookup by the POS id L1 returns the earlier sale, not the latest.
            var got = await ((IGetTransaction)eft).GetTransactionAsync(new TransactionIdentification { TransactionId = "L1" });
            Assert.Equal(purchase.Ids.EFTTransactionId, got.Ids.EFTTransactionId);
            Assert.Equal(12.34m, got.AmountBreakdown.TotalAmount);

            // The X report comes back with no receipt lines.
            Assert.Empty((await ((IReport)eft).XReportAsync()).Receipt.Lines);
            var z = (await ((IReport)eft).ZReportAsync()).Receipt.Lines.Select(l => l.Line).ToList();
            Assert.Contains("EOD BANK : 046-AKBANK", z);
            Assert.Contains("EOD BANK : 062-GARANTI", z);
            // 20.00 is 12.34 + 7.66; the other bank's block shows 0.00.
            Assert.Contains("NET TOPLAM: 20.00 TL", z);
            Assert.Contains("NET TOPLAM: 0.00 TL", z);
            // A second Z report no longer shows 20.00, so the first one cleared the totals.
            var next = (await ((IReport)eft).ZReportAsync()).Receipt.Lines.Select(l => l.Line).ToList();
            Assert.DoesNotContain("NET TOPLAM: 20.00 TL", next);
        }
    }
}
