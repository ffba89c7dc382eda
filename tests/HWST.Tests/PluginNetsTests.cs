/*
 * Drives Nets payments end to end through the hardware station's EFT device and its SignalR
 * "eftHub". CreateDevice registers a MelveDex EFT device, sets the COM port of its terminal and
 * reloads it. Each test then opens a hub connection and calls hub methods by name with positional
 * arguments. Progress arrives as "eftDataEvent" messages, which are collected into a bag and
 * searched by text. Each test uses its own device id and COM port, so devices created by different
 * tests do not share a terminal.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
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
    /// Payments through the EFT device over the payment framework (027) with the Nets Standard plug-in (035), over the
    /// stand-in of its COM bridge (stubs/NetsComBridge), whose simulated terminal echoes the amount, declines over
    /// 1000.00 and approves the rest with ids of its own.
    /// </summary>
    [Collection("HWST")]
    public class PluginNetsTests
    {
        /// <summary>
        /// Path of the device assembly that CreateEFTDevice is given, together with the class name
        /// "MelriVik.NAV.Opos.MelveDex".
        /// </summary>
        private const string MelveDexDll = @"\MelriVik\LSHardwareStation\Devices\MelveDex\MelveDex.dll";
        private const int Nets = 24;
        private readonly HardwareStationFixture _hwst;

        public PluginNetsTests(HardwareStationFixture hwst) { _hwst = hwst; }

        /// <summary>The EFT device as the management portal creates it, its terminal's COM port set in its settings.</summary>
        private static void CreateDevice(string id, int comPort)
        {
            // Creates the device, reads back its configuration, changes the COM port setting and
            // reloads the device so it takes the new setting. Single throws if the configuration
            // has no "ComPort" setting.
            HardwareStation.Instance.DeviceService.CreateEFTDevice(id, EFTConfig.EFTType.MelveDex, MelveDexDll, "MelriVik.NAV.Opos.MelveDex", Nets);
            var config = (EFTConfig)HardwareStation.Instance.DeviceService.GetConfig(DeviceTypes.EFT, id);
            config.Settings.Single(s => s.Key == "ComPort").Value = comPort;
            HardwareStation.Instance.DeviceService.ReloadDevice(config);
        }

        /// <summary>
        /// Here the currency is the string "DKK", which the terminal echoes back on its receipts
        /// and prompts.
        /// </summary>
        private static AmountBreakdown Amount(decimal total) => new AmountBreakdown { TotalAmount = total, CurrencyCode = "DKK" };

        [Fact]
        public async Task PurchaseLastTransactionVoidRefundAndDeclineGoThroughThePlugin()
        {
            CreateDevice("NETS1", 3);
            var progress = new ConcurrentBag<string>();
            // Disposing the connection at the end of the block closes the hub for this test.
            using (var connection = _hwst.Connect("eftHub", out IHubProxy hub))
            {
                // Only the event's payload is kept, as JSON text. The bag has no order, so checks
                // search it with Contains.
                hub.On<JObject, JObject>("eftDataEvent", (sender, e) => progress.Add(e.ToString()));
                var purchase = await hub.Invoke<EFTResponse>("Purchase", "NETS1", Amount(42.50m), "P1", "");
                Assert.Equal(AuthorizationStatus.Approved, purchase.AuthorizationStatus);
                Assert.Equal(42.50m, purchase.AmountBreakdown.TotalAmount);
                Assert.Contains("AMOUNT DKK 42.50", purchase.CustomerReceipt.Values);
                Assert.Contains("MERCHANT COPY", purchase.MerchantReceipt.Values);
                Assert.Contains(purchase.CustomerReceipt.Values, l => l.StartsWith("AUTH CODE "));

                var last = await hub.Invoke<EFTResponse>("GetLastTransaction", "NETS1");
                Assert.Equal(purchase.TransactionId, last.TransactionId);
                Assert.Equal(purchase.CustomerReceipt, last.CustomerReceipt);

                // Arguments after the amount are the tender type, the new transaction id and the
                // purchase's transaction id; the void keeps the purchase's card number.
                var voided = await hub.Invoke<EFTResponse>("Void", "NETS1", Amount(42.50m), TenderType.Credit, "P2", purchase.TransactionId, "");
                Assert.Equal(AuthorizationStatus.Approved, voided.AuthorizationStatus);
                Assert.Contains("REVERSAL", voided.CustomerReceipt.Values);
                Assert.Equal(purchase.CardNumber, voided.CardNumber);

                // A refund with an empty original id is approved on its own.
                var refund = await hub.Invoke<EFTResponse>("Refund", "NETS1", Amount(10m), TenderType.Credit, "P3", "", "");
                Assert.Equal(AuthorizationStatus.Approved, refund.AuthorizationStatus);
                Assert.Contains("REFUND", refund.MerchantReceipt.Values);

                var declined = await hub.Invoke<EFTResponse>("Purchase", "NETS1", Amount(1000.01m), "P4", "");
                Assert.Equal(AuthorizationStatus.Declined, declined.AuthorizationStatus);
                Assert.Contains("DECLINED", declined.CustomerReceipt.Values);

                // The Z report's result is not checked here; its "Flush done" progress message is
                // checked instead.
                await hub.Invoke<ReportResponse>("GetZReport", "NETS1");
                Assert.Contains(progress, p => p.Contains("Insert card DKK 42.50"));
                Assert.Contains(progress, p => p.Contains("Flush done"));
            }
        }

        [Fact]
        public async Task SignatureOfAnOfflinePurchaseAndVoiceReferralOver500AreAnsweredThroughTheHub()
        {
            CreateDevice("NETS3", 4);
            using (var connection = _hwst.Connect("eftHub", out IHubProxy hub))
            {
                // An offline purchase stops at SignNeed with a signature line on the merchant
                // copy. VerifySignature with true then approves it.
                var offline = await hub.Invoke<EFTResponse>("OfflinePurchase", "NETS3", Amount(20m), "Q1");
                Assert.Equal(ResultCode.SignNeed, offline.ResultCode);
                Assert.Contains(offline.MerchantReceipt.Values, l => l.StartsWith("SIGNATURE"));
                var signed = await hub.Invoke<EFTResponse>("VerifySignature", "NETS3", true);
                Assert.Equal(AuthorizationStatus.Approved, signed.AuthorizationStatus);
                Assert.Equal(ResultCode.Success, signed.ResultCode);

                // 600 gets VoiceNeed instead of a result. The code given to
                // ConfirmVoiceAuthentication appears as the authorisation code on the receipt.
                var referral = await hub.Invoke<EFTResponse>("Purchase", "NETS3", Amount(600m), "Q2", "");
                Assert.Equal(ResultCode.VoiceNeed, referral.ResultCode);
                var authorised = await hub.Invoke<EFTResponse>("ConfirmVoiceAuthentication", "NETS3", "123456");
                Assert.Equal(AuthorizationStatus.Approved, authorised.AuthorizationStatus);
                Assert.Contains("AUTH CODE 123456", authorised.CustomerReceipt.Values);
            }
        }

        [Fact]
        public async Task CancelEndsThePurchaseWaitingForTheCard()
        {
            CreateDevice("NETS4", 5);
            var progress = new ConcurrentBag<string>();
            using (var connection = _hwst.Connect("eftHub", out IHubProxy hub))
            using (var other = _hwst.Connect("eftHub", out IHubProxy cancelHub))
            {
                hub.On<JObject, JObject>("eftDataEvent", (sender, e) => progress.Add(e.ToString()));
                var purchase = hub.Invoke<EFTResponse>("Purchase", "NETS4", Amount(30m), "C1", "");
                // Waits at most 50 × 20 ms, about 1 second, for the card prompt before cancelling.
                for (int i = 0; i < 50 && !progress.Any(p => p.Contains("Insert card DKK 30.00")); i++)
                    await Task.Delay(20);
                await cancelHub.Invoke("Cancel", "NETS4");
                var cancelled = await purchase;
                // Through the hub the cancelled purchase reports Cancelled, with the terminal's
                // message text.
                Assert.Equal(AuthorizationStatus.Cancelled, cancelled.AuthorizationStatus);
                Assert.Equal("(487) Cancelled", cancelled.Message);
            }
        }

        [Fact]
        public async Task AJobWhileTheTerminalIsNotOpenIsRefused()
        {
            // No terminal answers on COM0, so the device opens without one.
            CreateDevice("NETS2", 0);
            using (var connection = _hwst.Connect("eftHub", out IHubProxy hub))
            {
                // The refusal reaches the client as an InvalidOperationException, and the message
                // says the terminal is not open.
                var error = await Assert.ThrowsAsync<InvalidOperationException>(() => hub.Invoke<EFTResponse>("Purchase", "NETS2", Amount(5m), "E1", ""));
                Assert.Contains("The terminal is not open", error.Message);
            }
        }
    }
}
