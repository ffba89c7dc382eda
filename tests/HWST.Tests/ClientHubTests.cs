/*
 * Checks clientHub's CheckHealth call over a SignalR connection taken from the shared HWST
 * fixture. A drawer created just before the call answers with an empty string, while an id that no
 * device has makes the call fail with an InvalidOperationException carrying the hub's "device not
 * found" text.
 */
using MelriVik.NAV.HWST;
using MelriVik.NAV.Opos;
using Microsoft.AspNet.SignalR.Client;
using Xunit;

namespace HWST.Tests
{
    /// <summary>
    /// xUnit runs tests in the same collection one after another, not in parallel, so these tests
    /// never use the shared station at the same time as the other HWST tests.
    /// </summary>
    [Collection("HWST")]
    public class ClientHubTests
    {
        private readonly HardwareStationFixture _hwst;

        public ClientHubTests(HardwareStationFixture hwst) { _hwst = hwst; }

        [Fact]
        public async System.Threading.Tasks.Task CheckHealthOfADeviceAnswersOverSignalR()
        {
            // The device is created in the HardwareStation singleton before connecting, so the hub
            // can find it under HEALTH1 when the call arrives.
            HardwareStation.Instance.DeviceService.CreateDevice(DeviceTypes.Drawer, "HEALTH1", "HEALTH1");
            using (var connection = _hwst.Connect("clientHub", out IHubProxy hub))
            {
                // An empty string is the answer the test takes as healthy; the trailing 1 is
                // passed through unchanged.
                Assert.Equal("", await hub.Invoke<string>("CheckHealth", DeviceTypes.Drawer, "HEALTH1", 1));
            }
        }

        [Fact]
        public async System.Threading.Tasks.Task CheckHealthOfAnUnknownDeviceGivesTheHubError()
        {
            using (var connection = _hwst.Connect("clientHub", out IHubProxy hub))
            {
                // No device was created under this id, so the hub's failure comes back to the
                // client as the exception awaited here.
                var error = await Assert.ThrowsAsync<System.InvalidOperationException>(() => hub.Invoke<string>("CheckHealth", DeviceTypes.Drawer, "NOSUCHDEVICE", 1));
                Assert.Contains("device not found", error.Message);
            }
        }
    }
}
