/*
 * Tests devices end to end through the running station's SignalR hubs and web API. Serial and
 * Dallas key devices are created through DeviceService, pointed by Load at one end of a PtyPair,
 * and loaded through clientHub, and the test then acts as the device at the other end. The
 * DirectIO test also starts a Python fiscal unit on a free port and sends it XML requests through
 * the hub. The scale test puts in a weight and expects the hub to refuse it, and the dual display
 * test posts and reads content over HTTP.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using MelriVik.NAV;
using MelriVik.NAV.HWST;
using MelriVik.NAV.Opos;
using Microsoft.AspNet.SignalR.Client;
using Newtonsoft.Json.Linq;
using Xunit;

namespace HWST.Tests
{
    /// <summary>The serial devices over a pseudo-terminal pair, the scale and its certification, the dual display.</summary>
    [Collection("HWST")]
    public class SerialAndScaleTests
    {
        private readonly HardwareStationFixture _hwst;

        public SerialAndScaleTests(HardwareStationFixture hwst) { _hwst = hwst; }

        /// <summary>Creates the device as the program does, then points it at the pseudo-terminal as a client's configuration would.</summary>
        private static async Task Load(IHubProxy hub, DeviceTypes type, string id, string portField, string port)
        {
            // The device is created first so that GetConfig has a configuration to return; the
            // JObject copy is what gets edited and sent, so the hub receives a full configuration
            // with only the port changed.
            HardwareStation.Instance.DeviceService.CreateDevice(type, id, id);
            var config = JObject.FromObject(HardwareStation.Instance.DeviceService.GetConfig(type, id));
            // The port field's name differs by type, SerialPortName for the serial device and
            // PortName for the Dallas key, which is why the caller passes it.
            config[portField] = port;
            await hub.Invoke("LoadDevice", config);
        }

        [Fact]
        public async Task SerialDeviceIsOpenedWrittenToReadFromAndClosed()
        {
            using (var pty = new PtyPair(_hwst.DataFolder, "ttySER1"))
            using (var connection = _hwst.Connect("clientHub", out IHubProxy hub))
            {
                var received = new TaskCompletionSource<string>();
                // The handler is registered before the device is loaded and opened, so early data
                // still completes the task, and TrySetResult keeps only the first event.
                hub.On<JObject, string>("serialDeviceDataEvent", (sender, data) => received.TrySetResult(data));
                await Load(hub, DeviceTypes.SerialDevice, "SER1", "SerialPortName", pty.Port);
                await hub.Invoke("OpenSerialPort", "SER1");
                await hub.Invoke("WriteToSerialPort", "SER1", "TOTAL 12.50");
                Assert.Equal("TOTAL 12.50", pty.ReadPeer(11));
                pty.WritePeer("WEIGHT 1.250\r\n");
                Assert.True(received.Task.Wait(TimeSpan.FromSeconds(10)), "no serialDeviceDataEvent");
                // The serial event carries the data as received, with its CR LF, unlike the Dallas
                // key test below, where the client gets the key without it.
                Assert.Equal("WEIGHT 1.250\r\n", received.Task.Result);
                await hub.Invoke("CloseSerialPort", "SER1");
            }
        }

        [Fact]
        public async Task FiscalControlUnitAnswersTheSerialDevicesDirectIO()
        {
            string folder = System.IO.Path.Combine(_hwst.DataFolder, "fcu");
            int port = HardwareStationFixture.FreePort();
            var unit = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("python3",
                $"{_hwst.RepositoryFile("stubs/FiscalControlUnit/fiscal_control_unit.py")} --port {port} --dir {folder}") { UseShellExecute = false, RedirectStandardOutput = true });
            try
            {
                // Reading the first output line blocks until the script prints ready, and
                // client.pfx is read from its folder only after that.
                Assert.Equal("ready", unit.StandardOutput.ReadLine());
                string pfx = Convert.ToBase64String(System.IO.File.ReadAllBytes(System.IO.Path.Combine(folder, "client.pfx")));
                string Request(string receipt) => $"<ConnectionSettings><HOST>localhost:{port}</HOST><URL>https://localhost:{port}/posconnexion</URL>" +
                    $"<Cert pwd=\"fiscal\">{pfx}</Cert><posConneXionRequest><posConnexionServiceList><posConnexionService>" +
                    $"<ServiceData>{receipt}</ServiceData></posConnexionService></posConnexionServiceList></posConneXionRequest></ConnectionSettings>";
                using (var pty = new PtyPair(_hwst.DataFolder, "ttySER2"))
                using (var connection = _hwst.Connect("clientHub", out IHubProxy hub))
                {
                    await Load(hub, DeviceTypes.SerialDevice, "SER2", "SerialPortName", pty.Port);
                    // The 1 and 0 go to DirectIO unchanged; an answer with data 1 and a
                    // ControlCode element in stringData marks an accepted receipt.
                    var answer = await hub.Invoke<JObject>("DirectIO", DeviceTypes.SerialDevice, "SER2", 1, 0, Request("R1;100.00"));
                    Assert.Equal(1, (int)answer["data"]);
                    Assert.Contains("<ControlCode>21FCBD7DA5372A08</ControlCode>", (string)answer["stringData"]);
                    // An empty ServiceData still comes back as an answer rather than an exception,
                    // with data 991 and the reason in stringData.
                    var refused = await hub.Invoke<JObject>("DirectIO", DeviceTypes.SerialDevice, "SER2", 1, 0, Request(""));
                    Assert.Equal(991, (int)refused["data"]);
                    Assert.Contains("The request has no ServiceData", (string)refused["stringData"]);
                    // Settings that are not XML are refused, and no request goes out without them.
                    await Assert.ThrowsAsync<InvalidOperationException>(() => hub.Invoke<JObject>("DirectIO", DeviceTypes.SerialDevice, "SER2", 1, 0, "<ConnectionSettings>"));
                }
            }
            finally
            {
                // Killing the unit in finally stops the Python process from outliving a failed
                // assertion.
                unit.Kill();
            }
        }

        [Fact]
        public async Task DallasKeyReadOnItsPortReachesTheClient()
        {
            using (var pty = new PtyPair(_hwst.DataFolder, "ttyDK1"))
            using (var connection = _hwst.Connect("clientHub", out IHubProxy hub))
            {
                var read = new TaskCompletionSource<string>();
                hub.On<JObject, string>("dallasKeyDataEvent", (sender, key) => read.TrySetResult(key));
                await Load(hub, DeviceTypes.DallasKey, "DK1", "PortName", pty.Port);
                await hub.Invoke("OpenDallasKeyDevice", "DK1");
                pty.WritePeer("01A2B3C4D5E6F708\r\n");
                // WhenAny with a ten-second delay bounds the wait, and Assert.Same fails if the
                // delay finished first.
                Assert.Same(read.Task, await Task.WhenAny(read.Task, Task.Delay(TimeSpan.FromSeconds(10))));
                Assert.Equal("01A2B3C4D5E6F708", read.Task.Result);
                await hub.Invoke("CloseDallasKeyDevice", "DK1");
            }
        }

        [Fact]
        public async Task ScaleReadsNoWeightWhenItsCertificationFails()
        {
            HardwareStation.Instance.DeviceService.CreateDevice(DeviceTypes.Scale, "SCALE1", "SCALE1");
            // A weight is put in for SCALE1 through the fixture, yet the hub must still refuse to
            // read it.
            _hwst.Input("SCALE1", "1.250");
            using (var connection = _hwst.Connect("scaleHub", out IHubProxy hub))
            {
                // The hub's refusal reaches the client as an InvalidOperationException whose
                // message says the scale has not been loaded.
                var error = await Assert.ThrowsAsync<InvalidOperationException>(() => hub.Invoke<int>("ReadWeight", "SCALE1"));
                Assert.Contains("has not been loaded", error.Message);
                Assert.False(await hub.Invoke<bool>("IsReady", "SCALE1"));
            }
        }

        [Fact]
        public async Task DualDisplayContentIsSetAndReadThroughTheWebApi()
        {
            HardwareStation.Instance.DeviceService.CreateDevice(DeviceTypes.DualDisplay, "DD1", "DD1");
            var http = new HttpClient();
            // The body is a JSON string literal with its quotes. A 204 reply means the content was
            // set, and the GET below returns it in the same quoted form.
            var set = await http.PostAsync(_hwst.Url + "/api/dualdisplay/DD1", new StringContent("\"<h1>Total 9.90</h1>\"", Encoding.UTF8, "application/json"));
            Assert.Equal(HttpStatusCode.NoContent, set.StatusCode);
            Assert.Equal("\"<h1>Total 9.90</h1>\"", await http.GetStringAsync(_hwst.Url + "/api/dualdisplay/DD1"));
        }
    }
}
