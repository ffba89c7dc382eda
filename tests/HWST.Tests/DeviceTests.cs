/*
 * Drives each kind of device through clientHub on a SignalR connection from the shared fixture.
 * Each test first creates a device configuration in the HardwareStation singleton, then connects
 * and invokes hub methods. It then either reads what the device shows through the fixture's
 * Output, or feeds the device input through the fixture's Input and awaits the matching event on
 * the client. Events are caught by a TaskCompletionSource completed in the hub handler, and Within
 * gives each event ten seconds. Every test uses an id of its own, so no two tests create or drive
 * the same device in the shared station.
 */
using System;
using System.Threading.Tasks;
using MelriVik.NAV;
using MelriVik.NAV.HWST;
using MelriVik.NAV.Opos;
using Microsoft.AspNet.SignalR.Client;
using Newtonsoft.Json.Linq;
using Xunit;

namespace HWST.Tests
{
    /// <summary>The devices through clientHub, loaded from the configurations that the program makes, over the OPOS stand-ins.</summary>
    [Collection("HWST")]
    public class DeviceTests
    {
        private readonly HardwareStationFixture _hwst;

        public DeviceTests(HardwareStationFixture hwst) { _hwst = hwst; }

        /// <summary>
        /// Passes the one id as both string arguments of CreateDevice, so each test names its
        /// device by a single string.
        /// </summary>
        private static void Create(DeviceTypes type, string id) => HardwareStation.Instance.DeviceService.CreateDevice(type, id, id);

        /// <summary>
        /// Races the awaited event against a ten-second delay; if the delay finishes first, the
        /// assertion fails with a message instead of the test hanging.
        /// </summary>
        private static async Task<T> Within<T>(TaskCompletionSource<T> received)
        {
            var done = await Task.WhenAny(received.Task, Task.Delay(TimeSpan.FromSeconds(10)));
            Assert.True(done == received.Task, "no event reached the client");
            // Result is read only after the race shows the task has completed, so it does not
            // block.
            return received.Task.Result;
        }

        [Fact]
        public async Task DeviceIsReloadedFromTheConfigurationAClientSends()
        {
            Create(DeviceTypes.Drawer, "LOADDRW");
            // The using block disposes the connection when the test ends; the hub proxy comes out
            // through the out argument.
            using (var connection = _hwst.Connect("clientHub", out IHubProxy hub))
            {
                // The stored configuration is turned into a JObject so one property can be changed
                // and the whole configuration sent back through LoadDevice.
                var config = JObject.FromObject(HardwareStation.Instance.DeviceService.GetConfig(DeviceTypes.Drawer, "LOADDRW"));
                config["DrawerStatus"] = "Invert";
                await hub.Invoke("LoadDevice", config);
                // The configuration is read again from the device service, not from the hub, to
                // show that LoadDevice replaced the stored one with the enum parsed from the
                // string "Invert".
                Assert.Equal(DrawerStatusEnum.Invert, ((DrawerConfig)HardwareStation.Instance.DeviceService.GetConfig(DeviceTypes.Drawer, "LOADDRW")).DrawerStatus);
                // An inverted drawer reports the sensor the other way round: closed reads as open.
                Assert.True(await hub.Invoke<bool>("IsDrawerOpened", "LOADDRW"));
            }
        }

        [Fact]
        public async Task DrawerOpensAndIsWaitedForUntilClosed()
        {
            Create(DeviceTypes.Drawer, "DRW1");
            using (var connection = _hwst.Connect("clientHub", out IHubProxy hub))
            {
                var opened = new TaskCompletionSource<int>();
                // The handler is registered before OpenDrawer so the event cannot arrive unheard,
                // and TrySetResult lets any later events pass without throwing.
                hub.On<JObject, JObject>("drawerStatusUpdateEvent", (sender, args) => opened.TrySetResult((int)args["KeyPosition"]));
                Assert.False(await hub.Invoke<bool>("IsDrawerOpened", "DRW1"));
                await hub.Invoke("OpenDrawer", "DRW1");
                // After OpenDrawer, the event's KeyPosition must be 1 within ten seconds.
                Assert.Equal(1, await Within(opened));
                Assert.True(await hub.Invoke<bool>("IsDrawerOpened", "DRW1"));
                // The call is started but not awaited, so it stays pending while the drawer is
                // open.
                var waiting = hub.Invoke("WaitForDrawerToClose", "DRW1");
                await Task.Delay(300);
                // Still pending after 300 ms shows that the call waits for the drawer instead of
                // returning at once.
                Assert.False(waiting.IsCompleted);
                // Closing the drawer through the fixture's input is what lets the pending call
                // finish.
                _hwst.Input("DRW1", "close");
                await waiting;
                Assert.False(await hub.Invoke<bool>("IsDrawerOpened", "DRW1"));
            }
        }

        [Fact]
        public async Task LineDisplayShowsAndClearsText()
        {
            Create(DeviceTypes.LineDisplay, "LD1");
            using (var connection = _hwst.Connect("clientHub", out IHubProxy hub))
            {
                await hub.Invoke("DisplayText", "LD1", "Milk 1.25");
                // Only the start of the output is checked, because the display's output may be
                // longer than the text.
                Assert.StartsWith("Milk 1.25", _hwst.Output("LD1"));
                await hub.Invoke("DisplayTextAt", "LD1", "Total 3.75", 1, 0, 0);
                // The text placed with 1 as the first position argument is found on the second
                // line (index 1) of the output, trimmed of its padding.
                Assert.Equal("Total 3.75", _hwst.Output("LD1").Split('\n')[1].Trim());
                await hub.Invoke("ClearText", "LD1");
                // After ClearText, the output holds nothing but whitespace.
                Assert.Equal("", _hwst.Output("LD1").Trim());
            }
        }

        [Fact]
        public async Task ScannedLabelReachesTheClient()
        {
            Create(DeviceTypes.Scanner, "SC1");
            using (var connection = _hwst.Connect("clientHub", out IHubProxy hub))
            {
                var scanned = new TaskCompletionSource<JObject>();
                hub.On<JObject, JObject>("scannerDataEvent", (sender, args) => scanned.TrySetResult(args));
                // Scanning is enabled before the fixture feeds in the label, and the handler is
                // already set up to catch the event.
                await hub.Invoke("EnableScan", "SC1");
                _hwst.Input("SC1", "5701234567892");
                var scan = await Within(scanned);
                Assert.Equal("5701234567892", (string)scan["ScanData"]);
                Assert.Equal(104, (int)scan["ScanDataType"]);
            }
        }

        [Fact]
        public async Task SwipedCardReachesTheClient()
        {
            Create(DeviceTypes.MSR, "MSR1");
            using (var connection = _hwst.Connect("clientHub", out IHubProxy hub))
            {
                var swiped = new TaskCompletionSource<JObject>();
                hub.On<JObject, JObject>("msrDataEvent", (sender, args) => swiped.TrySetResult(args));
                await hub.Invoke("EnableSwipe", "MSR1");
                // The swipe input holds two tracks separated by '|'; the event's TrackTwoData must
                // equal exactly the part after the bar.
                _hwst.Input("MSR1", "%B4111111111111111^DOE/JOHN^2912101?|;4111111111111111=2912101?");
                var card = await Within(swiped);
                Assert.Equal(";4111111111111111=2912101?", (string)card["TrackTwoData"]);
            }
        }

        [Fact]
        public async Task KeyLockPositionReachesTheClient()
        {
            Create(DeviceTypes.KeyLock, "KL1");
            using (var connection = _hwst.Connect("clientHub", out IHubProxy hub))
            {
                var turned = new TaskCompletionSource<JObject>();
                hub.On<JObject, JObject>("keyLockDataEvent", (sender, args) => turned.TrySetResult(args));
                await hub.Invoke("OpenKeylock", "KL1");
                // The position is fed in as the text "3" and must come back in the event as the
                // integer KeyPosition 3.
                _hwst.Input("KL1", "3");
                Assert.Equal(3, (int)(await Within(turned))["KeyPosition"]);
            }
        }

        [Fact]
        public async Task DeviceWithoutConfigurationGivesTheCodesError()
        {
            // No device is created under NODRAWER, so it has no configuration for OpenDrawer to
            // find.
            using (var connection = _hwst.Connect("clientHub", out IHubProxy hub))
            {
                var error = await Assert.ThrowsAsync<InvalidOperationException>(() => hub.Invoke("OpenDrawer", "NODRAWER"));
                // The failure carries the same "device not found" text as the health check of an
                // unknown device.
                Assert.Contains("device not found", error.Message);
            }
        }
    }
}
