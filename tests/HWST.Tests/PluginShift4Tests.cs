/*
 * Tests drive the plug-in that PluginFactory builds for ExternalAccessoryType.Shift4 against a
 * Python HTTPS server. Each test starts that server on a free port with a data folder and the
 * expected access token, and Dispose kills it. Plugin writes address, port and token into the
 * settings before InitAsync, and the tests then cast the EFT object to IPreAuth, IGetTransaction
 * and IVerification. Amounts over 1000.00 are declined, and POS transaction ids must be numeric
 * because they become the invoice numbers. Within each test, the Ids of an earlier result feed the
 * later refunds, voids, completions and lookups.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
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
    /// The Shift4 plug-in (040) as the factory creates it, against its stand-in UTG service over HTTPS (a certificate made
    /// for the run, trusted by Mono): sales, refunds and pre-auths over 1000.00 are declined (response code D).
    /// </summary>
    [Collection("HWST")]
    public class PluginShift4Tests : IDisposable
    {
        /// <summary>
        /// The server is started with this access token, and Plugin puts it in the settings by
        /// default; any other value is refused on the first transaction, not at InitAsync.
        /// </summary>
        private const string Token = "TEST-ACCESS-TOKEN";
        private readonly HardwareStationFixture _hwst;
        private readonly Process _host;
        private readonly int _port = HardwareStationFixture.FreePort();

        public PluginShift4Tests(HardwareStationFixture hwst)
        {
            _hwst = hwst;
            // The script receives this folder, under the fixture's DataFolder, as its --dir
            // argument.
            string folder = Path.Combine(hwst.DataFolder, "shift4-host");
            _host = Process.Start(new ProcessStartInfo("python3",
                $"{hwst.RepositoryFile("stubs/Shift4Host/Shift4_host.py")} --port {_port} --dir {folder} --token {Token}")
            { UseShellExecute = false, RedirectStandardOutput = true });
            // Waits for the script's "ready" line before any test connects; any other first line
            // fails the test.
            Assert.Equal("ready", _host.StandardOutput.ReadLine());
        }

        /// <summary>
        /// Kills the server when the test's class instance is disposed.
        /// </summary>
        public void Dispose() => _host.Kill();

        /// <summary>The plug-in as the program creates it, the stand-in's address, port and token set in its settings.</summary>
        private async Task<IEAManagement> Plugin(string id, string token = Token)
        {
            // Address, port and token are all set before InitAsync; the token parameter lets one
            // test connect with a wrong one.
            var eam = new PluginFactory().GetEAM(ExternalAccessoryType.Shift4, id);
            eam.GetSettingsService().UpdateValue(SettingType.IPAddress, "127.0.0.1");
            eam.GetSettingsService().UpdateValue(SettingType.Port, _port);
            eam.GetSettingsService().UpdateValue(SettingType.Token, token);
            await eam.InitAsync();
            return eam;
        }

        /// <summary>
        /// A null token means the card is read; passing the token from an earlier result charges
        /// that stored card instead.
        /// </summary>
        private static PurchaseRequest Purchase(decimal total, string id, string token = null) =>
            new PurchaseRequest { AmountBreakdown = new AmountBreakdown { TotalAmount = total }, TransactionId = id, Token = token };

        /// <summary>
        /// Matches whole lines exactly, so the expected receipt lines carry no padding.
        /// </summary>
        private static bool HasLine(Receipt receipt, string line) => receipt.Lines.Any(l => l.Line == line);

        [Fact]
        public async Task PurchaseIsApprovedWithItsReceiptTokenAndProgress()
        {
            var eam = await Plugin("S4-PURCHASE");
            // InitAsync leaves the status at Initializing; it turns Connected only after the first
            // transaction.
            Assert.Equal(ConnectionStatus.Initializing, await eam.GetConnectionStatusAsync());
            var eft = (IPED)eam.GetEFT();
            var progress = new ConcurrentQueue<string>();
            eft.ProgressUpdate += message => progress.Enqueue(message);

            var request = Purchase(42.50m, "1001");
            // Tax and tip travel beside the total and come back unchanged, and TotalAmount stays
            // 42.50 rather than rising by the 2.00 tip.
            request.AmountBreakdown.TaxAmount = 1.50m;
            request.AmountBreakdown.TipAmount = 2m;
            var purchase = await eft.PurchaseAsync(request);
            Assert.Equal(AuthorizationStatus.Approved, purchase.AuthorizationStatus);
            Assert.Equal(TransactionType.Purchase, purchase.TransactionType);
            Assert.Equal(42.50m, purchase.AmountBreakdown.TotalAmount);
            Assert.Equal(1.50m, purchase.AmountBreakdown.TaxAmount);
            Assert.Equal(2m, purchase.AmountBreakdown.TipAmount);
            Assert.Equal(CurrencyCode.USD, purchase.AmountBreakdown.CurrencyCode);
            Assert.Equal("1001", purchase.Ids.TransactionId);
            // The EFT id equals the POS id "1001", which serves as the invoice.
            Assert.Equal("1001", purchase.Ids.EFTTransactionId);
            Assert.Equal("Visa", purchase.CardDetails.CardIssuer);
            // The card number is masked as twelve X characters followed by four digits, and the
            // card token has 16 digits starting with 8.
            Assert.Matches("^X{12}[0-9]{4}$", purchase.CardDetails.CardNumber);
            Assert.Matches("^8[0-9]{15}$", purchase.Token);
            Assert.Equal(EFTVerificationMethod.Chip, purchase.VerificationMethod);
            Assert.True(HasLine(purchase.CustomerReceipt, "AMOUNT $42.50"));
            Assert.True(HasLine(purchase.CustomerReceipt, "TIP $2.00"));
            Assert.Contains(purchase.MerchantReceipt.Lines, l => l.Line.StartsWith("APPROVED "));
            // The gateway's signature notice is left off the receipt.
            Assert.DoesNotContain(purchase.MerchantReceipt.Lines, l => l.Line.Contains("Signature"));
            // Every customer receipt line fits within 38 characters.
            Assert.All(purchase.CustomerReceipt.Lines, l => Assert.True(l.Line.Length <= 38));
            // Exactly two progress messages are raised, request then response, and duplicates are
            // not tolerated here.
            Assert.Equal(new[] { "Processing purchase request", "Processing purchase response" }, progress);
            Assert.Equal(ConnectionStatus.Connected, await eam.GetConnectionStatusAsync());

            // A purchase by the card's token is keyed (entry mode M) and keeps the token.
            var byToken = await eft.PurchaseAsync(Purchase(5m, "1002", purchase.Token));
            Assert.Equal(AuthorizationStatus.Approved, byToken.AuthorizationStatus);
            Assert.Equal(purchase.Token, byToken.Token);
            Assert.Equal(EFTVerificationMethod.ManualEntry, byToken.VerificationMethod);

            // The gateway's invoice is the transaction id, so it must be a number.
            var notANumber = await Assert.ThrowsAsync<EFTArgumentException>(() => eft.PurchaseAsync(Purchase(5m, "P-1")));
            // A non-numeric id such as "P-1" throws EFTArgumentException with ValueOutOfRange.
            Assert.Equal(EFTException.EFTErrorCode.ValueOutOfRange, notANumber.ErrorCode);
        }

        [Fact]
        public async Task PurchaseOver1000IsDeclined()
        {
            var eft = (IPED)(await Plugin("S4-DECLINE")).GetEFT();
            var declined = await eft.PurchaseAsync(Purchase(1500m, "1101"));
            Assert.Equal(AuthorizationStatus.Declined, declined.AuthorizationStatus);
            Assert.Equal(1500m, declined.AmountBreakdown.TotalAmount);
            // A declined sale still gets a customer receipt, with a line reading exactly DECLINED.
            Assert.True(HasLine(declined.CustomerReceipt, "DECLINED"));
        }

        [Fact]
        public async Task RefundsLinkedUnlinkedAndDeclined()
        {
            var eft = (IPED)(await Plugin("S4-REFUND")).GetEFT();
            var purchase = await eft.PurchaseAsync(Purchase(42.50m, "1201"));

            // This linked refund is approved, and its receipt has a REFUND line.
            var refund = await eft.RefundAsync(new RefundRequest
            {
                AmountBreakdown = new AmountBreakdown { TotalAmount = 10m }, TransactionId = "1202", OriginalIds = purchase.Ids
            });
            Assert.Equal(AuthorizationStatus.Approved, refund.AuthorizationStatus);
            Assert.Equal(TransactionType.Refund, refund.TransactionType);
            Assert.Equal(10m, refund.AmountBreakdown.TotalAmount);
            Assert.True(HasLine(refund.CustomerReceipt, "REFUND"));

            // A refund with no OriginalIds is approved as an unlinked refund, while 1200 without a
            // link is declined by its amount alone.
            var unlinked = await eft.RefundAsync(new RefundRequest { AmountBreakdown = new AmountBreakdown { TotalAmount = 7m }, TransactionId = "1203" });
            Assert.Equal(AuthorizationStatus.Approved, unlinked.AuthorizationStatus);
            Assert.Equal(7m, unlinked.AmountBreakdown.TotalAmount);

            var declined = await eft.RefundAsync(new RefundRequest { AmountBreakdown = new AmountBreakdown { TotalAmount = 1200m }, TransactionId = "1204" });
            Assert.Equal(AuthorizationStatus.Declined, declined.AuthorizationStatus);

            // An EFT id not on file, here "999999", makes a linked refund throw
            // TransactionNotFound rather than return Declined.
            var unknown = await Assert.ThrowsAsync<EFTException>(() => eft.RefundAsync(new RefundRequest
            {
                AmountBreakdown = new AmountBreakdown { TotalAmount = 1m }, TransactionId = "1205",
                OriginalIds = new TransactionIdentification { EFTTransactionId = "999999" }
            }));
            Assert.Equal(EFTException.EFTErrorCode.TransactionNotFound, unknown.ErrorCode);
        }

        [Fact]
        public async Task VoidOfAPurchase()
        {
            var eft = (IPED)(await Plugin("S4-VOID")).GetEFT();
            var purchase = await eft.PurchaseAsync(Purchase(42.50m, "1301"));

            // The void request carries no amount; the 42.50 in the result comes from the original
            // purchase, and the customer receipt's first line is VOID.
            VoidRequest Void(string id) => new VoidRequest { TransactionId = id, OriginalIds = purchase.Ids };
            var voided = await eft.VoidAsync(Void("1302"));
            Assert.Equal(AuthorizationStatus.Approved, voided.AuthorizationStatus);
            Assert.Equal(TransactionType.Void, voided.TransactionType);
            Assert.Equal(42.50m, voided.AmountBreakdown.TotalAmount);
            Assert.Equal("VOID", voided.CustomerReceipt.Lines[0].Line);

            // A void deletes the invoice: neither a second void nor a lookup finds it.
            var again = await Assert.ThrowsAsync<EFTException>(() => eft.VoidAsync(Void("1303")));
            Assert.Equal(EFTException.EFTErrorCode.TransactionNotFound, again.ErrorCode);
            var lookup = await Assert.ThrowsAsync<EFTException>(() => ((IGetTransaction)eft).GetTransactionAsync(purchase.Ids));
            Assert.Equal(EFTException.EFTErrorCode.TransactionNotFound, lookup.ErrorCode);
        }

        [Fact]
        public async Task PreAuthUpdateCompletionAndCancel()
        {
            var eft = (IPED)(await Plugin("S4-PREAUTH")).GetEFT();
            var preAuth = (IPreAuth)eft;

            // A pre-auth of 100 is approved as TransactionType.PreAuth with a PRE-AUTH receipt
            // line.
            var authorized = await preAuth.PreAuthAsync(Purchase(100m, "1401"));
            Assert.Equal(AuthorizationStatus.Approved, authorized.AuthorizationStatus);
            Assert.Equal(TransactionType.PreAuth, authorized.TransactionType);
            Assert.Equal(100m, authorized.AmountBreakdown.TotalAmount);
            Assert.True(HasLine(authorized.CustomerReceipt, "PRE-AUTH"));

            // The update is a new request "1402" that points at the pre-auth through OriginalIds;
            // its receipt still names INVOICE 1401, and the amount becomes 150.
            var update = Purchase(150m, "1402");
            update.OriginalIds = authorized.Ids;
            var updated = await preAuth.UpdatePreAuthAsync(update);
            Assert.Equal(AuthorizationStatus.Approved, updated.AuthorizationStatus);
            Assert.Equal(TransactionType.UpdatePreAuth, updated.TransactionType);
            Assert.Equal(150m, updated.AmountBreakdown.TotalAmount);
            Assert.True(HasLine(updated.CustomerReceipt, "INVOICE 1401"));

            // Completing at 125 with a 5 tip, below the updated 150, is approved and returns the
            // pre-auth's invoice 1401 as its EFT id.
            var completed = await preAuth.FinalizePreAuthAsync(new FinalizePreAuthRequest
            {
                AmountBreakdown = new AmountBreakdown { TotalAmount = 125m, TipAmount = 5m }, TransactionId = "1403", OriginalIds = authorized.Ids
            });
            Assert.Equal(AuthorizationStatus.Approved, completed.AuthorizationStatus);
            Assert.Equal(TransactionType.FinalizePreAuth, completed.TransactionType);
            Assert.Equal(125m, completed.AmountBreakdown.TotalAmount);
            Assert.Equal(5m, completed.AmountBreakdown.TipAmount);
            Assert.Equal("1401", completed.Ids.EFTTransactionId);
            Assert.True(HasLine(completed.CustomerReceipt, "SALE"));

            // A completion is of a pre-auth on file.
            var twice = await Assert.ThrowsAsync<EFTException>(() => preAuth.FinalizePreAuthAsync(new FinalizePreAuthRequest
            {
                AmountBreakdown = new AmountBreakdown { TotalAmount = 125m }, TransactionId = "1404", OriginalIds = authorized.Ids
            }));
            // After completion the pre-auth is no longer found, so a second completion throws
            // TransactionNotFound.
            Assert.Equal(EFTException.EFTErrorCode.TransactionNotFound, twice.ErrorCode);

            // 2000 is over the limit, so the pre-auth is declined.
            Assert.Equal(AuthorizationStatus.Declined, (await preAuth.PreAuthAsync(Purchase(2000m, "1405"))).AuthorizationStatus);

            var second = await preAuth.PreAuthAsync(Purchase(60m, "1406"));
            // Cancelling takes a VoidRequest with no amount and reports TransactionType.Void with
            // the pre-auth's 60.
            var cancelled = await preAuth.CancelPreAuthAsync(new VoidRequest { TransactionId = "1407", OriginalIds = second.Ids });
            Assert.Equal(AuthorizationStatus.Approved, cancelled.AuthorizationStatus);
            Assert.Equal(TransactionType.Void, cancelled.TransactionType);
            Assert.Equal(60m, cancelled.AmountBreakdown.TotalAmount);
        }

        [Fact]
        public async Task LastTransactionLookupAndReprint()
        {
            var eft = (IPED)(await Plugin("S4-LAST")).GetEFT();
            // Before any transaction, the last-transaction call throws with CustomMessage as its
            // error code, not TransactionNotFound.
            var none = await Assert.ThrowsAsync<EFTException>(() => eft.GetLastTransactionAsync());
            Assert.Equal(EFTException.EFTErrorCode.CustomMessage, none.ErrorCode);

            var purchase = await eft.PurchaseAsync(Purchase(25m, "1501"));
            var last = await eft.GetLastTransactionAsync();
            Assert.Equal(TransactionType.Purchase, last.TransactionType);
            Assert.Equal("1501", last.Ids.EFTTransactionId);
            Assert.Equal(25m, last.AmountBreakdown.TotalAmount);
            Assert.Equal(purchase.Token, last.Token);
            // The receipts come again: a reprint.
            Assert.Equal(purchase.CustomerReceipt.GetReceiptText(), last.CustomerReceipt.GetReceiptText());
            Assert.Equal(purchase.MerchantReceipt.GetReceiptText(), last.MerchantReceipt.GetReceiptText());
            // "APPROVED " is nine characters, so Substring(9) leaves the authorization code, e.g.
            // "APPROVED 123456" gives "123456"; Single also requires exactly one such line.
            string authorization = purchase.CustomerReceipt.Lines.Single(l => l.Line.StartsWith("APPROVED ")).Line.Substring(9);
            // The raw data is JSON written with a space after each colon, so the expected text
            // includes that space.
            Assert.Contains("\"authorizationCode\": \"" + authorization + "\"", await eft.GetLastRawTransactionDataAsync());

            await eft.RefundAsync(new RefundRequest { AmountBreakdown = new AmountBreakdown { TotalAmount = 5m }, TransactionId = "1502", OriginalIds = purchase.Ids });
            var lastRefund = await eft.GetLastTransactionAsync();
            Assert.Equal(TransactionType.Refund, lastRefund.TransactionType);
            Assert.Equal(5m, lastRefund.AmountBreakdown.TotalAmount);

            var lookup = (IGetTransaction)eft;
            // A lookup by POS id "1501" returns the purchase even though the refund came later.
            var found = await lookup.GetTransactionAsync(new TransactionIdentification { TransactionId = "1501" });
            Assert.Equal(TransactionType.Purchase, found.TransactionType);
            Assert.Equal(25m, found.AmountBreakdown.TotalAmount);
            // The raw lookup is JSON that includes the invoice number.
            Assert.Contains("\"invoice\": \"1501\"", await lookup.GetRawTransactionAsync(new TransactionIdentification { TransactionId = "1501" }));
            var unknown = await Assert.ThrowsAsync<EFTException>(() => lookup.GetTransactionAsync(new TransactionIdentification { TransactionId = "1599" }));
            Assert.Equal(EFTException.EFTErrorCode.TransactionNotFound, unknown.ErrorCode);
        }

        [Fact]
        public async Task EBTPurchaseIsVerifiedThenCharged()
        {
            var eft = (IPED)(await Plugin("S4-EBT")).GetEFT();
            var request = Purchase(30m, "1601");
            request.TenderType = TenderType.EBTFood;
            var waiting = await eft.PurchaseAsync(request);
            Assert.Equal(AuthorizationStatus.WaitingAdditionalInput, waiting.AuthorizationStatus);
            // An EBTFood purchase first stops at WaitingAdditionalInput with a single EBT
            // verification request.
            Assert.Equal(VerificationType.EBT, waiting.VerificationInfo.Single().VerificationType);

            // The answer is only a string "food" with no VerificationType; the charge then reports
            // its tender as EBT while the raw data names EBTFOOD.
            var charged = await ((IVerification)eft).VerifyAsync(
                new List<Verification> { new Verification { DataType = MelveDex.Domain.EFT.DataType.String, Value = "food" } }, waiting.Ids);
            Assert.Equal(AuthorizationStatus.Approved, charged.AuthorizationStatus);
            Assert.Equal(TenderType.EBT, charged.TenderType);
            Assert.Equal(30m, charged.AmountBreakdown.TotalAmount);
            Assert.Contains("\"EBTFOOD\"", await eft.GetLastRawTransactionDataAsync());
        }

        [Fact]
        public async Task AnotherAccessTokenIsRefused()
        {
            var eft = (IPED)(await Plugin("S4-TOKEN", "NOT-THE-TOKEN")).GetEFT();
            // The wrong token passes InitAsync and fails on the first purchase as an EAException
            // with AuthenticationFailed, not as an EFTException.
            var refused = await Assert.ThrowsAsync<EAException>(() => eft.PurchaseAsync(Purchase(10m, "1701")));
            Assert.Equal(EAException.EAErrorCode.AuthenticationFailed, refused.ErrorCode);
        }
    }
}
