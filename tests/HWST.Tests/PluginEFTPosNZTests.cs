/*
 * Runs the plug-in end to end against a Python terminal process that each test starts on its own
 * free loopback port. The constructor blocks until that process prints "ready", so the plug-in
 * never connects before the terminal listens, and Dispose kills the process after each test.
 * Create builds the accessory through the plug-in factory and points its settings at the same
 * port. It then initializes the accessory and asserts it is online, so a later failure points at
 * the operation under test rather than at setup. The tests then drive its EFT interface and the
 * interfaces that the same object also implements.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using MelveDex.Domain.EFT;
using MelveDex.Domain.ExternalAccessoryManagement;
using MelveDex.Factory.Standard2;
using Xunit;

namespace HWST.Tests
{
    /// <summary>
    /// The EFTPosNZ plug-in (002) as the program creates it, against its stand-in terminal: purchases over 1000.00 are
    /// declined, over 500.00 the card asks for a signature, and a known reference is answered with its first answer.
    /// </summary>
    [Collection("HWST")]
    public class PluginEFTPosNZTests : IDisposable
    {
        /// <summary>
        /// The handle is kept so Dispose can kill the process; xUnit builds a new instance per
        /// test, so each test gets its own terminal.
        /// </summary>
        private readonly Process _terminal;
        /// <summary>
        /// The same port goes to the process command line and to the plug-in's PORT_NUMBER setting,
        /// so the two must stay in step.
        /// </summary>
        private readonly int _port = HardwareStationFixture.FreePort();

        public PluginEFTPosNZTests(HardwareStationFixture hwst)
        {
            // Standard output is redirected so the handshake line can be read; .NET only allows
            // redirection with UseShellExecute set to false.
            _terminal = Process.Start(new ProcessStartInfo("python3", $"{hwst.RepositoryFile("stubs/EFTPosNZTerminal/EFTPosNZ_terminal.py")} --port {_port}")
            { UseShellExecute = false, RedirectStandardOutput = true });
            // ReadLine blocks until the process writes its first line; any other text, or null if
            // the process exits first, fails the test before any connection is tried.
            Assert.Equal("ready", _terminal.StandardOutput.ReadLine());
        }

        /// <summary>
        /// The process is killed without waiting for it to exit.
        /// </summary>
        public void Dispose() => _terminal.Kill();

        /// <summary>The plug-in from the factory, its terminal's address and port set in its settings, started.</summary>
        private async Task<IEAManagement> Create(string id)
        {
            var eam = new PluginFactory().GetEAM(ExternalAccessoryType.EFTPosNZ, id);
            // Both settings are written before InitAsync, which connects using them.
            eam.GetSettingsService().UpdateValue(SettingType.EFTPOSNZ_IP_ADDRESS, "127.0.0.1");
            eam.GetSettingsService().UpdateValue(SettingType.PORT_NUMBER, _port);
            await eam.InitAsync();
            // Checking the status here keeps connection problems out of the individual test
            // assertions.
            Assert.Equal(ConnectionStatus.Online, await eam.GetConnectionStatusAsync());
            return eam;
        }

        /// <summary>
        /// Cashback defaults to zero, so callers that pass only a total get a plain purchase or
        /// refund.
        /// </summary>
        private static AmountBreakdown Amount(decimal total, decimal cashback = 0m) => new AmountBreakdown { TotalAmount = total, CashbackAmount = cashback };

        private static PurchaseRequest Purchase(string id, decimal total, decimal cashback = 0m) =>
            new PurchaseRequest { TransactionId = id, AmountBreakdown = Amount(total, cashback) };

        [Fact]
        public async Task PurchaseEchoesTheAmountWithReceiptsAndProgress()
        {
            // The EFT service is cast to IPED for purchases and the ProgressUpdate event; later
            // tests cast the same object to other interfaces.
            var eft = (IPED)(await Create("NZ1")).GetEFT();
            var progress = new List<string>();
            // The handler appends in arrival order, and the assertion below compares the whole
            // list, so any extra or reordered message fails.
            eft.ProgressUpdate += progress.Add;

            // Total 50.00 with 20.00 cashback: the response echoes both amounts and returns the
            // request's TransactionId as the EFT transaction id.
            var purchase = await eft.PurchaseAsync(Purchase("P1", 50m, 20m));
            Assert.Equal(AuthorizationStatus.Approved, purchase.AuthorizationStatus);
            Assert.Equal(50m, purchase.AmountBreakdown.TotalAmount);
            Assert.Equal(20m, purchase.AmountBreakdown.CashbackAmount);
            Assert.Equal("P1", purchase.Ids.EFTTransactionId);
            Assert.Equal("VISA", purchase.CardDetails.CardIssuer);
            Assert.Contains("TOTAL NZD 50.00", purchase.CustomerReceipt.GetReceiptText());
            Assert.Contains("AUTH 0", purchase.MerchantReceipt.GetReceiptText());
            Assert.Equal(new[] { "PRESENT CARD", "PROCESSING" }, progress);

            // Cashback equal to the total (40.00 of 40.00) is reported with AdditionalId "CSH",
            // where a plain purchase is looked up as "PUR" in the recall test.
            var cashOut = await eft.PurchaseAsync(Purchase("C1", 40m, 40m));
            Assert.Equal(AuthorizationStatus.Approved, cashOut.AuthorizationStatus);
            Assert.Equal(40m, cashOut.AmountBreakdown.CashbackAmount);
            Assert.Equal("CSH", cashOut.Ids.AdditionalId);
        }

        [Fact]
        public async Task PurchaseOver1000IsDeclined()
        {
            var eft = (IPED)(await Create("NZ2")).GetEFT();
            // 1500.00 is above the 1000.00 limit; the declined response still carries the
            // requested total.
            var declined = await eft.PurchaseAsync(Purchase("D1", 1500m));
            Assert.Equal(AuthorizationStatus.Declined, declined.AuthorizationStatus);
            Assert.Equal("DECLINED", declined.EftMessage);
            Assert.Equal(1500m, declined.AmountBreakdown.TotalAmount);
        }

        [Fact]
        public async Task RefundAndVoidAreRefundsOnTheTerminal()
        {
            var eft = (IPED)(await Create("NZ3")).GetEFT();
            // A refund of 12.30 comes back approved, typed as a refund, with "REFUND" on the
            // customer receipt.
            var refund = await eft.RefundAsync(new RefundRequest { TransactionId = "R1", AmountBreakdown = Amount(12.30m) });
            Assert.Equal(AuthorizationStatus.Approved, refund.AuthorizationStatus);
            Assert.Equal(TransactionType.Refund, refund.TransactionType);
            Assert.Equal(12.30m, refund.AmountBreakdown.TotalAmount);
            Assert.Contains("REFUND", refund.CustomerReceipt.GetReceiptText());

            // OriginalIds = { ... } is a nested object initializer: it sets EFTTransactionId on
            // the object the VoidRequest already holds rather than assigning a new one. The void
            // of an id never purchased ("P0") is still approved and typed as a refund.
            var voided = await eft.VoidAsync(new VoidRequest { TransactionId = "V1", AmountBreakdown = Amount(8m), OriginalIds = { EFTTransactionId = "P0" } });
            Assert.Equal(AuthorizationStatus.Approved, voided.AuthorizationStatus);
            Assert.Equal(TransactionType.Refund, voided.TransactionType);
            Assert.Equal(8m, voided.AmountBreakdown.TotalAmount);
        }

        [Fact]
        public async Task SignatureIsAskedOver500AndAnsweredByThePos()
        {
            var eft = (IPED)(await Create("NZ4")).GetEFT();
            // The pending signature belongs to this same object, so VerifySignatureAsync answers
            // the purchase most recently left waiting on it.
            var signature = (ISignatureVerification)eft;

            // 600.00 lies between 500.00 and 1000.00, so the purchase returns
            // ApprovedWithSignatureRequired with one verification item and a signature line on the
            // merchant receipt.
            var asked = await eft.PurchaseAsync(Purchase("S1", 600m));
            Assert.Equal(ResultCode.ApprovedWithSignatureRequired, asked.ResultCode);
            Assert.Equal("SIGNATURE REQUIRED", asked.VerificationInfo.Single().DisplayText);
            Assert.Contains("SIGNATURE ____", asked.MerchantReceipt.GetReceiptText());
            // Accepting the signature completes the waiting purchase and returns it as approved
            // with the same 600.00 total.
            var signed = await signature.VerifySignatureAsync(true);
            Assert.Equal(AuthorizationStatus.Approved, signed.AuthorizationStatus);
            Assert.Equal(600m, signed.AmountBreakdown.TotalAmount);
            Assert.Contains("SIGNATURE VERIFIED", signed.MerchantReceipt.GetReceiptText());

            // Only the waiting state matters here, so the 700.00 response is discarded; refusing
            // its signature turns it into a decline.
            await eft.PurchaseAsync(Purchase("S2", 700m));
            var refused = await signature.VerifySignatureAsync(false);
            Assert.Equal(AuthorizationStatus.Declined, refused.AuthorizationStatus);
            Assert.Equal("SIGNATURE DECLINED", refused.EftMessage);
        }

        [Fact]
        public async Task CancelWhileTheCardIsAwaitedEndsThePurchase()
        {
            var eft = (IPED)(await Create("NZ5")).GetEFT();
            // The task stays null until the first "PRESENT CARD"; the null check lets the handler
            // start only one cancel even if that message repeats.
            Task cancel = null;
            eft.ProgressUpdate += message =>
            {
                if (message == "PRESENT CARD" && cancel == null)
                    cancel = ((ICancel)eft).CancelAsync();
            };
            var cancelled = await eft.PurchaseAsync(Purchase("K1", 25m));
            // Awaited only after the purchase returns; if "PRESENT CARD" never arrived, cancel is
            // still null and awaiting it throws, failing the test.
            await cancel;
            Assert.Equal(AuthorizationStatus.Declined_Cancelled, cancelled.AuthorizationStatus);
            Assert.Equal("CANCELLED", cancelled.EftMessage);
        }

        [Fact]
        public async Task RepeatedReferenceRecallsTheTransaction()
        {
            var eam = await Create("NZ6");
            var eft = (IPED)eam.GetEFT();
            var purchase = await eft.PurchaseAsync(Purchase("G1", 33m));
            // Reusing reference "G1" with 99.00 returns the first answer: total 33.00 and an
            // identical merchant receipt.
            var again = await eft.PurchaseAsync(Purchase("G1", 99m));
            Assert.Equal(33m, again.AmountBreakdown.TotalAmount);
            Assert.Equal(purchase.MerchantReceipt.GetReceiptText(), again.MerchantReceipt.GetReceiptText());
            // The last or a given transaction is recalled by sending its reference again: the terminal answers its first answer.
            var last = await eft.GetLastTransactionAsync();
            Assert.Equal(33m, last.AmountBreakdown.TotalAmount);
            var get = (IGetTransaction)eft;
            // AdditionalId "PUR" names the purchase type, so the lookup by reference and type
            // finds the 33.00 purchase.
            Assert.Equal(33m, (await get.GetTransactionAsync(new TransactionIdentification { TransactionId = "G1", AdditionalId = "PUR" })).AmountBreakdown.TotalAmount);
            // The same reference sent as a refund is rejected with a validation error instead of
            // being recalled.
            var otherType = await Assert.ThrowsAsync<EFTException>(() => eft.RefundAsync(new RefundRequest { TransactionId = "G1", AmountBreakdown = Amount(33m) }));
            Assert.Equal(EFTException.EFTErrorCode.ValidationError, otherType.ErrorCode);
            // An unknown type code such as "XYZ" fails with a type-specific error code.
            var unknown = await Assert.ThrowsAsync<EFTException>(() => get.GetTransactionAsync(new TransactionIdentification { TransactionId = "G1", AdditionalId = "XYZ" }));
            Assert.Equal(EFTException.EFTErrorCode.OnGetTransactionUnableToGetTransactionType, unknown.ErrorCode);
        }

        [Fact]
        public async Task ZReportSettlesTheTotalsAndXReportIsNotOffered()
        {
            var eam = await Create("NZ7");
            var eft = (IPED)eam.GetEFT();
            await eft.PurchaseAsync(Purchase("Z1", 20m));
            await eft.RefundAsync(new RefundRequest { TransactionId = "Z2", AmountBreakdown = Amount(5m) });
            // The last receipt is reprinted through the printer service, which the accessory
            // implements alongside EFT, before the report is taken.
            await ((IReprintLast)((IPrinter)eam).GetPrinterService()).PrintAsync();

            var report = (IReport)eft;
            // Worked totals: one purchase of 20.00 minus one refund of 5.00 gives NET 15.00.
            var z = await report.ZReportAsync();
            var lines = z.Receipt.Lines.Select(l => l.Line).ToList();
            Assert.Contains("PURCHASES 1 NZD 20.00", lines);
            Assert.Contains("REFUNDS 1 NZD 5.00", lines);
            Assert.Contains("NET NZD 15.00", lines);
            // The second Z report shows zero purchases because the first one settled and cleared
            // the totals.
            Assert.Contains("PURCHASES 0 NZD 0.00", (await report.ZReportAsync()).Receipt.Lines.Select(l => l.Line));

            // Only the Z report is offered; the X report fails with its own not-supported code.
            var x = await Assert.ThrowsAsync<EFTException>(() => report.XReportAsync());
            Assert.Equal(EFTException.EFTErrorCode.OnXReportNotSupported, x.ErrorCode);
        }
    }
}
