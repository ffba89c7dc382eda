/*
 * Drives the plug-in through the hardware station's EFT device layer instead of calling it. Each
 * test instance starts a Python terminal script on a free port and waits for its "ready" line, and
 * Dispose kills it. CreateDevice registers a device, overwrites its MainPort setting with the
 * script's port and reloads it. Tests then use three SignalR hubs, ManagementHub, eftHub and
 * HardwareHub, which take the same operations with different argument shapes.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using MelriVik.NAV;
using MelriVik.NAV.HWST;
using MelriVik.NAV.Opos;
using MelriVik.NAV.Opos.Objects;
using Microsoft.AspNet.SignalR.Client;
using Newtonsoft.Json.Linq;
using Xunit;
using Accessory = global::MelveDex.Domain.ExternalAccessoryManagement.ExternalAccessoryType;

namespace HWST.Tests
{
    /// <summary>
    /// Payments through the EFT device over the payment framework (027) with the LanleNia Standard plug-in (004), against
    /// its stand-in terminal: purchases over 1000.00 are declined.
    /// </summary>
    [Collection("HWST")]
    public class PluginTests : IDisposable
    {
        private const string MelveDexDll = @"\MelriVik\LSHardwareStation\Devices\MelveDex\MelveDex.dll";
        /// <summary>
        /// Passed to CreateEFTDevice as the device's payment provider number.
        /// </summary>
        private const int LanleNia = 27;
        private readonly HardwareStationFixture _hwst;
        private readonly Process _terminal;
        /// <summary>
        /// Field initializers run before the constructor body, so the port is ready for the
        /// script's arguments.
        /// </summary>
        private readonly int _port = HardwareStationFixture.FreePort();

        public PluginTests(HardwareStationFixture hwst)
        {
            _hwst = hwst;
            _terminal = Process.Start(new ProcessStartInfo("python3", $"{hwst.RepositoryFile("stubs/LanleNiaTerminal/lanlenia_terminal.py")} --port {_port}")
            { UseShellExecute = false, RedirectStandardOutput = true });
            Assert.Equal("ready", _terminal.StandardOutput.ReadLine());
        }

        public void Dispose() => _terminal.Kill();

        /// <summary>The EFT device as the management portal creates it, its terminal's port set in its settings.</summary>
        private void CreateDevice(string id)
        {
            HardwareStation.Instance.DeviceService.CreateEFTDevice(id, EFTConfig.EFTType.MelveDex, MelveDexDll, "MelriVik.NAV.Opos.MelveDex", LanleNia);
            var config = (EFTConfig)HardwareStation.Instance.DeviceService.GetConfig(DeviceTypes.EFT, id);
            // Single throws unless exactly one setting is keyed MainPort; the value is changed on
            // the fetched config object in place.
            config.Settings.Single(s => s.Key == "MainPort").Value = _port;
            // The device is reloaded from the edited config so the new port is used.
            HardwareStation.Instance.DeviceService.ReloadDevice(config);
        }

        private static AmountBreakdown Amount(decimal total) => new AmountBreakdown { TotalAmount = total, CurrencyCode = "EUR" };

        /// <summary>
        /// Each accessory type that the factory makes a plug-in for makes an EFT device through the management hub, as
        /// the portal does: the device starts its plug-in, whose EFT must be a terminal (IPED) to 027. The devices are
        /// not opened, so no terminal at a default address is reached.
        /// </summary>
        [Fact]
        public async Task EveryPluginOfTheFactoryMakesAnEFTDevice()
        {
            var factory = new global::MelveDex.Factory.Standard2.PluginFactory();
            // A type counts as made when the factory returns a non-null object; EAException means
            // no plug-in, and any other exception fails the test.
            bool Made(Accessory type)
            {
                try { return factory.GetEAM(type, "PROBE") != null; }
                catch (global::MelveDex.Domain.ExternalAccessoryManagement.EAException) { return false; }
            }
            // Enum.GetValues repeats a value that has several names, so Distinct probes and
            // creates each value once.
            var types = Enum.GetValues(typeof(Accessory)).Cast<Accessory>().Distinct().Where(Made).ToList();
            Assert.Contains(Accessory.IxdaraNet, types);
            Assert.Contains(Accessory.SytaRen, types);
            using (var connection = _hwst.Connect("ManagementHub", out IHubProxy hub))
            {
                foreach (var type in types)
                {
                    // Ids are built from the distinct numeric values, so no two devices collide.
                    var id = "EVERY" + (int)type;
                    await hub.Invoke("CreateEFTDevice", id, EFTConfig.EFTType.MelveDex, MelveDexDll, "MelriVik.NAV.Opos.MelveDex", (int)type);
                    var config = await hub.Invoke<JObject>("GetDeviceConfig", DeviceTypes.EFT, id);
                    // The config is read back as JSON; its PaymentProvider must equal the type
                    // number passed in.
                    Assert.Equal((int)type, (int)config["PaymentProvider"]);
                    Assert.NotEmpty(config["Settings"]);
                    // Each device is deleted so none stays registered in the shared station.
                    await hub.Invoke("DeleteDevice", DeviceTypes.EFT, id);
                }
            }
        }

        [Fact]
        public async Task PurchaseRefundVoidAndDeclineGoThroughThePlugin()
        {
            CreateDevice("LANLENIA1");
            var progress = new System.Collections.Concurrent.ConcurrentBag<string>();
            using (var connection = _hwst.Connect("eftHub", out IHubProxy hub))
            {
                // Event payloads are stored as strings in a concurrent bag, since SignalR can run
                // handlers off the test thread.
                hub.On<Newtonsoft.Json.Linq.JObject, Newtonsoft.Json.Linq.JObject>("eftDataEvent", (sender, e) => progress.Add(e.ToString()));
                var purchase = await hub.Invoke<EFTResponse>("Purchase", "LANLENIA1", Amount(42.50m), "P1", "");
                Assert.Equal(AuthorizationStatus.Approved, purchase.AuthorizationStatus);
                Assert.Equal(42.50m, purchase.AmountBreakdown.TotalAmount);
                // The exact id holds because this is the first purchase sent to this test's
                // freshly started script.
                Assert.Equal("A00001", purchase.TransactionId);

                var declined = await hub.Invoke<EFTResponse>("Purchase", "LANLENIA1", Amount(1500m), "P2", "");
                Assert.Equal(AuthorizationStatus.Declined, declined.AuthorizationStatus);

                // Refund takes a tender type between the amount and the POS id, unlike Purchase.
                var refund = await hub.Invoke<EFTResponse>("Refund", "LANLENIA1", Amount(10m), TenderType.Credit, "P3", "", "");
                Assert.Equal(AuthorizationStatus.Approved, refund.AuthorizationStatus);

                // The void names the approved purchase by the TransactionId it returned.
                var voided = await hub.Invoke<EFTResponse>("Void", "LANLENIA1", Amount(42.50m), TenderType.Credit, "P4", purchase.TransactionId, "");
                Assert.Equal(AuthorizationStatus.Approved, voided.AuthorizationStatus);

                // At least one progress event reported waiting for the terminal.
                Assert.Contains(progress, p => p.Contains("Waiting for response"));

                var z = await hub.Invoke<ReportResponse>("GetZReport", "LANLENIA1");
                // Lines is keyed, so its Values are searched for exact "code:value" lines.
                Assert.Contains(z.Receipt.Lines.Values, l => l.Line == "501:3");
                Assert.Contains(z.Receipt.Lines.Values, l => l.Line == "502:-1000");
                Assert.Contains(z.Receipt.Lines.Values, l => l.Line == "402:BATCH CLOSED");
            }
        }

        [Fact]
        public async Task SessionPurchaseThroughTheHardwareHub()
        {
            CreateDevice("LANLENIA2");
            using (var connection = _hwst.Connect("HardwareHub", out IHubProxy hub))
            {
                // Every request uses the same device, client and transaction id; non-payment calls
                // pass a zero amount.
                EFTTransactionRequest Request(decimal amount) => new EFTTransactionRequest
                {
                    DeviceID = "LANLENIA2", ClientID = "POS9", TransactionId = "H1", AmountBreakdown = Amount(amount), ManualSessionControl = true
                };
                // The plug-in has no sessions of its own: the device says so, and the session of the HWST holds.
                var session = await hub.Invoke<EFTTransactionResponse>("StartSession", Request(0));
                // The session is reported NotSupported, yet the purchase below still goes through.
                Assert.Equal(SessionResponse.NotSupported, session.SessionResponse);
                var purchase = await hub.Invoke<EFTTransactionResponse>("Purchase", Request(19.90m));
                Assert.Equal(AuthorizationStatus.Approved, purchase.AuthorizationStatus);
                Assert.Equal(19.90m, purchase.AmountBreakdown.TotalAmount);
                var last = await hub.Invoke<EFTTransactionResponse>("GetLastTransaction", Request(0));
                // The last transaction has the purchase's EFT id.
                Assert.Equal(purchase.IDs.EFTTransactionId, last.IDs.EFTTransactionId);
                await hub.Invoke<EFTTransactionResponse>("FinishSession", Request(0));
            }
        }
    }
}
