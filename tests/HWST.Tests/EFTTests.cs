/*
 * Tests the EFT payment path of the Hardware Station over SignalR by invoking hub methods and
 * checking the responses. Connect makes sure an EFT device configuration exists for the device id,
 * then opens a client connection to the shared station fixture. The eftHub tests pass the device
 * id, amount and transaction id as separate arguments. The HardwareHub tests pack them into an
 * EFTTransactionRequest and work inside a session that StartSession opens. All tests share one
 * running station through the "HWST" collection, so the session tests each use a device id of
 * their own.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MelriVik.NAV;
using MelriVik.NAV.HWST;
using MelriVik.NAV.Opos;
using MelriVik.NAV.Opos.Objects;
using Microsoft.AspNet.SignalR.Client;
using Newtonsoft.Json.Linq;
using Xunit;

namespace HWST.Tests
{
    /// <summary>
    /// Payments through eftHub and HardwareHub with the software terminal of 010 (Pay), loaded from an EFT device configuration.
    /// Its rules: a purchase whose amount starts with 6 is declined.
    /// </summary>
    [Collection("HWST")]
    public class EFTTests
    {
        /// <summary>
        /// The library and the type name "MelriVik.NAV.Opos.Pay" are handed to CreateEFTDevice as
        /// the plug-in of a Custom EFT device.
        /// </summary>
        private const string PayDll = @"\MelriVik\LSHardwareStation\Devices\OPOS\LSOposPay.dll";
        private readonly HardwareStationFixture _hwst;

        public EFTTests(HardwareStationFixture hwst) { _hwst = hwst; }

        /// <summary>
        /// The configuration is created only when none exists for the id, so the two tests on PAY1
        /// share whichever configuration the first of them made.
        /// </summary>
        private HubConnection Connect(string id, string hubName, Action<IHubProxy> events, out IHubProxy hub)
        {
            if (!HardwareStation.Instance.ConfigIO.DeviceConfigExists(DeviceTypes.EFT, id))
                HardwareStation.Instance.DeviceService.CreateEFTDevice(id, EFTConfig.EFTType.Custom, PayDll, "MelriVik.NAV.Opos.Pay", 0);
            // Passing false as the second argument makes the client use the URL as given rather
            // than appending the default "/signalr" path.
            var connection = new HubConnection(_hwst.Url, false);
            hub = connection.CreateHubProxy(hubName);
            // Event handlers are attached after the proxy is created and before the connection
            // starts, so they are in place for the first server message.
            events?.Invoke(hub);
            // Task.Wait with a timeout returns false instead of throwing, and the result is
            // ignored here, so a start that hangs only shows up when a later Invoke fails.
            connection.Start().Wait(TimeSpan.FromSeconds(30));
            return connection;
        }

        /// <summary>
        /// Every amount in these tests is in EUR, with only the total filled in.
        /// </summary>
        private static AmountBreakdown Amount(decimal total) => new AmountBreakdown { TotalAmount = total, CurrencyCode = "EUR" };

        [Fact]
        public async Task PurchaseIsApprovedWithReceiptsAndProgressReachesTheClient()
        {
            var progress = new List<string>();
            // The second argument of each eftDataEvent is kept as text, so the progress messages
            // can be searched once the purchase returns.
            using (var connection = Connect("PAY1", "eftHub", h => h.On<JObject, JObject>("eftDataEvent", (s, e) => progress.Add(e.ToString())), out IHubProxy hub))
            {
                // The eftHub Purchase takes the device id, amount, transaction id and a final
                // empty string, in that order.
                var response = await hub.Invoke<EFTResponse>("Purchase", "PAY1", Amount(12.50m), "T1", "");
                Assert.Equal(AuthorizationStatus.Approved, response.AuthorizationStatus);
                Assert.Equal(12.50m, response.AmountBreakdown.TotalAmount);
                // The amount 12.50m is expected to appear in the receipt as "12.5", after padding
                // to a fixed column.
                Assert.Contains(response.CustomerReceipt.Values, l => l.Contains("Amount              12.5"));
                Assert.Contains(progress, p => p.Contains("Simulating"));
            }
        }

        [Fact]
        public async Task PurchaseStartingWithSixIsDeclined()
        {
            using (var connection = Connect("PAY1", "eftHub", null, out IHubProxy hub))
            {
                // The amount 60.00 starts with 6, which the terminal's rule declines.
                var response = await hub.Invoke<EFTResponse>("Purchase", "PAY1", Amount(60.00m), "T2", "");
                Assert.Equal(AuthorizationStatus.Declined, response.AuthorizationStatus);
            }
        }

        [Fact]
        public async Task RefundVoidLastTransactionAndReportsAnswerThroughTheEftHub()
        {
            using (var connection = Connect("PAY2", "eftHub", null, out IHubProxy hub))
            {
                var purchase = await hub.Invoke<EFTResponse>("Purchase", "PAY2", Amount(20.00m), "T3", "");
                // The refund of 5.00 refers back to the purchase through its TransactionId, so it
                // is a partial refund of that purchase.
                var refund = await hub.Invoke<EFTResponse>("Refund", "PAY2", Amount(5.00m), TenderType.Credit, "T4", purchase.TransactionId, "");
                Assert.Equal(AuthorizationStatus.Approved, refund.AuthorizationStatus);
                var voided = await hub.Invoke<EFTResponse>("Void", "PAY2", Amount(20.00m), TenderType.Credit, "T5", purchase.TransactionId, "");
                Assert.Equal(AuthorizationStatus.Approved, voided.AuthorizationStatus);
                // The void was the most recent operation on PAY2, so GetLastTransaction is
                // expected to return its id.
                var last = await hub.Invoke<EFTResponse>("GetLastTransaction", "PAY2");
                Assert.Equal(voided.TransactionId, last.TransactionId);
                var x = await hub.Invoke<ReportResponse>("GetXReport", "PAY2");
                Assert.NotEmpty(x.Receipt.Lines);
                var z = await hub.Invoke<ReportResponse>("GetZReport", "PAY2");
                Assert.NotEmpty(z.Receipt.Lines);
            }
        }

        [Fact]
        public async Task SessionPurchaseAndRefundThroughTheHardwareHub()
        {
            using (var connection = Connect("PAY3", "HardwareHub", null, out IHubProxy hub))
            {
                // Every request in this session carries the same client and transaction id.
                // ManualSessionControl keeps the session open across calls until FinishSession.
                EFTTransactionRequest Request(decimal amount) => new EFTTransactionRequest
                {
                    DeviceID = "PAY3", ClientID = "POS1", TransactionId = "S1", AmountBreakdown = Amount(amount), ManualSessionControl = true
                };
                var session = await hub.Invoke<EFTTransactionResponse>("StartSession", Request(0));
                Assert.Equal(SessionResponse.Success, session.SessionResponse);
                var purchase = await hub.Invoke<EFTTransactionResponse>("Purchase", Request(30.00m));
                Assert.Equal(AuthorizationStatus.Approved, purchase.AuthorizationStatus);
                // Per the terminal's rule, 61.00 is declined, and the session stays usable for the
                // refund that follows.
                var declined = await hub.Invoke<EFTTransactionResponse>("Purchase", Request(61.00m));
                Assert.Equal(AuthorizationStatus.Declined, declined.AuthorizationStatus);
                var refund = await hub.Invoke<EFTTransactionResponse>("Refund", Request(10.00m));
                Assert.Equal(AuthorizationStatus.Approved, refund.AuthorizationStatus);
                // The demo terminal has no X report on its session API: the code answers so.
                var report = await Assert.ThrowsAsync<InvalidOperationException>(() => hub.Invoke<EFTTransactionResponse>("XReport", Request(0)));
                Assert.Equal("No X Report available to be honest.", report.Message);
                // The session is closed explicitly because it was opened with manual control; the
                // response is not checked.
                await hub.Invoke<EFTTransactionResponse>("FinishSession", Request(0));
            }
        }

        [Fact]
        public async Task RequestFromAnotherClientDuringASessionGivesTheLockError()
        {
            using (var connection = Connect("PAY4", "HardwareHub", null, out IHubProxy hub))
            {
                // POS1 opens a manual session and never finishes it, so PAY4 stays held by POS1
                // for the rest of this test.
                await hub.Invoke<EFTTransactionResponse>("StartSession", new EFTTransactionRequest { DeviceID = "PAY4", ClientID = "POS1", TransactionId = "S2", ManualSessionControl = true });
                // The request comes from POS2 on the same device, so it meets the lock held by
                // POS1.
                var error = await Assert.ThrowsAsync<InvalidOperationException>(() => hub.Invoke<EFTTransactionResponse>("Purchase",
                    new EFTTransactionRequest { DeviceID = "PAY4", ClientID = "POS2", TransactionId = "S9", AmountBreakdown = Amount(1m) }));
                Assert.Contains("Lock mismatch", error.Message);
            }
        }

        [Fact]
        public async Task TheTerminalIsFreeAgainWhenTheClientOfAnAutomaticSessionDisconnects()
        {
            using (var other = Connect("PAY5", "HardwareHub", null, out IHubProxy otherHub))
            using (var first = new HubConnection(_hwst.Url, false))
            {
                // The station hears of a client's disconnect through the eftHub.
                var hub = first.CreateHubProxy("HardwareHub");
                // This proxy is never used; only its creation before Start matters.
                first.CreateHubProxy("eftHub");
                await first.Start();
                // ManualSessionControl is not set here, unlike the tests above.
                var session = await hub.Invoke<EFTTransactionResponse>("StartSession", new EFTTransactionRequest { DeviceID = "PAY5", ClientID = "POS1", TransactionId = "S3" });
                Assert.Equal(SessionResponse.Success, session.SessionResponse);
                // Stopping the connection is the client disconnect that should release PAY5.
                first.Stop();

                // A second client can start a session on PAY5 only if the first client's session
                // was ended by its disconnect.
                session = await otherHub.Invoke<EFTTransactionResponse>("StartSession", new EFTTransactionRequest { DeviceID = "PAY5", ClientID = "POS2", TransactionId = "S4" });
                Assert.Equal(SessionResponse.Success, session.SessionResponse);
            }
        }
    }
}
