/*
 * Runs the Moneris plug-in, built by the factory, against a Python host process that listens on a
 * free local port. It checks pairing, purchases, refunds, voids, pre-auths, receipts, reports and
 * card reads. xUnit builds a new instance for each test, so the constructor starts a fresh host
 * for every test and Dispose kills it afterwards; no host state carries over between tests. Plugin
 * writes the host URL, store id, API token, terminal id and timeout into the accessory's settings,
 * initialises it, and then pairs it with PairingCode unless told not to. Each test passes its own
 * terminal id.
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
    /// The Moneris plug-in (033) as the factory creates it, against its stand-in cloud host (HTTP, and HTTPS with a
    /// certificate Mono trusts for the purchase): the terminal must be paired with the code 4321; purchases, refunds and
    /// pre-auths over 1000.00 are declined.
    /// </summary>
    [Collection("HWST")]
    public class PluginMonerisTests : IDisposable
    {
        /// <summary>
        /// This code goes to the host on its command line and to PairDeviceAsync, so pairing
        /// succeeds only when the two are the same; "0000" serves as the wrong code.
        /// </summary>
        private const string PairingCode = "4321";
        private readonly Process _host;
        /// <summary>
        /// Picked once per instance and used both in the host's arguments and in the URL that
        /// Plugin writes into the plug-in's settings.
        /// </summary>
        private readonly int _port = HardwareStationFixture.FreePort();

        public PluginMonerisTests(HardwareStationFixture hwst)
        {
            // The store id and API token given to the host here must match the ones Plugin writes
            // into settings, or pairing is refused, as the "other" token shows. Standard output is
            // redirected so the constructor can read the host's first line.
            _host = Process.Start(new ProcessStartInfo("python3",
                $"{hwst.RepositoryFile("stubs/MonerisHost/Moneris_host.py")} --port {_port} --dir {Path.Combine(hwst.DataFolder, "moneris-host")} " +
                $"--store-id store1 --api-token token1 --pairing-code {PairingCode}")
            { UseShellExecute = false, RedirectStandardOutput = true });
            // Blocks until the host prints its first line and requires it to be "ready", so no
            // test sends a request before the host is up. Any other first line fails construction.
            Assert.Equal("ready", _host.StandardOutput.ReadLine());
        }

        /// <summary>
        /// Stops this test's host so that the next test's host starts with no transactions, batches
        /// or pairings left over.
        /// </summary>
        public void Dispose() => _host.Kill();

        /// <summary>The plug-in as the program creates it, pointed at the stand-in through its settings, and paired.</summary>
        private async Task<IEAManagement> Plugin(string id, bool pair = true, string apiToken = "token1", string scheme = "http")
        {
            var eam = new PluginFactory().GetEAM(ExternalAccessoryType.Moneris, id);
            var settings = eam.GetSettingsService();
            // The scheme argument decides HTTP or HTTPS. The URL ends in /Terminal/ and points at
            // the host's port on the loopback address.
            settings.UpdateValue(SettingType.MonerisHostIpPort, $"{scheme}://127.0.0.1:{_port}/Terminal/");
            settings.UpdateValue(SettingType.MonerisStoreId, "store1");
            settings.UpdateValue(SettingType.MonerisApiToken, apiToken);
            settings.UpdateValue(SettingType.MonerisTerminalId, id);
            settings.UpdateValue(SettingType.MonerisTimeout, 10000);
            await eam.InitAsync();
            // Pairing must return true, so a helper call that fails to pair fails the test during
            // setup rather than at the first transaction.
            if (pair)
                Assert.True(await ((IPairOnPOS)eam).PairDeviceAsync(PairingCode));
            return eam;
        }

        /// <summary>
        /// Sets only the total and the transaction id; every other request field keeps its default.
        /// </summary>
        private static PurchaseRequest Purchase(decimal total, string id) =>
            new PurchaseRequest { AmountBreakdown = new AmountBreakdown { TotalAmount = total }, TransactionId = id };

        /// <summary>
        /// Skips null lines, then matches on the start and on the end after trailing spaces are
        /// trimmed, so padded columns match whatever the padding. For example, "Batch Number"
        /// followed by spaces and "001" matches start "Batch Number" and end "001".
        /// </summary>
        private static bool HasLine(Receipt receipt, string start, string end) =>
            receipt.Lines.Any(l => l.Line != null && l.Line.StartsWith(start) && l.Line.TrimEnd().EndsWith(end));

        /// <summary>
        /// Exact comparison with no trimming, so a padded line does not match its bare text.
        /// </summary>
        private static bool HasLine(Receipt receipt, string line) => receipt.Lines.Any(l => l.Line == line);

        [Fact]
        public async Task PairingInitializationAndUnpairing()
        {
            // With the wrong API token, even the right pairing code is refused with InvalidData.
            var wrongToken = await Plugin("MON-TOKEN", pair: false, apiToken: "other");
            var refused = await Assert.ThrowsAsync<EFTException>(() => ((IPairOnPOS)wrongToken).PairDeviceAsync(PairingCode));
            Assert.Equal(EFTException.EFTErrorCode.InvalidData, refused.ErrorCode);

            var eam = await Plugin("MON-PAIR", pair: false);
            var statuses = new ConcurrentQueue<ConnectionStatus>();
            // The queue keeps events in the order they are raised, and the final assertion
            // compares that whole sequence.
            eam.ConnectionStatusChanged += status => statuses.Enqueue(status);
            Assert.False(await ((IPair)eam).IsPairedAsync());
            // A purchase before pairing fails as an EAException with SynchronisationFailure, not
            // as an EFTException.
            var unpaired = await Assert.ThrowsAsync<EAException>(() => ((IPED)eam.GetEFT()).PurchaseAsync(Purchase(5m, "P0")));
            Assert.Equal(EAException.EAErrorCode.SynchronisationFailure, unpaired.ErrorCode);

            var wrongCode = await Assert.ThrowsAsync<EFTException>(() => ((IPairOnPOS)eam).PairDeviceAsync("0000"));
            Assert.Equal(EFTException.EFTErrorCode.InvalidData, wrongCode.ErrorCode);
            Assert.True(await ((IPairOnPOS)eam).PairDeviceAsync(PairingCode));
            Assert.True(await ((IPair)eam).IsPairedAsync());
            // Right after pairing the status is EmvAwaitingCommands; after a transaction it
            // becomes Ok (see the purchase test).
            Assert.Equal(ConnectionStatus.EmvAwaitingCommands, await eam.GetConnectionStatusAsync());

            // Updating the configuration of a paired device only has to complete without throwing.
            await ((IExternalConfiguration)eam).UpdateAsync();

            Assert.True(await ((IPair)eam).UnpairDeviceAsync());
            Assert.False(await ((IPair)eam).IsPairedAsync());
            // Exactly two status events are expected, one for the successful pairing and one for
            // unpairing. The refused pairing and UpdateAsync raise none.
            Assert.Equal(new[] { ConnectionStatus.EmvAwaitingCommands, ConnectionStatus.NotConnected }, statuses.ToArray());
        }

        [Fact]
        public async Task PurchaseIsApprovedWithItsReceiptsAndProgress()
        {
            // Uses HTTPS, so the plug-in must accept the host's certificate for this purchase to
            // go through.
            var eam = await Plugin("MON-PURCHASE", scheme: "https");
            var eft = (IPED)eam.GetEFT();
            var progress = new ConcurrentQueue<string>();
            eft.ProgressUpdate += message => progress.Enqueue(message);

            var purchase = await eft.PurchaseAsync(Purchase(42.50m, "P1"));
            Assert.Equal(AuthorizationStatus.Approved, purchase.AuthorizationStatus);
            Assert.Equal(ResultCode.Success, purchase.ResultCode);
            Assert.Equal(TransactionType.Purchase, purchase.TransactionType);
            Assert.Equal(42.50m, purchase.AmountBreakdown.TotalAmount);
            Assert.Equal("P1", purchase.Ids.TransactionId);
            // The host's EFT transaction id is six digits. The receipt check further down uses the
            // same id in its "TRANS ID" line.
            Assert.Matches("^[0-9]{6}$", purchase.Ids.EFTTransactionId);
            // The expected message for an approved purchase; the code is asserted as text only.
            Assert.Equal("Response Code: 27", purchase.EftMessage);
            Assert.Equal(EFTVerificationMethod.PIN, purchase.VerificationMethod);
            Assert.Equal(TenderType.DebitCard, purchase.TenderType);
            Assert.True(HasLine(purchase.CustomerReceipt, "AMOUNT $42.50"));
            Assert.True(HasLine(purchase.CustomerReceipt, "TRANS ID " + purchase.Ids.EFTTransactionId));
            Assert.True(HasLine(purchase.CustomerReceipt, "CUSTOMER COPY"));
            Assert.True(HasLine(purchase.MerchantReceipt, "MERCHANT COPY"));
            // A purchase raises exactly one progress message.
            Assert.Equal(new[] { "Processing purchase request" }, progress);
            Assert.Equal(ConnectionStatus.Ok, await eam.GetConnectionStatusAsync());

            // Manual entry is sent as such; the stand-in answers it as a signed credit card.
            var manual = await eft.PurchaseAsync(new PurchaseRequest { AmountBreakdown = new AmountBreakdown { TotalAmount = 12.34m }, TransactionId = "P1M", ManualEntry = true });
            Assert.Equal(TenderType.CreditCard, manual.TenderType);
            Assert.Equal(EFTVerificationMethod.Signature, manual.VerificationMethod);
            Assert.Equal(12.34m, manual.AmountBreakdown.TotalAmount);
        }

        [Fact]
        public async Task PurchaseOver1000IsDeclined()
        {
            var eft = (IPED)(await Plugin("MON-DECLINE")).GetEFT();
            // A total over the limit comes back as a declined response, not as an exception. The
            // amount is still echoed and no EFT transaction id is set.
            var declined = await eft.PurchaseAsync(Purchase(1500m, "P2"));
            Assert.Equal(AuthorizationStatus.Declined, declined.AuthorizationStatus);
            Assert.Equal(1500m, declined.AmountBreakdown.TotalAmount);
            Assert.Equal("Response Code: 51", declined.EftMessage);
            Assert.True(string.IsNullOrEmpty(declined.Ids.EFTTransactionId));
            Assert.True(HasLine(declined.CustomerReceipt, "DECLINED"));
        }

        [Fact]
        public async Task RefundAndVoidOfAnApprovedPurchase()
        {
            var eft = (IPED)(await Plugin("MON-REFUND")).GetEFT();
            var purchase = await eft.PurchaseAsync(Purchase(42.50m, "P3"));

            // The refund points at the purchase through OriginalIds and gets an EFT transaction id
            // of its own.
            var refund = await eft.RefundAsync(new RefundRequest
            {
                AmountBreakdown = new AmountBreakdown { TotalAmount = 10m }, TransactionId = "R1", OriginalIds = purchase.Ids
            });
            Assert.Equal(AuthorizationStatus.Approved, refund.AuthorizationStatus);
            Assert.Equal(TransactionType.Refund, refund.TransactionType);
            Assert.Equal(10m, refund.AmountBreakdown.TotalAmount);
            Assert.NotEqual(purchase.Ids.EFTTransactionId, refund.Ids.EFTTransactionId);
            Assert.True(HasLine(refund.CustomerReceipt, "REFUND"));

            // Without OriginalIds the refund still goes through, and it keeps the caller's
            // transaction id "R2".
            var standalone = await eft.RefundAsync(new RefundRequest { AmountBreakdown = new AmountBreakdown { TotalAmount = 7.25m }, TransactionId = "R2" });
            Assert.Equal(AuthorizationStatus.Approved, standalone.AuthorizationStatus);
            Assert.Equal("R2", standalone.Ids.TransactionId);

            // Refunds follow the same limit as purchases: 1200 is declined.
            var declinedRefund = await eft.RefundAsync(new RefundRequest { AmountBreakdown = new AmountBreakdown { TotalAmount = 1200m }, TransactionId = "R3" });
            Assert.Equal(AuthorizationStatus.Declined, declinedRefund.AuthorizationStatus);

            // The local function builds the same void each time except for its id, so the second
            // call repeats the first exactly.
            VoidRequest Void(string id) => new VoidRequest
            {
                AmountBreakdown = new AmountBreakdown { TotalAmount = 42.50m }, TransactionId = id, OriginalIds = purchase.Ids
            };
            var voided = await eft.VoidAsync(Void("V1"));
            Assert.Equal(AuthorizationStatus.Approved, voided.AuthorizationStatus);
            Assert.Equal(TransactionType.Void, voided.TransactionType);
            Assert.Equal(42.50m, voided.AmountBreakdown.TotalAmount);
            Assert.True(HasLine(voided.CustomerReceipt, "PURCHASECORRECTION"));

            // Voiding an already voided purchase throws InvalidData instead of returning a
            // declined response.
            var again = await Assert.ThrowsAsync<EFTException>(() => eft.VoidAsync(Void("V2")));
            Assert.Equal(EFTException.EFTErrorCode.InvalidData, again.ErrorCode);
        }

        [Fact]
        public async Task PreAuthAndItsCompletion()
        {
            var eft = (IPED)(await Plugin("MON-PREAUTH")).GetEFT();
            var progress = new ConcurrentQueue<string>();
            eft.ProgressUpdate += message => progress.Enqueue(message);
            var preAuths = (IPreAuth)eft;

            var preAuth = await preAuths.PreAuthAsync(Purchase(200m, "A1"));
            Assert.Equal(AuthorizationStatus.Approved, preAuth.AuthorizationStatus);
            Assert.Equal(TransactionType.PreAuth, preAuth.TransactionType);
            Assert.Equal(200m, preAuth.AmountBreakdown.TotalAmount);
            // 1000.01, one cent over the limit, is declined for a pre-auth as well.
            Assert.Equal(AuthorizationStatus.Declined, (await preAuths.PreAuthAsync(Purchase(1000.01m, "A2"))).AuthorizationStatus);

            FinalizePreAuthRequest Completion(decimal total) => new FinalizePreAuthRequest
            {
                AmountBreakdown = new AmountBreakdown { TotalAmount = total }, TransactionId = "C1", OriginalIds = preAuth.Ids
            };
            // Completes for 150, which is less than the 200 pre-authorised.
            var completion = await preAuths.FinalizePreAuthAsync(Completion(150m));
            Assert.Equal(AuthorizationStatus.Approved, completion.AuthorizationStatus);
            Assert.Equal(TransactionType.FinalizePreAuth, completion.TransactionType);
            Assert.Equal(150m, completion.AmountBreakdown.TotalAmount);
            // The completion carries the pre-auth's transaction id "A1", not the "C1" in its
            // request.
            Assert.Equal("A1", completion.Ids.TransactionId);
            Assert.NotEqual(preAuth.Ids.EFTTransactionId, completion.Ids.EFTTransactionId);
            Assert.True(HasLine(completion.MerchantReceipt, "COMPLETION"));
            // A second completion of the same pre-auth throws.
            await Assert.ThrowsAsync<EFTException>(() => preAuths.FinalizePreAuthAsync(Completion(150m)));

            // Updating and cancelling a pre-auth are refused as unsupported commands, so the test
            // checks that they throw COMMAND_NOT_SUPPORTED.
            Assert.Equal(EFTException.EFTErrorCode.COMMAND_NOT_SUPPORTED, (await Assert.ThrowsAsync<EFTException>(() => preAuths.UpdatePreAuthAsync(Purchase(10m, "A3")))).ErrorCode);
            Assert.Equal(EFTException.EFTErrorCode.COMMAND_NOT_SUPPORTED, (await Assert.ThrowsAsync<EFTException>(() => preAuths.CancelPreAuthAsync(new VoidRequest()))).ErrorCode);
            // Distinct removes repeated messages and keeps the order in which each first appeared,
            // so the check allows each step to report more than once.
            Assert.Equal(new[] { "Processing pre-authorization request", "Processing finalize pre-authorization request" }, progress.Distinct());
        }

        [Fact]
        public async Task LastTransactionIsItsReceipts()
        {
            var eft = (IPED)(await Plugin("MON-LAST")).GetEFT();
            var purchase = await eft.PurchaseAsync(Purchase(25m, "P4"));

            var last = await eft.GetLastTransactionAsync();
            // The last transaction is rebuilt from receipts. The merchant copy carries the order
            // id P4 and the host's transaction id.
            Assert.True(HasLine(last.MerchantReceipt, "ORDER P4"));
            Assert.True(HasLine(last.MerchantReceipt, "TRANS ID " + purchase.Ids.EFTTransactionId));
            Assert.True(HasLine(last.CustomerReceipt, "AMOUNT $25.00"));
            Assert.Contains("CUSTOMER COPY", await eft.GetLastRawTransactionDataAsync());

            await eft.RefundAsync(new RefundRequest { AmountBreakdown = new AmountBreakdown { TotalAmount = 5m }, TransactionId = "R4", OriginalIds = purchase.Ids });
            // After the refund, the last transaction is the refund, not the purchase it
            // references.
            last = await eft.GetLastTransactionAsync();
            Assert.True(HasLine(last.CustomerReceipt, "REFUND"));
            Assert.True(HasLine(last.CustomerReceipt, "AMOUNT $5.00"));
        }

        [Fact]
        public async Task OpenTotalsAndBatchClose()
        {
            var eft = (IPED)(await Plugin("MON-REPORT")).GetEFT();
            var purchase = await eft.PurchaseAsync(Purchase(42.50m, "P5"));
            await eft.PurchaseAsync(Purchase(7.50m, "P6"));
            await eft.RefundAsync(new RefundRequest { AmountBreakdown = new AmountBreakdown { TotalAmount = 10m }, TransactionId = "R5", OriginalIds = purchase.Ids });
            // Declined at 2000, so it is left out of the host totals. The batch then holds
            // purchases 42.50 and 7.50 (count 2, total 50.00) and a refund of 10.00.
            await eft.PurchaseAsync(Purchase(2000m, "P7"));
            var reports = (IReport)eft;

            var x = await reports.XReportAsync();
            Assert.Equal(ReceiptType.XReport, x.Receipt.ReceiptType);
            Assert.True(HasLine(x.Receipt, "Terminal Id", "MON-REPORT"));
            Assert.True(HasLine(x.Receipt, "Batch Number", "001"));
            Assert.True(HasLine(x.Receipt, "Host Purchase Count", "2"));
            Assert.True(HasLine(x.Receipt, "Host Purchase Total", "50.00"));
            Assert.True(HasLine(x.Receipt, "Device Refund Total", "10.00"));
            // Every non-null report line must be exactly 40 characters wide.
            Assert.All(x.Receipt.Lines, l => Assert.True(l.Line == null || l.Line.Length == 40));

            // The Z report closes the batch. It shows the same 50.00 total as the X report before
            // it.
            var z = await reports.ZReportAsync();
            Assert.Equal(ReceiptType.ZReport, z.Receipt.ReceiptType);
            Assert.True(HasLine(z.Receipt, "Trans. Type", "batchClose"));
            Assert.True(HasLine(z.Receipt, "Host Purchase Total", "50.00"));

            // After the close, the batch number goes from 001 to 002 and the purchase count
            // restarts at 0.
            x = await reports.XReportAsync();
            Assert.True(HasLine(x.Receipt, "Batch Number", "002"));
            Assert.True(HasLine(x.Receipt, "Host Purchase Count", "0"));
        }

        [Fact]
        public async Task CardIsRead()
        {
            var eft = (IPED)(await Plugin("MON-CARD")).GetEFT();
            var data = await ((ICardData)eft).GetCardData();
            // Each of tracks 1 and 2 comes back as 32 upper-case hex characters; track 3 is empty.
            Assert.Matches("^[0-9A-F]{32}$", data["EncryptedTrack1"]);
            Assert.Matches("^[0-9A-F]{32}$", data["EncryptedTrack2"]);
            Assert.Equal("", data["EncryptedTrack3"]);

            var details = await ((ICardData)eft).GetCardDetails(new Notification { DisplayText = "Swipe card" });
            // A second read gives different track 1 data, so each read yields a new value.
            Assert.NotEqual(data["EncryptedTrack1"], details.KeyValuePairs["EncryptedTrack1"]);
        }
    }
}
