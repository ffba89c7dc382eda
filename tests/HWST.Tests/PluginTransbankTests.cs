/*
 * Tests the PIN pad plug-in as the factory builds it. Eft checks the factory returns the standard
 * EAManagement type, sets port 3 and 9600 baud, initializes, checks CONNECTED and returns the EFT
 * as IPED. Has matches whole receipt lines exactly. Declines here have status Rejected, not
 * Declined, with the terminal's message in EftMessage.
 */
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
    /// The Transbank Standard plug-in (041) as the factory creates it, over its stand-in SCTCLiente PIN pad driver
    /// (stubs/SCTCLiente): the amount is echoed on the voucher, sales over 1000.00 are declined, reversals (refund and
    /// void) must name an approved sale and not exceed what is left of it.
    /// </summary>
    [Collection("HWST")]
    public class PluginTransbankTests
    {
        public PluginTransbankTests(HardwareStationFixture hwst) { }

        /// <summary>The plug-in from the factory, its PIN pad's COM port and baud rate set in its settings, initialized.</summary>
        private static async Task<IPED> Eft(string id)
        {
            var eam = new PluginFactory().GetEAM(ExternalAccessoryType.Transbank, id);
            Assert.IsType<MelveDex.Plugin.Transbank.Standard.EAManagement>(eam);
            eam.GetSettingsService().UpdateValue(SettingType.ExtAccessoryPINPadPort, 3);
            eam.GetSettingsService().UpdateValue(SettingType.ExtAccessoryBaudRate, 9600);
            await eam.InitAsync();
            Assert.Equal(ConnectionStatus.CONNECTED, await eam.GetConnectionStatusAsync());
            return (IPED)eam.GetEFT();
        }

        /// <summary>
        /// Tip defaults to zero, so Amount(x) is a sale with no tip.
        /// </summary>
        private static AmountBreakdown Amount(decimal total, decimal tip = 0) => new AmountBreakdown { TotalAmount = total, TipAmount = tip };

        private static bool Has(Receipt receipt, string line) => receipt.Lines.Any(l => l.Line == line);

        [Fact]
        public async Task PurchaseWithTipLastTransactionAndDeclineOverLimit()
        {
            var eft = await Eft("TB1");
            // The total includes the tip: 42.50 with 2.50 tip prints MONTO $40.00 (42.50 - 2.50)
            // and PROPINA $2.50.
            var purchase = await eft.PurchaseAsync(new PurchaseRequest { AmountBreakdown = Amount(42.50m, 2.50m), TransactionId = "P1", StaffId = "7", TenderType = TenderType.CreditCard });
            Assert.Equal(AuthorizationStatus.Approved, purchase.AuthorizationStatus);
            Assert.Equal(ResultCode.Success, purchase.ResultCode);
            Assert.Equal("Aprobado", purchase.EftMessage);
            Assert.False(string.IsNullOrEmpty(purchase.Ids.EFTTransactionId));
            Assert.Equal("VISA", purchase.CardDetails.CardIssuer);
            Assert.True(Has(purchase.CustomerReceipt, "MONTO $40.00"));
            Assert.True(Has(purchase.CustomerReceipt, "PROPINA $2.50"));
            // The merchant receipt carries the EFT id after "NUMERO UNICO".
            Assert.True(Has(purchase.MerchantReceipt, "NUMERO UNICO " + purchase.Ids.EFTTransactionId));

            var last = await eft.GetLastTransactionAsync();
            Assert.Equal(purchase.Ids.EFTTransactionId, last.Ids.EFTTransactionId);
            Assert.True(Has(last.CustomerReceipt, "MONTO $40.00"));
            // The raw transaction data holds the same EFT id.
            Assert.Contains(purchase.Ids.EFTTransactionId, await eft.GetLastRawTransactionDataAsync());

            // 1000.01 with no tip is one cent over the limit.
            var declined = await eft.PurchaseAsync(new PurchaseRequest { AmountBreakdown = Amount(1000.01m), TransactionId = "P2" });
            Assert.Equal(AuthorizationStatus.Rejected, declined.AuthorizationStatus);
            Assert.Contains("Rechazada", declined.EftMessage);
        }

        [Fact]
        public async Task RefundAndVoidReverseADebitPurchase()
        {
            var eft = await Eft("TB2");
            var purchase = await eft.PurchaseAsync(new PurchaseRequest { AmountBreakdown = Amount(100m), TransactionId = "S1", TenderType = TenderType.DebitCard });
            Assert.Equal(AuthorizationStatus.Approved, purchase.AuthorizationStatus);
            // A debit tender yields a different card issuer from the credit purchase above.
            Assert.Equal("REDCOMPRA", purchase.CardDetails.CardIssuer);
            // Only the EFT id is copied; it alone identifies the sale for the reversals below.
            var original = new TransactionIdentification { EFTTransactionId = purchase.Ids.EFTTransactionId };

            // 30 of the 100 sale is refunded, leaving 70.
            var refund = await eft.RefundAsync(new RefundRequest { AmountBreakdown = Amount(30m), TransactionId = "R1", OriginalIds = original });
            Assert.Equal(AuthorizationStatus.Approved, refund.AuthorizationStatus);
            Assert.True(Has(refund.CustomerReceipt, "MONTO $30.00"));

            // The void takes exactly the remaining 70.
            var voided = await eft.VoidAsync(new VoidRequest { AmountBreakdown = Amount(70m), TransactionId = "V1", OriginalIds = original });
            Assert.Equal(AuthorizationStatus.Approved, voided.AuthorizationStatus);
            Assert.True(Has(voided.CustomerReceipt, "ANULACION"));

            // Nothing is left of the sale, so even 1 more is rejected with result code Failed.
            var tooMuch = await eft.VoidAsync(new VoidRequest { AmountBreakdown = Amount(1m), TransactionId = "V2", OriginalIds = original });
            Assert.Equal(AuthorizationStatus.Rejected, tooMuch.AuthorizationStatus);
            Assert.Equal(ResultCode.Failed, tooMuch.ResultCode);

            // An EFT id that names no sale is rejected with the terminal's "Venta no existe"
            // message.
            var unknown = await eft.RefundAsync(new RefundRequest { AmountBreakdown = Amount(5m), TransactionId = "R2", OriginalIds = new TransactionIdentification { EFTTransactionId = "1" } });
            Assert.Equal(AuthorizationStatus.Rejected, unknown.AuthorizationStatus);
            Assert.Equal("Venta no existe", unknown.EftMessage);
        }
    }
}
