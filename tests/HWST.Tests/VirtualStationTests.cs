/*
 * Starts a virtual screen with Xvfb, runs a window program under mono on it, and waits for that
 * program's ports before starting the hardware station and waiting for it to finish loading. Test
 * classes share this fixture through IClassFixture and use X, Click and Pixels to act as the
 * operator and to inspect the screen. Tests that expect an event connect to a hub, register for
 * the event, trigger the device through the hub or a click, and wait at most ten seconds. The pin
 * pad test reaches the EFT device through VirtualStationClient instead of a hub.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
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
    /// The virtual devices window (031) as its own process on an X display of its own, and the HWST with its virtual
    /// station loaded, as the service starts it with LoadVirtualStation set. The operator's part is played with xdotool
    /// at the places where the window shows its devices.
    /// </summary>
    public class VirtualStationFixture : IDisposable
    {
        private readonly Process _xvfb;
        private readonly Process _window;

        public VirtualStationFixture()
        {
            // Xvfb picks a free display itself (a killed one leaves its socket and lock file behind) and writes its number.
            _xvfb = Process.Start(new ProcessStartInfo("Xvfb", "-displayfd 1 -screen 0 1280x1024x24") { UseShellExecute = false, RedirectStandardOutput = true });
            // The read blocks until Xvfb has chosen its display; with a colon in front, the number
            // becomes the DISPLAY value given to each X client started here.
            Display = ":" + _xvfb.StandardOutput.ReadLine();
            // The window program's path comes from the test assembly's metadata entry keyed
            // SoltaLiaHost, and First throws if that entry is missing.
            string exe = typeof(VirtualStationFixture).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "SoltaLiaHost").Value;
            Thread.Sleep(1000);
            var info = new ProcessStartInfo("mono", $"\"{exe}\"") { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(exe) };
            info.EnvironmentVariables["DISPLAY"] = Display;
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            _window = Process.Start(info);
            // Range(8711, 9) yields ports 8711 to 8719, and the station is started only once each
            // of them accepts a connection.
            foreach (int port in Enumerable.Range(8711, 9))
                WaitForPort(port);

            HardwareStation.Instance.Start(true);
            // The loop polls every half second while LoadingStatus stays Started and gives up
            // after 120 polls, about a minute, without failing if loading is still running.
            for (int i = 0; i < 120 && HardwareStation.Instance.DeviceService.LoadingStatus == LoadingStatus.Started; i++)
                Thread.Sleep(500);
        }

        public string Display { get; }

        private static void WaitForPort(int port)
        {
            for (int i = 0; i < 120; i++)
            {
                // A successful connect is closed at once by the using and ends the wait; a refused
                // one is retried every half second, 120 times, before the TimeoutException.
                try { using (new TcpClient("localhost", port)) return; }
                catch (SocketException) { Thread.Sleep(500); }
            }
            throw new TimeoutException("The virtual devices window serves nothing on " + port);
        }

        public string X(string tool, string arguments)
        {
            // Running the command through bash lets pipes and redirections in the arguments work,
            // as Pixels needs, and DISPLAY points each tool at the fixture's screen.
            var info = new ProcessStartInfo("bash", $"-c \"{tool} {arguments}\"") { UseShellExecute = false, RedirectStandardOutput = true };
            info.EnvironmentVariables["DISPLAY"] = Display;
            using (var process = Process.Start(info))
            {
                // Standard output is read to its end before WaitForExit, so a tool that writes a
                // lot of output cannot stall on a full pipe.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        /// <summary>Clicks at a place of the window, then types what is given.</summary>
        public void Click(int x, int y, string text = null)
        {
            X("xdotool", $"mousemove {x} {y} sleep 0.2 click 1");
            if (text != null)
                X("xdotool", $"key ctrl+a type '{text}'");
            Thread.Sleep(300);
        }

        /// <summary>How many pixels of the screen's rectangle differ from the colour given.</summary>
        public int Pixels(int left, int top, int right, int bottom, byte red, byte green, byte blue)
        {
            string file = Path.GetTempFileName();
            // xwd dumps the whole root window and xwdtopnm turns it into a binary PPM in a
            // temporary file.
            X("xwd", $"-root -silent | xwdtopnm 2>/dev/null > {file}");
            byte[] image = File.ReadAllBytes(file);
            File.Delete(file);
            // The header of a binary PPM: P6, width, height and the largest value, each followed by white space.
            int position = 0, width = 0;
            // Each header field is read up to the next white-space byte and that one byte is
            // skipped. Only field 1, the width, is kept, and after the fourth field position marks
            // the first pixel byte.
            for (int field = 0; field < 4; field++)
            {
                int start = position;
                while (!char.IsWhiteSpace((char)image[position])) position++;
                if (field == 1) width = int.Parse(System.Text.Encoding.ASCII.GetString(image, start, position - start));
                position++;
            }
            int count = 0;
            for (int y = top; y < bottom; y++)
                for (int x = left; x < right; x++)
                {
                    // Pixels are three bytes, red, green and blue, stored row after row; at width
                    // 1280 the pixel at x 10, y 2 starts (2 × 1280 + 10) × 3 = 7710 bytes after
                    // the header.
                    int pixel = position + (y * width + x) * 3;
                    if (image[pixel] != red || image[pixel + 1] != green || image[pixel + 2] != blue) count++;
                }
            return count;
        }

        public void Dispose()
        {
            // The station leaves virtual mode before the window it talks to is killed, and the
            // window goes before the X server it draws on.
            HardwareStation.Instance.DeviceService.SetVirtual(false);
            _window.Kill();
            _window.WaitForExit();
            _xvfb.Kill();
        }
    }

    /// <summary>The virtual devices through the HWST's clientHub and scaleHub, and the virtual EFT through 032's client.</summary>
    [Collection("HWST")]
    public class VirtualStationTests : IClassFixture<VirtualStationFixture>
    {
        private readonly HardwareStationFixture _hwst;
        private readonly VirtualStationFixture _window;

        public VirtualStationTests(HardwareStationFixture hwst, VirtualStationFixture window) { _hwst = hwst; _window = window; }

        /// <summary>
        /// WhenAny returns whichever task finished, so comparing it with received.Task tells an
        /// event from the ten-second timeout.
        /// </summary>
        private static async Task<T> Within<T>(TaskCompletionSource<T> received, string what)
        {
            var done = await Task.WhenAny(received.Task, Task.Delay(TimeSpan.FromSeconds(10)));
            Assert.True(done == received.Task, "no " + what + " reached the client");
            return received.Task.Result;
        }

        [Fact]
        public async Task WindowServesItsDevicesToTheHWST()
        {
            // xdotool prints the IDs of matching windows, so non-empty output means the window is
            // on the display.
            Assert.NotEmpty(_window.X("xdotool", "search --name 'LS Central Virtual Devices Host'").Trim());
            using (var connection = _hwst.Connect("clientHub", out IHubProxy hub))
            {
                foreach (var device in new[] { (DeviceTypes.Drawer, "VIRTUAL_CD1"), (DeviceTypes.LineDisplay, "VIRTUAL_LD1"), (DeviceTypes.Printer, "VIRTUAL_P1"),
                    (DeviceTypes.Scanner, "VIRTUAL_SC1"), (DeviceTypes.DallasKey, "VIRTUAL_DK1"), (DeviceTypes.MSR, "VIRTUAL_MSR1"), (DeviceTypes.KeyLock, "VIRTUAL_AUTH1") })
                    Assert.Equal("", await hub.Invoke<string>("CheckHealth", device.Item1, device.Item2, 1));
            }
        }

        [Fact]
        public async Task DrawerOpensAndTheOperatorClosesIt()
        {
            using (var connection = _hwst.Connect("clientHub", out IHubProxy hub))
            {
                var closed = new TaskCompletionSource<int>();
                // Only a status event whose KeyPosition is 0 completes the task; any other
                // KeyPosition is ignored.
                hub.On<JObject, JObject>("drawerStatusUpdateEvent", (sender, args) => { if ((int)args["KeyPosition"] == 0) closed.TrySetResult(0); });
                await hub.Invoke("OpenDrawer", "VIRTUAL_CD1");
                Assert.True(await hub.Invoke<bool>("IsDrawerOpened", "VIRTUAL_CD1"));
                // The click plays the operator closing the drawer in the window.
                _window.Click(127, 95);
                await Within(closed, "drawer closing");
                Assert.False(await hub.Invoke<bool>("IsDrawerOpened", "VIRTUAL_CD1"));
            }
        }

        [Fact]
        public async Task LineDisplayShowsTheText()
        {
            using (var connection = _hwst.Connect("clientHub", out IHubProxy hub))
            {
                await hub.Invoke("ClearText", "VIRTUAL_LD1");
                Thread.Sleep(500);
                // Zero pixels that differ from black means the display area is blank; after
                // DisplayText, at least one must differ.
                Assert.Equal(0, _window.Pixels(245, 46, 430, 106, 0, 0, 0));
                await hub.Invoke("DisplayText", "VIRTUAL_LD1", "Milk 1.25");
                Thread.Sleep(500);
                Assert.True(_window.Pixels(245, 46, 430, 106, 0, 0, 0) > 0);
            }
        }

        [Fact]
        public async Task ReceiptIsPrintedInTheWindow()
        {
            using (var connection = _hwst.Connect("clientHub", out IHubProxy hub))
            {
                Assert.Equal(0, _window.Pixels(33, 186, 390, 565, 255, 255, 255));
                Assert.True(await hub.Invoke<bool>("PrintTest", "VIRTUAL_P1"));
                // The receipt station shows its last line; scrolled back up, the receipt is seen.
                for (int i = 0; i < 3; i++)
                    _window.Click(403, 191);
                // The three clicks scroll the receipt back up, and more than 1000 non-white pixels
                // in the area are taken as the printed receipt.
                Assert.True(_window.Pixels(33, 186, 390, 565, 255, 255, 255) > 1000);
            }
        }

        /// <summary>Enables the device through clientHub, plays the operator's part in the window and waits for the event at the client.</summary>
        private async Task<JToken> EnteredInTheWindow(string enable, string deviceID, string hubEvent, Action operator_)
        {
            using (var connection = _hwst.Connect("clientHub", out IHubProxy hub))
            {
                var received = new TaskCompletionSource<JToken>();
                // The handler is in place before the device is enabled, so input from the operator
                // cannot raise the event before anyone listens.
                hub.On<JObject, JToken>(hubEvent, (sender, args) => received.TrySetResult(args));
                await hub.Invoke(enable, deviceID);
                operator_();
                return await Within(received, hubEvent);
            }
        }

        [Fact]
        public async Task ScanEnteredInTheWindowReachesTheClient()
        {
            var scan = await EnteredInTheWindow("EnableScan", "VIRTUAL_SC1", "scannerDataEvent", () =>
            {
                // The first click focuses the scan field and types the code, and the second click,
                // lower at the same x, makes the window raise the scan.
                _window.Click(760, 52, "5701234567892");
                _window.Click(760, 95);
            });
            Assert.Equal("5701234567892", (string)scan["ScanData"]);
        }

        [Fact]
        public async Task SwipeEnteredInTheWindowReachesTheClient()
        {
            // A client that used the reader before: the swipe goes to the one that enabled it.
            using (var earlier = _hwst.Connect("clientHub", out IHubProxy other))
                await other.Invoke<string>("CheckHealth", DeviceTypes.MSR, "VIRTUAL_MSR1", 1);
            var swipe = await EnteredInTheWindow("EnableSwipe", "VIRTUAL_MSR1", "msrDataEvent", () =>
            {
                // Track one and track two are typed into their fields and the third click sends
                // the swipe; only track two is checked at the client.
                _window.Click(338, 622, "%B4111111111111111^CARD/TEST^2512?");
                _window.Click(338, 644, ";4111111111111111=2512?");
                _window.Click(338, 692);
            });
            Assert.Equal(";4111111111111111=2512?", (string)swipe["TrackTwoData"]);
        }

        [Fact]
        public async Task DallasKeyEnteredInTheWindowReachesTheClient()
        {
            var key = await EnteredInTheWindow("OpenDallasKeyDevice", "VIRTUAL_DK1", "dallasKeyDataEvent", () =>
            {
                _window.Click(127, 622, "0A1B2C3D");
                _window.Click(127, 666);
            });
            // The Dallas key event carries the key itself as a string, not an object with fields.
            Assert.Equal("0A1B2C3D", (string)key);
        }

        [Fact]
        public async Task KeyTurnedInTheWindowReachesTheClient()
        {
            var turn = await EnteredInTheWindow("OpenKeylock", "VIRTUAL_AUTH1", "keyLockDataEvent", () =>
            {
                // The two clicks turn the key in the window, and the event must report KeyPosition
                // 3.
                _window.Click(549, 623);
                _window.Click(485, 673);
            });
            Assert.Equal(3, (int)turn["KeyPosition"]);
        }

        [Fact]
        public async Task CertifiedScaleRefusesTheVirtualScale()
        {
            using (var connection = _hwst.Connect("scaleHub", out IHubProxy hub))
            {
                // A weight of 1250 is typed into the window's scale field, yet ReadWeight is still
                // refused.
                _window.Click(543, 100, "1250");
                var error = await Assert.ThrowsAsync<InvalidOperationException>(() => hub.Invoke<int>("ReadWeight", "VIRTUAL_SCALE1"));
                Assert.Contains("has not been loaded", error.Message);
            }
        }
    }

    /// <summary>The virtual EFT's pin pad through 032's client, in a window of its own: the open pin pad covers the window's devices.</summary>
    [Collection("HWST")]
    public class VirtualPinPadTests : IClassFixture<VirtualStationFixture>
    {
        private readonly VirtualStationFixture _window;

        public VirtualPinPadTests(VirtualStationFixture window) { _window = window; }

        [Fact]
        public void VirtualPinPadTakesAPayment()
        {
            // The EFT device comes from VirtualStationClient rather than a hub and is used through
            // IPay.
            var eft = (IPay)new VirtualStationClient().GetDevice(DeviceTypes.EFT, "VIRTUAL_EFT1");
            var amount = new AmountBreakdown { TotalAmount = 12.5m, CurrencyCode = "ISK" };
            // While the pin pad window is closed, a purchase returns at once with this message.
            Assert.Equal("Virtual Pinpad not active", eft.Purchase(amount, "T1").Message);

            // The pin pad opens over the window at 44,44, a second window named as the button that opens it; as an
            // operator, the test accepts once it shows the amount (at 54,79), since the pin pad takes no answer before.
            _window.Click(776, 649);
            // The pin pad counts as open once xdotool lists two or more windows with that name,
            // polled every 200 ms for up to ten seconds.
            for (int i = 0; i < 50 && _window.X("xdotool", "search --name 'Virtual PinPad'").Trim().Split('\n').Length < 2; i++)
                Thread.Sleep(200);
            // Purchase runs on its own task because it blocks until the operator answers in the
            // pin pad.
            var purchase = Task.Run(() => eft.Purchase(amount, "T2"));
            // The wait ends once any pixel of the amount area differs from the colour 236, 233,
            // 216, again for at most ten seconds.
            for (int i = 0; i < 50 && _window.Pixels(54, 79, 334, 109, 236, 233, 216) == 0; i++)
                Thread.Sleep(200);
            _window.Click(121, 209);
            Assert.True(purchase.Wait(TimeSpan.FromSeconds(10)));
            Assert.Equal(AuthorizationStatus.Completed, purchase.Result.AuthorizationStatus);
            Assert.Equal("T2-123", purchase.Result.TransactionId);
            // Index 21 of the customer receipt must carry the amount of 12.5m, and
            // GetLastTransaction must return the same transaction ID.
            Assert.Equal("Amount: 12.5", purchase.Result.CustomerReceipt[21]);
            Assert.Equal("T2-123", eft.GetLastTransaction().TransactionId);
        }
    }
}
