/*
 * Tests drive the plug-in that PluginFactory builds for ExternalAccessoryType.NetworkInternational
 * against a Python terminal server. The constructor starts that server on a free port, and Dispose
 * kills it. Plugin points the settings at that port before InitAsync. The tests then cast the EFT
 * object to optional interfaces such as IReport, ICancel and IVerification, and check results,
 * receipts and progress messages. The amounts are picked against the thresholds in the class
 * summary: 42.50 is approved outright, 450 waits for card digits, 750 and 800 wait for a
 * signature, and 1200 and 1500 are declined.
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
    /// The Network International plug-in (036) as the factory creates it, against its stand-in NGPAS server: sales and
    /// refunds over 1000.00 are declined, 300.01-600.00 need the card's last four digits, 600.01-1000.00 a signature.
    /// </summary>
    [Collection("HWST")]
    public class PluginNetworkInternationalTests : IDisposable
    {
        private readonly HardwareStationFixture _hwst;
        private readonly Process _terminal;
        /// <summary>
        /// xUnit creates a new class instance for each test, so each test takes its own port and
        /// starts its own server process on it.
        /// </summary>
        private readonly int _port = HardwareStationFixture.FreePort();

        public PluginNetworkInternationalTests(HardwareStationFixture hwst)
        {
            _hwst = hwst;
            // UseShellExecute must be false for standard output to be redirected, and the redirect
            // lets the constructor read the script's first line.
            _terminal = Process.Start(new ProcessStartInfo("python3", $"{hwst.RepositoryFile("stubs/NetworkInternationalTerminal/network_international_terminal.py")} --port {_port}")
            { UseShellExecute = false, RedirectStandardOutput = true });
            // Blocks until the script prints its first line, so tests start only after the script
            // reports ready; any other line fails the test at once.
            Assert.Equal("ready", _terminal.StandardOutput.ReadLine());
        }

        /// <summary>
        /// Ends the server process once the test's instance is disposed, so no process outlives its
        /// test.
        /// </summary>
        public void Dispose() => _terminal.Kill();

        /// <summary>The plug-in as the program creates it, the stand-in's address and port set in its settings.</summary>
        private async Task<IEAManagement> Plugin(string id)
        {
            // The settings below are changed on this instance before InitAsync, which connects
            // with them; the Alipay test later changes ScanChargeCard on the live instance and
            // expects it to apply to the next purchase.
            var eam = new PluginFactory().GetEAM(ExternalAccessoryType.NetworkInternational, id);
            eam.GetSettingsService().UpdateValue(SettingType.IP, "127.0.0.1");
            eam.GetSettingsService().UpdateValue(SettingType.Port, _port);
            await eam.InitAsync();
            return eam;
        }

        /// <summary>
        /// Only the total and the POS transaction id are set; the currency is left unset, and the
        /// tests still expect AED in the result.
        /// </summary>
        private static PurchaseRequest Purchase(decimal total, string id) =>
            new PurchaseRequest { AmountBreakdown = new AmountBreakdown { TotalAmount = total }, TransactionId = id };

        /// <summary>
        /// Receipt lines are padded to 40 characters, so the end is trimmed before matching the
        /// value while the label is matched at the line's start. For example, "AMOUNT" with "AED
        /// 42.50" matches a line that begins with AMOUNT and ends in AED 42.50 followed by spaces.
        /// </summary>
        private static bool HasLine(Receipt receipt, string start, string end) =>
            receipt.Lines.Any(l => l.Line.StartsWith(start) && l.Line.TrimEnd().EndsWith(end));

        [Fact]
        public async Task PurchaseIsApprovedWithItsReceiptAndProgress()
        {
            var eam = await Plugin("NI-PURCHASE");
            // The plug-in already reports Connected right after InitAsync, before any transaction.
            Assert.Equal(ConnectionStatus.Connected, await eam.GetConnectionStatusAsync());
            var eft = (IPED)eam.GetEFT();
            var progress = new ConcurrentQueue<string>();
            // A ConcurrentQueue lets the event be raised on any thread while the test reads the
            // messages afterwards.
            eft.ProgressUpdate += message => progress.Enqueue(message);

            var purchase = await eft.PurchaseAsync(Purchase(42.50m, "P1"));
            Assert.Equal(AuthorizationStatus.Approved, purchase.AuthorizationStatus);
            Assert.Equal(TransactionType.Purchase, purchase.TransactionType);
            Assert.Equal(42.50m, purchase.AmountBreakdown.TotalAmount);
            Assert.Equal(CurrencyCode.AED, purchase.AmountBreakdown.CurrencyCode);
            Assert.Equal("P1", purchase.Ids.TransactionId);
            // The EFT transaction id is a six-digit code; the merchant receipt shows it as AUTH
            // CODE, and the raw last-transaction data shows it as authCode.
            Assert.Matches("^[0-9]{6}$", purchase.Ids.EFTTransactionId);
            Assert.Equal(EFTVerificationMethod.NoVerification, purchase.VerificationMethod);
            Assert.Equal("APPROVED", purchase.EftMessage);
            Assert.True(purchase.CustomerReceipt.Mandatory);
            // Every customer receipt line is exactly 40 characters long, and the first line is
            // printed large.
            Assert.All(purchase.CustomerReceipt.Lines, l => Assert.Equal(40, l.Line.Length));
            Assert.Equal(TextSize.Large, purchase.CustomerReceipt.Lines[0].TextSize);
            Assert.True(HasLine(purchase.CustomerReceipt, "AMOUNT", "AED 42.50"));
            Assert.True(HasLine(purchase.MerchantReceipt, "AUTH CODE", purchase.Ids.EFTTransactionId));
            // Distinct drops repeated messages, so the check holds however often the terminal
            // repeats a status, as long as these three first appear in this order.
            Assert.Equal(new[] { "PRESENT CARD", "PROCESSING", "APPROVED" }, progress.Distinct());

            // The PED firmware update is only logged.
            await ((IExternalConfiguration)eam).UpdateAsync();
        }

        [Fact]
        public async Task PurchaseOver1000IsDeclined()
        {
            // 1500 is above the 1000.00 limit, so the result is Declined and has no EFT
            // transaction id, yet it keeps the requested amount.
            var eft = (IPED)(await Plugin("NI-DECLINE")).GetEFT();
            var declined = await eft.PurchaseAsync(Purchase(1500m, "P2"));
            Assert.Equal(AuthorizationStatus.Declined, declined.AuthorizationStatus);
            Assert.Equal(1500m, declined.AmountBreakdown.TotalAmount);
            Assert.Equal("DECLINED", declined.EftMessage);
            Assert.True(string.IsNullOrEmpty(declined.Ids.EFTTransactionId));
        }

        [Fact]
        public async Task RefundAndVoidOfAnApprovedPurchase()
        {
            var eft = (IPED)(await Plugin("NI-REFUND")).GetEFT();
            var purchase = await eft.PurchaseAsync(Purchase(42.50m, "P3"));

            // The refund is linked to the purchase through its Ids and gets an EFT id of its own.
            var refund = await eft.RefundAsync(new RefundRequest
            {
                AmountBreakdown = new AmountBreakdown { TotalAmount = 10m }, TransactionId = "R1", OriginalIds = purchase.Ids
            });
            Assert.Equal(AuthorizationStatus.Approved, refund.AuthorizationStatus);
            Assert.Equal(TransactionType.Refund, refund.TransactionType);
            Assert.Equal(10m, refund.AmountBreakdown.TotalAmount);
            Assert.NotEqual(purchase.Ids.EFTTransactionId, refund.Ids.EFTTransactionId);

            // 1200 is over the limit, so this refund is declined even though it is linked to an
            // approved purchase.
            var declinedRefund = await eft.RefundAsync(new RefundRequest
            {
                AmountBreakdown = new AmountBreakdown { TotalAmount = 1200m }, TransactionId = "R2", OriginalIds = purchase.Ids
            });
            Assert.Equal(AuthorizationStatus.Declined, declinedRefund.AuthorizationStatus);

            // The void names the original only by its POS transaction id "P3" and repeats the full
            // 42.50.
            VoidRequest Void(string id) => new VoidRequest
            {
                AmountBreakdown = new AmountBreakdown { TotalAmount = 42.50m }, TransactionId = id,
                OriginalIds = new TransactionIdentification { TransactionId = purchase.Ids.TransactionId }
            };
            var voided = await eft.VoidAsync(Void("V1"));
            Assert.Equal(AuthorizationStatus.Approved, voided.AuthorizationStatus);
            Assert.Equal(TransactionType.Void, voided.TransactionType);
            Assert.Equal(42.50m, voided.AmountBreakdown.TotalAmount);
            Assert.True(HasLine(voided.CustomerReceipt, "AMOUNT", "AED 42.50"));

            // A second void of the same purchase throws an EFTException carrying this message
            // instead of returning a failed result.
            var again = await Assert.ThrowsAsync<EFTException>(() => eft.VoidAsync(Void("V2")));
            Assert.Equal("Transaction has already been voided", again.Message);
        }

        [Fact]
        public async Task LastTransactionAndTransactionBySourceId()
        {
            var eft = (IPED)(await Plugin("NI-LAST")).GetEFT();
            var purchase = await eft.PurchaseAsync(Purchase(25m, "P4"));

            var last = await eft.GetLastTransactionAsync();
            Assert.Equal(purchase.Ids.EFTTransactionId, last.Ids.EFTTransactionId);
            Assert.Equal(25m, last.AmountBreakdown.TotalAmount);
            // The raw last-transaction data is JSON whose authCode equals the EFT transaction id.
            Assert.Contains("\"authCode\":\"" + purchase.Ids.EFTTransactionId + "\"", await eft.GetLastRawTransactionDataAsync());

            await eft.RefundAsync(new RefundRequest { AmountBreakdown = new AmountBreakdown { TotalAmount = 5m }, TransactionId = "R3", OriginalIds = purchase.Ids });
            // The last transaction moves to the refund as soon as the refund completes.
            Assert.Equal(TransactionType.Refund, (await eft.GetLastTransactionAsync()).TransactionType);

            var lookup = (IGetTransaction)eft;
            // A lookup by the POS id "P4" still returns the purchase, not the later refund; its
            // raw form is text starting with "result {" rather than JSON.
            var found = await lookup.GetTransactionAsync(new TransactionIdentification { TransactionId = "P4" });
            Assert.Equal(TransactionType.Purchase, found.TransactionType);
            Assert.Equal(purchase.Ids.EFTTransactionId, found.Ids.EFTTransactionId);
            Assert.StartsWith("result {", await lookup.GetRawTransactionAsync(new TransactionIdentification { TransactionId = "P4" }));

            // An unknown POS id throws with NoTransactionInProgress as its error code.
            var unknown = await Assert.ThrowsAsync<EFTException>(() => lookup.GetTransactionAsync(new TransactionIdentification { TransactionId = "NOPE" }));
            Assert.Equal(EFTException.EFTErrorCode.NoTransactionInProgress, unknown.ErrorCode);
        }

        [Fact]
        public async Task XAndZReportsTotalTheBatch()
        {
            var eft = (IPED)(await Plugin("NI-REPORT")).GetEFT();
            var purchase = await eft.PurchaseAsync(Purchase(42.50m, "P5"));
            await eft.RefundAsync(new RefundRequest { AmountBreakdown = new AmountBreakdown { TotalAmount = 10m }, TransactionId = "R4", OriginalIds = purchase.Ids });
            var reports = (IReport)eft;

            // One sale of 42.50 and one refund of 10.00 give NET TOTAL 42.50 - 10.00 = 32.50; the
            // receipt also holds a line of 40 dashes.
            var x = await reports.XReportAsync();
            Assert.Equal(ReceiptType.XReport, x.Receipt.ReceiptType);
            Assert.True(HasLine(x.Receipt, "SALE COUNT", "1"));
            Assert.True(HasLine(x.Receipt, "SALE TOTAL", "AED 42.50"));
            Assert.True(HasLine(x.Receipt, "REFUND TOTAL", "AED 10.00"));
            Assert.True(HasLine(x.Receipt, "NET TOTAL", "AED 32.50"));
            Assert.Contains(x.Receipt.Lines, l => l.Line == new string('-', 40));

            // The Z report carries the same totals and adds a BATCH CLOSED line.
            var z = await reports.ZReportAsync();
            Assert.Equal(ReceiptType.ZReport, z.Receipt.ReceiptType);
            Assert.True(HasLine(z.Receipt, "NET TOTAL", "AED 32.50"));
            Assert.Contains(z.Receipt.Lines, l => l.Line.Trim() == "BATCH CLOSED");

            // After the Z report the batch is empty, so a fresh X report counts 0 sales.
            Assert.True(HasLine((await reports.XReportAsync()).Receipt, "SALE COUNT", "0"));
        }

        [Fact]
        public async Task CancelDuringAPurchase()
        {
            var eft = (IPED)(await Plugin("NI-CANCEL")).GetEFT();
            // Nothing is in progress: nothing to cancel.
            await ((ICancel)eft).CancelAsync();

            // RunContinuationsAsynchronously runs the code after await waiting.Task off the thread
            // that raises ProgressUpdate, so CancelAsync is not called from inside the event
            // handler. TrySetResult returns false for later messages such as PROCESSING instead of
            // throwing.
            var waiting = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            eft.ProgressUpdate += message => waiting.TrySetResult(message);
            // This call is not awaited, so the purchase keeps running while the test waits for the
            // first progress message and then cancels.
            var purchase = eft.PurchaseAsync(Purchase(20m, "P6"));
            Assert.Equal("PRESENT CARD", await waiting.Task);
            await ((ICancel)eft).CancelAsync();

            // Cancelling yields a result, not an exception: the status is Failure, the message is
            // CANCELLED, and the POS id is kept.
            var cancelled = await purchase;
            Assert.Equal(AuthorizationStatus.Failure, cancelled.AuthorizationStatus);
            Assert.Equal("CANCELLED", cancelled.EftMessage);
            Assert.Equal("P6", cancelled.Ids.TransactionId);
        }

        [Fact]
        public async Task SignatureIsVerifiedByThePos()
        {
            var eft = (IPED)(await Plugin("NI-SIGNATURE")).GetEFT();
            // 750 lies in the signature band, so the purchase returns Continuing with a Confirm
            // request instead of a final status.
            var waiting = await eft.PurchaseAsync(Purchase(750m, "P7"));
            Assert.Equal(AuthorizationStatus.Continuing, waiting.AuthorizationStatus);
            Assert.Equal(ResultCode.SignatureRequired, waiting.ResultCode);
            Assert.Contains(waiting.VerificationInfo, v => v.VerificationType == VerificationType.Confirm && v.DisplayText == "Please verify signature");

            // Accepting the signature completes the same purchase, which then reports Signature as
            // its verification method and has a mandatory merchant receipt with a signature line.
            var signed = await ((ISignatureVerification)eft).VerifySignatureAsync(true);
            Assert.Equal(AuthorizationStatus.Approved, signed.AuthorizationStatus);
            Assert.Equal(750m, signed.AmountBreakdown.TotalAmount);
            Assert.Equal(EFTVerificationMethod.Signature, signed.VerificationMethod);
            Assert.True(signed.MerchantReceipt.Mandatory);
            Assert.Contains(signed.MerchantReceipt.Lines, l => l.Line.Trim() == "CARDHOLDER SIGNATURE");

            // The generic VerifyAsync with a false SignatureConfirmation refuses the signature of
            // the 800 purchase named by its Ids, and that purchase ends Declined.
            var second = await eft.PurchaseAsync(Purchase(800m, "P8"));
            var refused = await ((IVerification)eft).VerifyAsync(
                new List<Verification> { new Verification { VerificationType = VerificationType.SignatureConfirmation, Value = false } }, second.Ids);
            Assert.Equal(AuthorizationStatus.Declined, refused.AuthorizationStatus);
            Assert.Equal("SIGNATURE DECLINED", refused.EftMessage);
        }

        [Fact]
        public async Task SwipedCardIsConfirmedWithItsLastDigits()
        {
            var eft = (IPED)(await Plugin("NI-CARDDATA")).GetEFT();
            // 450 lies in the 300.01-600.00 band, so the terminal waits for the card's last four
            // digits.
            var waiting = await eft.PurchaseAsync(Purchase(450m, "P9"));
            Assert.Equal(AuthorizationStatus.Continuing, waiting.AuthorizationStatus);
            Assert.Equal(ResultCode.MagstripeConfirm, waiting.ResultCode);
            Assert.Contains(waiting.VerificationInfo, v => v.VerificationType == VerificationType.Print && v.DisplayText == "ENTER LAST 4 DIGITS OF CARD");

            // Wrong digits throw EFTArgumentException, yet the purchase stays waiting, as the next
            // VerifyAsync call still completes it.
            await Assert.ThrowsAsync<EFTArgumentException>(() => ((ICardVerification)eft).VerifyCardDataAsync("0000"));

            // A CardData entry of "4242" approves the purchase, and the returned card number ends
            // in those digits.
            var confirmed = await ((IVerification)eft).VerifyAsync(
                new List<Verification> { new Verification { VerificationType = VerificationType.CardData, Value = "4242" } }, waiting.Ids);
            Assert.Equal(AuthorizationStatus.Approved, confirmed.AuthorizationStatus);
            Assert.Equal(450m, confirmed.AmountBreakdown.TotalAmount);
            Assert.EndsWith("4242", confirmed.CardDetails.CardNumber);

            // With no transaction waiting there is nothing to verify.
            var none = await Assert.ThrowsAsync<EFTException>(() => ((IVerification)eft).VerifyAsync(
                new List<Verification> { new Verification { VerificationType = VerificationType.CardData, Value = "4242" } }, waiting.Ids));
            // A verification with nothing waiting fails with TransactionNotFound, not the
            // NoTransactionInProgress code an unknown lookup gives.
            Assert.Equal(EFTException.EFTErrorCode.TransactionNotFound, none.ErrorCode);
        }

        [Fact]
        public async Task AlipayWithTheQrCodeOrScannedOnThePed()
        {
            var eam = await Plugin("NI-ALIPAY");
            var eft = (IPED)eam.GetEFT();
            var request = Purchase(88m, "A1");
            request.TenderType = TenderType.Alipay;
            // With TenderType.Alipay the QRCode in the request is charged directly, and the result
            // reports NotApplicable as its verification method.
            request.QRCode = "281234567890123456";
            var qr = await eft.PurchaseAsync(request);
            Assert.Equal(AuthorizationStatus.Approved, qr.AuthorizationStatus);
            Assert.Equal(TenderType.Alipay, qr.TenderType);
            Assert.Equal(88m, qr.AmountBreakdown.TotalAmount);
            Assert.Equal(EFTVerificationMethod.NotApplicable, qr.VerificationMethod);

            // With ScanChargeCard switched on, an AlipayPayWallet purchase that carries no QRCode
            // is approved.
            eam.GetSettingsService().UpdateValue(SettingType.ScanChargeCard, true);
            var scanned = Purchase(12m, "A2");
            scanned.TenderType = TenderType.AlipayPayWallet;
            var ped = await eft.PurchaseAsync(scanned);
            Assert.Equal(AuthorizationStatus.Approved, ped.AuthorizationStatus);
            Assert.Equal(12m, ped.AmountBreakdown.TotalAmount);
        }
    }
}
