using System;
using System.Collections.Concurrent;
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
    /// The Nets Baxi plug-in (034) as the factory creates it, over the BBS.BAXI stand-in (stubs/BBS.BAXI), whose simulated
    /// terminal echoes the amount, declines over 1000.00 and approves the rest with an authorisation code of its own.
    /// </summary>
    [Collection("HWST")]
    public class PluginNetsBaxiTests : IDisposable
    {
        /// <summary>
        /// Chosen once per instance and written into the plug-in's Port setting.
        /// </summary>
        private readonly int _port = HardwareStationFixture.FreePort();
        /// <summary>
        /// Filled by the handler attached in Eft; tests only search it with Contains, so the order
        /// of messages does not matter.
        /// </summary>
        private readonly ConcurrentQueue<string> _progress = new ConcurrentQueue<string>();
        /// <summary>
        /// Null until Eft runs, which is why Dispose uses the null-conditional call.
        /// </summary>
        private IEAManagement _eam;

        public PluginNetsBaxiTests(HardwareStationFixture hwst) { }

        /// <summary>
        /// Dispose is synchronous, so it waits for termination to finish. If the test never called
        /// Eft, nothing is done.
        /// </summary>
        public void Dispose() => _eam?.TerminateAsync().Wait();

        /// <summary>The plug-in as the program creates it, on TCP to 127.0.0.1, once the terminal has reported in.</summary>
        private async Task<BaxiEft> Eft(string id)
        {
            _eam = new PluginFactory().GetEAM(ExternalAccessoryType.NetsBaxi, id);
            var settings = _eam.GetSettingsService();
            settings.UpdateValue(SettingType.ConnectionType, "ETH");
            settings.UpdateValue(SettingType.IpAddress, "127.0.0.1");
            settings.UpdateValue(SettingType.Port, _port);
            await _eam.InitAsync();
            // Polls at most 100 times at 50 ms, which is about 5 seconds, until the plug-in
            // reports Connected.
            for (int i = 0; i < 100 && await _eam.GetConnectionStatusAsync() != ConnectionStatus.Connected; i++)
                await Task.Delay(50);
            // Fails setup here if the terminal never connected, rather than at the first
            // transaction.
            Assert.Equal(ConnectionStatus.Connected, await _eam.GetConnectionStatusAsync());
            var eft = _eam.GetEFT();
            ((IPED)eft).ProgressUpdate += message => _progress.Enqueue(message);
            return new BaxiEft(eft);
        }

        /// <summary>The plug-in's EFT under the interfaces it offers.</summary>
        private class BaxiEft
        {
            public BaxiEft(IEFT eft) => Object = eft;
            public IEFT Object { get; }
            public IPED Ped => (IPED)Object;
            public IReport Report => (IReport)Object;
            public IPreAuth PreAuth => (IPreAuth)Object;
            public IOfflineEFT Offline => (IOfflineEFT)Object;
            public ICancel Cancel => (ICancel)Object;
        }

        /// <summary>
        /// Amounts are in NOK; cashback is 0 unless given.
        /// </summary>
        private static AmountBreakdown Amount(decimal total, decimal cashback = 0) =>
            new AmountBreakdown { TotalAmount = total, CashbackAmount = cashback, CurrencyCode = CurrencyCode.NOK };

        private static PurchaseRequest Purchase(decimal total, string id) => new PurchaseRequest { AmountBreakdown = Amount(total), TransactionId = id };

        /// <summary>
        /// Besides status, amount and type, an approval must carry a non-empty EFT transaction id.
        /// </summary>
        private static void Approved(TransactionResponse response, decimal total, TransactionType type)
        {
            Assert.Equal(AuthorizationStatus.Approved, response.AuthorizationStatus);
            Assert.Equal(total, response.AmountBreakdown.TotalAmount);
            Assert.Equal(type, response.TransactionType);
            Assert.False(string.IsNullOrEmpty(response.Ids.EFTTransactionId));
        }

        /// <summary>
        /// Single throws unless the customer receipt has exactly one "AUTH CODE " line.
        /// Substring(10) drops that 10-character prefix, so "AUTH CODE 123456" gives "123456".
        /// </summary>
        private static string AuthCode(TransactionResponse response) =>
            response.CustomerReceipt.Lines.Select(l => l.Line).Single(l => l.StartsWith("AUTH CODE ")).Substring(10);

        [Fact]
        public async Task PurchaseRefundVoidAndDeclineOver1000()
        {
            var eft = await Eft("NB1");
            var purchase = await eft.Ped.PurchaseAsync(Purchase(42.50m, "P1"));
            Approved(purchase, 42.50m, TransactionType.Purchase);
            Assert.Equal("P1", purchase.Ids.TransactionId);
            Assert.Contains(purchase.CustomerReceipt.Lines, l => l.Line == "AMOUNT 42.50");
            Assert.Matches("^[0-9]{6}$", AuthCode(purchase));
            // The prompt repeats the amount with two decimals.
            Assert.Contains("PRESENT CARD 42.50", _progress);

            var refund = await eft.Ped.RefundAsync(new RefundRequest { AmountBreakdown = Amount(10m), TransactionId = "P2" });
            Approved(refund, 10m, TransactionType.Refund);
            Assert.Contains(refund.MerchantReceipt.Lines, l => l.Line == "REFUND");

            // The void identifies the purchase by its EFT transaction id alone.
            var voided = await eft.Ped.VoidAsync(new VoidRequest
            {
                AmountBreakdown = Amount(42.50m), TransactionId = "P3",
                OriginalIds = new TransactionIdentification { EFTTransactionId = purchase.Ids.EFTTransactionId }
            });
            Approved(voided, 42.50m, TransactionType.Void);
            Assert.Contains(voided.CustomerReceipt.Lines, l => l.Line == "REVERSAL");

            // One cent over 1000.00 is declined and the amount is still echoed.
            var declined = await eft.Ped.PurchaseAsync(Purchase(1000.01m, "P4"));
            Assert.Equal(AuthorizationStatus.Declined, declined.AuthorizationStatus);
            Assert.Equal(1000.01m, declined.AmountBreakdown.TotalAmount);
            Assert.Contains(declined.CustomerReceipt.Lines, l => l.Line == "DECLINED");
        }

        [Fact]
        public async Task OfflinePurchaseIsAcceptedOfflineAndDeclinedOver1000()
        {
            var eft = await Eft("NB2");
            var offline = await eft.Offline.PurchaseOfflineAsync(Purchase(15m, "O1"));
            Approved(offline, 15m, TransactionType.Purchase);
            // An offline approval is expected to carry the message "Y3", asserted as text only.
            Assert.Equal("Y3", offline.EftMessage);
            Assert.Contains(offline.CustomerReceipt.Lines, l => l.Line == "PURCHASE OFFLINE");

            var declined = await eft.Offline.PurchaseOfflineAsync(Purchase(1500m, "O2"));
            Assert.Equal(AuthorizationStatus.Declined, declined.AuthorizationStatus);
        }

        [Fact]
        public async Task PreAuthUpdateFinalizeAndCancel()
        {
            var eft = await Eft("NB3");
            var preAuth = await eft.PreAuth.PreAuthAsync(Purchase(100m, "A1"));
            Approved(preAuth, 100m, TransactionType.PreAuth);
            // Later pre-auth steps reference the pre-auth only by its AdditionalId.
            var reference = new TransactionIdentification { AdditionalId = preAuth.Ids.AdditionalId };

            var update = await eft.PreAuth.UpdatePreAuthAsync(new PurchaseRequest { AmountBreakdown = Amount(20m), TransactionId = "A2", OriginalIds = reference });
            Approved(update, 20m, TransactionType.UpdatePreAuth);
            // The update keeps the pre-auth's AdditionalId.
            Assert.Equal(preAuth.Ids.AdditionalId, update.Ids.AdditionalId);

            // Finalises for 120, the 100 pre-authorised plus the 20 update; the test checks only
            // that 120 is echoed.
            var finalize = await eft.PreAuth.FinalizePreAuthAsync(new FinalizePreAuthRequest { AmountBreakdown = Amount(120m), TransactionId = "A3", OriginalIds = reference });
            Approved(finalize, 120m, TransactionType.FinalizePreAuth);
            Assert.Contains(finalize.CustomerReceipt.Lines, l => l.Line == "PRE-AUTH COMPLETION");

            var second = await eft.PreAuth.PreAuthAsync(Purchase(50m, "A4"));
            var cancel = await eft.PreAuth.CancelPreAuthAsync(new VoidRequest
            {
                AmountBreakdown = Amount(50m), TransactionId = "A5", OriginalIds = new TransactionIdentification { AdditionalId = second.Ids.AdditionalId }
            });
            Approved(cancel, 50m, TransactionType.CancelPreAuth);

            // Finalising with no OriginalIds fails as an argument error before any result is
            // returned.
            await Assert.ThrowsAsync<EFTArgumentException>(() => eft.PreAuth.FinalizePreAuthAsync(new FinalizePreAuthRequest { AmountBreakdown = Amount(1m), TransactionId = "A6" }));
        }

        [Fact]
        public async Task LastTransactionAndRawDataAreThoseOfTheLastPurchase()
        {
            var eft = await Eft("NB4");
            var purchase = await eft.Ped.PurchaseAsync(Purchase(77.70m, "L1"));

            var last = await eft.Ped.GetLastTransactionAsync();
            Approved(last, 77.70m, TransactionType.Purchase);
            Assert.Equal(purchase.Ids.EFTTransactionId, last.Ids.EFTTransactionId);
            Assert.Equal(AuthCode(purchase), AuthCode(last));

            var raw = await eft.Ped.GetLastRawTransactionDataAsync();
            // The raw data starts with fields separated by semicolons. The amount 77.70 appears as
            // 7770, with no decimal point, and is followed by the purchase's EFT transaction id.
            Assert.StartsWith("0;48;7770;" + purchase.Ids.EFTTransactionId + ";00;", raw);
        }

        [Fact]
        public async Task CancelEndsThePurchaseWaitingForTheCard()
        {
            var eft = await Eft("NB5");
            // Not awaited, so the purchase is still running while the test waits for the card
            // prompt and cancels.
            var purchase = eft.Ped.PurchaseAsync(Purchase(30m, "C1"));
            // Waits at most 100 × 20 ms, about 2 seconds, for the prompt, so the cancel arrives
            // while the terminal waits for a card. If the prompt never comes, the cancel is sent
            // anyway.
            for (int i = 0; i < 100 && !_progress.Contains("PRESENT CARD 30.00"); i++)
                await Task.Delay(20);
            await eft.Cancel.CancelAsync();
            var cancelled = await purchase;
            // A cancelled purchase returns as a declined response with the message "Cancelled",
            // not as an exception.
            Assert.Equal(AuthorizationStatus.Declined, cancelled.AuthorizationStatus);
            Assert.Equal("Cancelled", cancelled.EftMessage);
        }

        [Fact]
        public async Task XAndZReportsTotalTheBatchAndZClearsIt()
        {
            var eft = await Eft("NB6");
            await eft.Ped.PurchaseAsync(Purchase(12.34m, "R1"));

            var x = await eft.Report.XReportAsync();
            Assert.Equal(ReceiptType.ReportX, x.Receipt.ReceiptType);
            Assert.Contains(x.Receipt.Lines, l => l.Line == "X REPORT");
            Assert.Contains(x.Receipt.Lines, l => l.Line.StartsWith("PURCHASE "));

            var z = await eft.Report.ZReportAsync();
            Assert.Contains(z.Receipt.Lines, l => l.Line == "Z REPORT");
            Assert.Contains(z.Receipt.Lines, l => l.Line.StartsWith("PURCHASE "));

            var after = await eft.Report.XReportAsync();
            // After the Z report the X report totals nothing, which shows the Z report cleared the
            // batch.
            Assert.Contains(after.Receipt.Lines, l => l.Line == "TOTAL 0 0.00");
        }
    }
}
