/*
 * Runs the card and QR payment plug-in that the factory returns for ExternalAccessoryType.UnionPay
 * through its native terminal library. The constructor makes sure the shared library sits beside
 * the loaded plug-in assembly, compiling it with gcc the first time, and creates the receipt
 * folder. Each test then gets an initialized plug-in from Eft under its own id and drives it
 * through IPED, casting to IGetTransaction, IReport or IReprintLast where needed. Amount and
 * Purchase build CNY requests, and a non-null QR code switches a purchase from the card path to
 * the QR path.
 */
using System;
using System.Diagnostics;
using System.IO;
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
    /// The UnionPay plug-in (028) as the factory creates it, against the stand-in of its terminal library posinf.dll
    /// (stubs/posinf, built here into libposinf.so next to the plug-in assembly as loaded, where its dllmap looks): fixed-width requests,
    /// fixed-offset GB2312 answers, receipts in the library folder's receipt.txt; amounts over 1000.00 are declined.
    /// </summary>
    [Collection("HWST")]
    public class PluginUnionPayTests
    {
        /// <summary>The library folder the plug-in checks and reads its receipts from (a relative name under Mono).</summary>
        private const string GmcFolder = @"C:\MelveDex\gmc";

        public PluginUnionPayTests(HardwareStationFixture hwst)
        {
            // The path comes from where the plug-in assembly was actually loaded, so the library
            // lands in the folder the runtime searches. For example, an assembly loaded from
            // /x/bin gives /x/bin/libposinf.so.
            var library = Path.Combine(Path.GetDirectoryName(typeof(MelveDex.Plugin.UnionPay.EAManagement).Assembly.Location), "libposinf.so");
            // The library is built only when the file is missing, so later test instances reuse
            // it. An existing build is never rebuilt, even when the source changes.
            if (!File.Exists(library))
            {
                // -shared -fPIC produces a position-independent shared object that the plug-in can
                // load. Both paths are quoted so that folders with spaces survive, and
                // UseShellExecute false starts gcc directly as a child process.
                var gcc = Process.Start(new ProcessStartInfo("gcc", $"-shared -fPIC -o \"{library}\" \"{hwst.RepositoryFile("stubs/posinf/posinf.c")}\"")
                { UseShellExecute = false });
                // The compile must finish before any plug-in call tries to load the library. A
                // non-zero exit fails the constructor, and with it every test in the class.
                gcc.WaitForExit();
                Assert.Equal(0, gcc.ExitCode);
            }
            // This is a no-op when the folder already exists, so each test's constructor can call
            // it.
            Directory.CreateDirectory(GmcFolder);
        }

        /// <summary>The plug-in from the factory, initialized, and its payment part.</summary>
        private static async Task<IPED> Eft(string id)
        {
            // The IsType check fails fast if the factory maps this accessory type to some other
            // plug-in class.
            var eam = new PluginFactory().GetEAM(ExternalAccessoryType.UnionPay, id);
            Assert.IsType<MelveDex.Plugin.UnionPay.EAManagement>(eam);
            // InitAsync has to come before the status check. This plug-in reports the upper-case
            // CONNECTED member, not the Connected member checked in the other plug-in tests here.
            await eam.InitAsync();
            Assert.Equal(ConnectionStatus.CONNECTED, await eam.GetConnectionStatusAsync());
            // The remaining capabilities are reached by further casts in the tests, and such a
            // cast throws InvalidCastException if the plug-in lacks the interface.
            return (IPED)eam.GetEFT();
        }

        private static AmountBreakdown Amount(decimal total) => new AmountBreakdown { TotalAmount = total, CurrencyCode = CurrencyCode.CNY };

        /// <summary>
        /// A null qr leaves TenderType Undefined, which is the card path. Any QR code makes it
        /// QREndorsed and passes the code along.
        /// </summary>
        private static PurchaseRequest Purchase(decimal total, string id, string qr = null) => new PurchaseRequest
        {
            AmountBreakdown = Amount(total), TransactionId = id,
            TenderType = qr == null ? TenderType.Undefined : TenderType.QREndorsed, QRCode = qr
        };

        [Fact]
        public async Task CardPurchaseRefundAndDecline()
        {
            var eft = await Eft("UP1");
            // 42.50 is under the 1000.00 limit, so the sale is authorized and echoes the caller's
            // TransactionId.
            var purchase = await eft.PurchaseAsync(Purchase(42.50m, "UP1-P1"));
            Assert.Equal(AuthorizationStatus.Authorized, purchase.AuthorizationStatus);
            Assert.Equal(42.50m, purchase.AmountBreakdown.TotalAmount);
            Assert.Equal("UP1-P1", purchase.Ids.TransactionId);
            // The terminal reference is 12 characters and the trace number in AdditionalId is 6.
            // The QR test relies on those 6 characters when it slices the trace number.
            Assert.Equal(12, purchase.Ids.EFTTransactionId.Length);
            Assert.Equal(6, purchase.Ids.AdditionalId.Length);
            // EftMessage joins the response code and its text as "code: text".
            Assert.Equal("00: 交易成功", purchase.EftMessage);
            // Receipt lines come from the library's receipt file. The merchant copy carries its
            // own header line, and the customer copy shows the amount with two decimals.
            Assert.Contains(purchase.MerchantReceipt.Lines, l => l.Line == "商户存根");
            Assert.Contains(purchase.CustomerReceipt.Lines, l => l.Line == "AMOUNT: RMB 42.50");

            // This is a partial refund of 10 against the 42.50 sale. The original is matched by
            // terminal reference and date-time, not by trace number.
            var refund = await eft.RefundAsync(new RefundRequest
            {
                AmountBreakdown = Amount(10m), TransactionId = "UP1-R1",
                OriginalIds = new TransactionIdentification { EFTTransactionId = purchase.Ids.EFTTransactionId, TransactionDateTime = purchase.Ids.TransactionDateTime }
            });
            Assert.Equal(AuthorizationStatus.Authorized, refund.AuthorizationStatus);
            Assert.Equal(10m, refund.AmountBreakdown.TotalAmount);
            Assert.Contains(refund.CustomerReceipt.Lines, l => l.Line == "TYPE: REFUND");

            // 1500 is over 1000.00, so the answer is code 51. It comes back as NotAuthorized with
            // ResultCode.Failed rather than as an exception.
            var declined = await eft.PurchaseAsync(Purchase(1500m, "UP1-P2"));
            Assert.Equal(AuthorizationStatus.NotAuthorized, declined.AuthorizationStatus);
            Assert.Equal(ResultCode.Failed, declined.ResultCode);
            Assert.Equal("51: 交易拒绝", declined.EftMessage);
        }

        [Fact]
        public async Task CardVoidLastTransactionAndLookUp()
        {
            var eft = await Eft("UP2");
            var purchase = await eft.PurchaseAsync(Purchase(20m, "UP2-P1"));
            // A card void locates its original by the trace number alone. The same identification
            // is reused for the second attempt.
            var original = new TransactionIdentification { AdditionalId = purchase.Ids.AdditionalId };
            var voided = await eft.VoidAsync(new VoidRequest { AmountBreakdown = Amount(20m), TransactionId = "UP2-V1", OriginalIds = original });
            Assert.Equal(AuthorizationStatus.Authorized, voided.AuthorizationStatus);
            Assert.Equal(20m, voided.AmountBreakdown.TotalAmount);
            Assert.Contains(voided.CustomerReceipt.Lines, l => l.Line == "TYPE: VOID");
            // Voiding an already voided trace number gives ResultCode.Cancelled instead of a
            // second authorization.
            var again = await eft.VoidAsync(new VoidRequest { AmountBreakdown = Amount(20m), TransactionId = "UP2-V2", OriginalIds = original });
            Assert.Equal(ResultCode.Cancelled, again.ResultCode);

            // The last transaction is still the first void, so the failed second void did not
            // replace it.
            var last = await eft.GetLastTransactionAsync();
            Assert.Equal("UP2-V1", last.Ids.TransactionId);
            Assert.Equal(voided.Ids.EFTTransactionId, last.Ids.EFTTransactionId);
            // Raw data starts with the two-digit response code, which is 00 for success.
            Assert.StartsWith("00", await eft.GetLastRawTransactionDataAsync());
            // A separate plug-in with the same id, never initialized here, serves the reprint. The
            // test only requires that the call completes without throwing.
            await ((IReprintLast)((IPrinter)new PluginFactory().GetEAM(ExternalAccessoryType.UnionPay, "UP2")).GetPrinterService()).PrintAsync();

            // The lookup by merchant id plus trace number returns the original purchase, still at
            // 20 after its void.
            var found = await ((IGetTransaction)eft).GetTransactionAsync(new TransactionIdentification { TransactionId = "UP2-P1", AdditionalId = purchase.Ids.AdditionalId });
            Assert.Equal(purchase.Ids.EFTTransactionId, found.Ids.EFTTransactionId);
            Assert.Equal(20m, found.AmountBreakdown.TotalAmount);
            // The raw lookup needs only the merchant id, and its text contains the terminal
            // reference.
            var raw = await ((IGetTransaction)eft).GetRawTransactionAsync(new TransactionIdentification { TransactionId = "UP2-P1" });
            Assert.StartsWith("00", raw);
            Assert.Contains(purchase.Ids.EFTTransactionId, raw);
        }

        [Fact]
        public async Task QRPurchaseRefundVoidAndLookUp()
        {
            var eft = await Eft("UP3");
            // On the QR path the message gains a status suffix after the code and text.
            var purchase = await eft.PurchaseAsync(Purchase(88.80m, "UP3-P1", "281234567890123456"));
            Assert.Equal(AuthorizationStatus.Authorized, purchase.AuthorizationStatus);
            Assert.Equal(88.80m, purchase.AmountBreakdown.TotalAmount);
            Assert.EndsWith("QR", purchase.Ids.AdditionalId);
            Assert.Equal("00: 交易成功 - 成功", purchase.EftMessage);
            // CardIssuer is "QRC|" followed by a code the plug-in derives from the QR code. The
            // two purchases in this test yield different codes.
            Assert.Equal("QRC|OZFB", purchase.CardDetails.CardIssuer);

            // A QR refund must set TenderType itself, otherwise it would take the card path. The
            // original is again matched by reference and date-time.
            var refund = await eft.RefundAsync(new RefundRequest
            {
                AmountBreakdown = Amount(8.80m), TransactionId = "UP3-R1", TenderType = TenderType.QREndorsed,
                OriginalIds = new TransactionIdentification { EFTTransactionId = purchase.Ids.EFTTransactionId, TransactionDateTime = purchase.Ids.TransactionDateTime }
            });
            Assert.Equal(AuthorizationStatus.Authorized, refund.AuthorizationStatus);
            Assert.Equal(8.80m, refund.AmountBreakdown.TotalAmount);

            var second = await eft.PurchaseAsync(Purchase(5m, "UP3-P2", "134567890123456789"));
            Assert.Equal("QRC|WXZF", second.CardDetails.CardIssuer);
            // A QR purchase's AdditionalId carries the "QR" marker twice (ProcessResponse and QRPurchaseAsync both add
            // it) and the QR void strips it once, so the void is given the trace number with one marker.
            var voided = await eft.VoidAsync(new VoidRequest
            {
                AmountBreakdown = Amount(5m), TransactionId = "UP3-V1", TenderType = TenderType.QREndorsed,
                OriginalIds = new TransactionIdentification { AdditionalId = second.Ids.AdditionalId.Substring(0, 6) + "QR" }
            });
            Assert.Equal(AuthorizationStatus.Authorized, voided.AuthorizationStatus);

            // Looked up with the full, double-marked AdditionalId, the voided QR sale comes back
            // NotAuthorized. Its message suffix changes from 成功 to 已撤销.
            var found = await ((IGetTransaction)eft).GetTransactionAsync(new TransactionIdentification { TransactionId = "UP3-P2", AdditionalId = second.Ids.AdditionalId });
            Assert.Equal(AuthorizationStatus.NotAuthorized, found.AuthorizationStatus);
            Assert.Equal("00: 交易成功 - 已撤销", found.EftMessage);
        }

        [Fact]
        public async Task ZReportSettlesCardThenQRAndXReportIsUnsupported()
        {
            var eft = await Eft("UP4");
            // A single card sale is enough for the Z report to contain both settlement sections.
            await eft.PurchaseAsync(Purchase(12.34m, "UP4-P1"));
            var report = await ((IReport)eft).ZReportAsync();
            var lines = report.Receipt.Lines.Select(l => l.Line).ToList();
            Assert.Contains("BANK CARD SETTLEMENT", lines);
            Assert.Contains("QR SETTLEMENT", lines);
            // Card settlement is run first and QR settlement second, both collected into one
            // receipt.
            Assert.True(lines.IndexOf("BANK CARD SETTLEMENT") < lines.IndexOf("QR SETTLEMENT"));
            // This plug-in does not support X reports, and asking for one throws EFTException.
            await Assert.ThrowsAsync<EFTException>(() => ((IReport)eft).XReportAsync());
        }
    }
}
