using System;
using System.Linq;
using System.Threading.Tasks;
using MelveDex.Domain;
using MelveDex.Domain.EFT;
using Xunit;
using SytaRen = MelveDex.Plugin.SytaRen.Standard;

namespace HWST.Tests
{
    /// <summary>
    /// The SytaRen Standard plug-in (001), a fragment: it has its EFT but no EAManagement of its own (the one written
    /// for it gives EFT its settings and payAPI object), so the factory does not create it and these tests drive its EFT
    /// directly, over the TCP path, against the payAPI stand-in's simulated terminal: amounts over 1000.00 are declined.
    /// </summary>
    [Collection("HWST")]
    public class PluginSytaRenTests
    {
        public PluginSytaRenTests(HardwareStationFixture hwst) { }

        private static SytaRen.EFT Eft() => new SytaRen.EFT(new SytaRen.EAManagement(Guid.NewGuid().ToString("N")));

        private static T Request<T>(decimal total, string id, string original = null) where T : BaseRequest, new() => new T
        {
            AmountBreakdown = new AmountBreakdown { TotalAmount = total }, TransactionId = id,
            OriginalIds = new TransactionIdentification { EFTTransactionId = original }
        };

        private static string Text(Receipt receipt) => string.Join("\n", receipt.Lines.Select(l => l.Line));

        [Fact]
        public async Task PurchaseIsApprovedUpTo1000AndDeclinedAbove()
        {
            var eft = Eft();
            var sale = await eft.PurchaseAsync(Request<PurchaseRequest>(12.50m, "P1"));
            Assert.Equal(AuthorizationStatus.Approved, sale.AuthorizationStatus);
            Assert.Equal(ResultCode.Approved, sale.ResultCode);
            Assert.Equal(12.50m, sale.AmountBreakdown.TotalAmount);
            Assert.Equal(CurrencyCode.EUR, sale.AmountBreakdown.CurrencyCode);
            Assert.Equal("P1", sale.Ids.TransactionId);
            Assert.False(string.IsNullOrEmpty(sale.Ids.EFTTransactionId));
            Assert.Contains("AMOUNT EUR 12.50", Text(sale.CustomerReceipt));

            var big = await eft.PurchaseAsync(Request<PurchaseRequest>(1000.01m, "P2"));
            Assert.Equal(AuthorizationStatus.Declined, big.AuthorizationStatus);
            Assert.Equal(1000.01m, big.AmountBreakdown.TotalAmount);
        }

        [Fact]
        public async Task RefundIsReferencedOrStandalone()
        {
            var eft = Eft();
            var sale = await eft.PurchaseAsync(Request<PurchaseRequest>(30m, "P1"));
            var referenced = await eft.RefundAsync(Request<RefundRequest>(10m, "R1", sale.Ids.EFTTransactionId));
            Assert.Equal(AuthorizationStatus.Approved, referenced.AuthorizationStatus);
            Assert.Equal(10m, referenced.AmountBreakdown.TotalAmount);
            Assert.Equal(TransactionType.Refund, referenced.TransactionType);

            var standalone = await eft.RefundAsync(Request<RefundRequest>(5.25m, "R2"));
            Assert.Equal(AuthorizationStatus.Approved, standalone.AuthorizationStatus);
            Assert.Equal(5.25m, standalone.AmountBreakdown.TotalAmount);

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
            Assert.Contains("STAN " + sale.Ids.EFTTransactionId, Text(last.CustomerReceipt));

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
            Assert.Contains("PURCHASE 2 EUR 32.50", x);
            Assert.Contains("REFUND 1 EUR 2.50", x);

            var z = await eft.ZReportAsync();
            Assert.Equal(ReceiptType.EodReport, z.Receipt.ReceiptType);
            Assert.Contains("PURCHASE 2 EUR 32.50", Text(z.Receipt));
            Assert.Contains("PURCHASE 0 EUR 0.00", Text((await eft.XReportAsync()).Receipt));
        }
    }
}
