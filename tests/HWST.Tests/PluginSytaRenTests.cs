/*
 * Exercises the plug-in two ways: one test registers an EFT device with the hardware station and
 * buys through the eftHub SignalR hub as a POS would; the others build the EFT directly over a new
 * management object and await its methods. Request makes any request type with a total, a POS id
 * and an optional original EFT id, and Text joins receipt lines so assertions can search for a
 * substring.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using MelveDex.Domain;
using MelveDex.Domain.EFT;
using MelriVik.NAV;
using MelriVik.NAV.HWST;
using Microsoft.AspNet.SignalR.Client;
using Xunit;
using Opos = MelriVik.NAV.Opos.Objects;
using SytaRen = MelveDex.Plugin.SytaRen.Standard;

namespace HWST.Tests
{
    /// <summary>
    /// The SytaRen Standard plug-in (001) over the payAPI stand-in's simulated terminal (amounts over 1000.00 are
    /// declined): a purchase through the HWST's eftHub, then its EFT's other jobs, over the TCP path.
    /// </summary>
    [Collection("HWST")]
    public class PluginSytaRenTests
    {
        private readonly HardwareStationFixture _hwst;

        public PluginSytaRenTests(HardwareStationFixture hwst) { _hwst = hwst; }

        /// <summary>
        /// Each call uses a new 32-hex-digit GUID as the management object's id, so tests do not
        /// share one.
        /// </summary>
        private static SytaRen.EFT Eft() => new SytaRen.EFT(new SytaRen.EAManagement(Guid.NewGuid().ToString("N")));

        /// <summary>
        /// OriginalIds is always set; when original is omitted its EFT id is null, which is what
        /// makes the refund at 284 standalone.
        /// </summary>
        private static T Request<T>(decimal total, string id, string original = null) where T : BaseRequest, new() => new T
        {
            AmountBreakdown = new AmountBreakdown { TotalAmount = total }, TransactionId = id,
            OriginalIds = new TransactionIdentification { EFTTransactionId = original }
        };

        private static string Text(Receipt receipt) => string.Join("\n", receipt.Lines.Select(l => l.Line));

        /// <summary>A purchase as a POS takes it: the EFT device made through the HWST, then eftHub.</summary>
        [Fact]
        public async Task PurchaseThroughTheEftHubIsApprovedUpTo1000AndDeclinedAbove()
        {
            // The last argument, the accessory type as a number, selects this plug-in for device
            // SYTA1.
            HardwareStation.Instance.DeviceService.CreateEFTDevice("SYTA1", EFTConfig.EFTType.MelveDex, @"\MelriVik\LSHardwareStation\Devices\MelveDex\MelveDex.dll",
                "MelriVik.NAV.Opos.MelveDex", (int)global::MelveDex.Domain.ExternalAccessoryManagement.ExternalAccessoryType.SytaRen);
            // Disposing the connection at the end of the using block closes the hub session.
            using (var connection = _hwst.Connect("eftHub", out IHubProxy hub))
            {
                var amount = new Opos.AmountBreakdown { TotalAmount = 12.50m, CurrencyCode = "EUR" };
                var sale = await hub.Invoke<Opos.EFTResponse>("Purchase", "SYTA1", amount, "P1", "");
                Assert.Equal(Opos.AuthorizationStatus.Approved, sale.AuthorizationStatus);
                Assert.Equal(12.50m, sale.AmountBreakdown.TotalAmount);
                Assert.False(string.IsNullOrEmpty(sale.TransactionId));
                // The receipt prints currency and amount with two decimals.
                Assert.Contains("AMOUNT EUR 12.50", sale.CustomerReceipt.Values);

                // The same amount object is reused; 1000.01 is one cent over the limit and comes
                // back declined, not as an error.
                amount.TotalAmount = 1000.01m;
                var big = await hub.Invoke<Opos.EFTResponse>("Purchase", "SYTA1", amount, "P2", "");
                Assert.Equal(Opos.AuthorizationStatus.Declined, big.AuthorizationStatus);
            }
        }

        [Fact]
        public async Task RefundIsReferencedOrStandalone()
        {
            var eft = Eft();
            var sale = await eft.PurchaseAsync(Request<PurchaseRequest>(30m, "P1"));
            // A referenced refund of 10 against the 30 sale.
            var referenced = await eft.RefundAsync(Request<RefundRequest>(10m, "R1", sale.Ids.EFTTransactionId));
            Assert.Equal(AuthorizationStatus.Approved, referenced.AuthorizationStatus);
            Assert.Equal(10m, referenced.AmountBreakdown.TotalAmount);
            Assert.Equal(TransactionType.Refund, referenced.TransactionType);

            var standalone = await eft.RefundAsync(Request<RefundRequest>(5.25m, "R2"));
            Assert.Equal(AuthorizationStatus.Approved, standalone.AuthorizationStatus);
            Assert.Equal(5.25m, standalone.AmountBreakdown.TotalAmount);

            // The limit applies to refunds too: 1500 is declined.
            var big = await eft.RefundAsync(Request<RefundRequest>(1500m, "R3"));
            Assert.Equal(AuthorizationStatus.Declined, big.AuthorizationStatus);
        }

        [Fact]
        public async Task VoidReversesATransactionOnce()
        {
            var eft = Eft();
            var sale = await eft.PurchaseAsync(Request<PurchaseRequest>(42.10m, "P1"));
            var reversal = await eft.VoidAsync(Request<VoidRequest>(42.10m, "V1", sale.Ids.EFTTransactionId));
            Assert.Equal(AuthorizationStatus.Approved, reversal.AuthorizationStatus);
            Assert.Equal(TransactionType.Void, reversal.TransactionType);
            Assert.Equal(42.10m, reversal.AmountBreakdown.TotalAmount);

            // Voiding the same sale a second time is declined.
            var again = await eft.VoidAsync(Request<VoidRequest>(42.10m, "V2", sale.Ids.EFTTransactionId));
            Assert.Equal(AuthorizationStatus.Declined, again.AuthorizationStatus);
        }

        [Fact]
        public async Task LastTransactionIsTheLastReceipt()
        {
            var eft = Eft();
            var sale = await eft.PurchaseAsync(Request<PurchaseRequest>(7.75m, "P1"));

            var last = await eft.GetLastTransactionAsync();
            Assert.Equal(AuthorizationStatus.Approved, last.AuthorizationStatus);
            Assert.Equal(7.75m, last.AmountBreakdown.TotalAmount);
            Assert.Equal(sale.Ids.EFTTransactionId, last.Ids.EFTTransactionId);
            // The customer receipt prints the EFT id after "STAN".
            Assert.Contains("STAN " + sale.Ids.EFTTransactionId, Text(last.CustomerReceipt));

            // The raw data is text holding the same receipt line as the sale's receipt.
            var raw = await eft.GetLastRawTransactionDataAsync();
            Assert.Contains("AMOUNT EUR 7.75", raw);
        }

        [Fact]
        public async Task ReportsGiveTheTotalsAndTheZReportClearsThem()
        {
            var eft = Eft();
            await eft.PurchaseAsync(Request<PurchaseRequest>(12.50m, "P1"));
            await eft.PurchaseAsync(Request<PurchaseRequest>(20m, "P2"));
            await eft.RefundAsync(Request<RefundRequest>(2.50m, "R1"));

            var x = Text((await eft.XReportAsync()).Receipt);
            // Two purchases, 12.50 + 20 = 32.50; the 2.50 refund is counted on its own line and
            // not subtracted.
            Assert.Contains("PURCHASE 2 EUR 32.50", x);
            Assert.Contains("REFUND 1 EUR 2.50", x);

            var z = await eft.ZReportAsync();
            // The Z report is typed EodReport and shows the same totals as the X report before it.
            Assert.Equal(ReceiptType.EodReport, z.Receipt.ReceiptType);
            Assert.Contains("PURCHASE 2 EUR 32.50", Text(z.Receipt));
            // After the Z report, a new X report shows zero purchases, so the Z report reset the
            // totals.
            Assert.Contains("PURCHASE 0 EUR 0.00", Text((await eft.XReportAsync()).Receipt));
        }
    }
}
