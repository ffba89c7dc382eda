/*
 * Exercises the hardware station's management hub over a SignalR hub proxy. It creates, lists,
 * reconfigures, steps through a lifecycle and deletes devices; it writes and reads back the server
 * configuration; it creates a forecourt configuration and reads the log and system lists. Each
 * test opens its own connection from the shared fixture. Each checks results both through the
 * hub's return values and through the XML files that the station writes under the fixture's data
 * folder.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using MelriVik.NAV;
using MelriVik.NAV.HWST;
using MelriVik.NAV.Opos;
using Microsoft.AspNet.SignalR.Client;
using Newtonsoft.Json.Linq;
using Xunit;

namespace HWST.Tests
{
    /// <summary>
    /// Every class in the "HWST" collection shares one HardwareStationFixture, and xUnit runs the
    /// classes of one collection one after another, not in parallel, so device files and server
    /// settings written here stay visible to later tests.
    /// </summary>
    [Collection("HWST")]
    public class ManagementHubTests
    {
        private readonly HardwareStationFixture _hwst;

        public ManagementHubTests(HardwareStationFixture hwst) { _hwst = hwst; }

        /// <summary>
        /// Device configurations are files in the data folder's "devices" subfolder. The name is
        /// OPOS_, the device type, _ and the upper-cased id: creating "mgmt1" as a CashDrawer
        /// yields OPOS_DRAWER_MGMT1.xml.
        /// </summary>
        private string DeviceFile(string name) => Path.Combine(_hwst.DataFolder, "devices", name);

        [Fact]
        public async Task CreatedDeviceIsListedAndItsConfigurationReadBack()
        {
            using (var connection = _hwst.Connect("ManagementHub", out IHubProxy hub))
            {
                // The id is passed in lower case, but the file name, the device list and every
                // later lookup use "MGMT1".
                await hub.Invoke("CreateDevice", "mgmt1", "Drawer One", "CashDrawer", false);
                Assert.True(File.Exists(DeviceFile("OPOS_DRAWER_MGMT1.xml")));

                var list = await hub.Invoke<List<JObject>>("GetDeviceList");
                Assert.Contains(list, d => (string)d["ID"] == "MGMT1");
                var info = await hub.Invoke<JObject>("GetDeviceInformation", "MGMT1");
                Assert.Equal("Drawer One", (string)info["Name"]);
                Assert.True(await hub.Invoke<bool>("DeviceConfigExists", DeviceTypes.Drawer, "MGMT1"));

                // The configuration comes back as a loose JObject, so the test can change one
                // field and send the whole object back, leaving all other fields as the station
                // returned them.
                var config = await hub.Invoke<JObject>("GetDeviceConfig", DeviceTypes.Drawer, "MGMT1");
                Assert.Equal("Drawer One", (string)config["DeviceName"]);
                Assert.False((bool)config["ShareDevice"]);
                config["ShareDevice"] = true;
                await hub.Invoke("SetDeviceConfig", config);
                var again = await hub.Invoke<JObject>("GetDeviceConfig", DeviceTypes.Drawer, "MGMT1");
                Assert.True((bool)again["ShareDevice"]);
                // Reading the file proves that SetDeviceConfig persisted the change to disk as
                // well as holding it in memory.
                Assert.Contains("<ShareDevice>true</ShareDevice>", File.ReadAllText(DeviceFile("OPOS_DRAWER_MGMT1.xml")));
            }
        }

        [Fact]
        public async Task ServerConfigurationIsWrittenAndReadBack()
        {
            using (var connection = _hwst.Connect("ManagementHub", out IHubProxy hub))
            {
                var config = await hub.Invoke<JObject>("GetServerConfig");
                // The fixture's configuration sets port 8082.
                Assert.Equal(8082, (int)config["HardwareStationPort"]);
                config["MaxLogFilesToKeep"] = 12;
                config["IPBlacklist"] = "203.0.113.7";
                // MaxLogFilesToKeep and IPBlacklist keep these values for any later test sharing
                // the fixture.
                await hub.Invoke("SetServerConfig", config);
                var again = await hub.Invoke<JObject>("GetServerConfig");
                Assert.Equal(12, (int)again["MaxLogFilesToKeep"]);
                Assert.Equal("203.0.113.7", (string)again["IPBlacklist"]);
                Assert.Contains("203.0.113.7", File.ReadAllText(Path.Combine(_hwst.DataFolder, "serverconfig.xml")));
            }
        }

        [Fact]
        public async Task DeviceIsOpenedClaimedEnabledDisabledReleasedClosedAndDeleted()
        {
            using (var connection = _hwst.Connect("ManagementHub", out IHubProxy hub))
            {
                await hub.Invoke("CreateDevice", "LIFE1", "LIFE1", "LineDisplay", false);
                // One hub method per lifecycle step, each called with the same type and id, in the
                // order open, claim, enable, then the reverse to close.
                foreach (var step in new[] { "OpenDevice", "ClaimDevice", "EnableDevice", "DisableDevice", "ReleaseDevice", "CloseDevice" })
                    await hub.Invoke(step, DeviceTypes.LineDisplay, "LIFE1");
                // Deleting removes both the configuration file and the device's entry in
                // GetDeviceList, as the two assertions check.
                await hub.Invoke("DeleteDevice", DeviceTypes.LineDisplay, "LIFE1");
                Assert.False(File.Exists(DeviceFile("OPOS_LINEDISPLAY_LIFE1.xml")));
                Assert.DoesNotContain(await hub.Invoke<List<JObject>>("GetDeviceList"), d => (string)d["ID"] == "LIFE1");
            }
        }

        [Fact]
        public async Task ForecourtConfigurationIsCreatedAndAnEFTDeviceNeedsItsImplementation()
        {
            using (var connection = _hwst.Connect("ManagementHub", out IHubProxy hub))
            {
                await hub.Invoke("CreateForecourtDevice", "FC1");
                Assert.True(File.Exists(DeviceFile("OPOS_FORECOURT_FC1.xml")));
                // ReloadDevices returns the freshly loaded device list, which must already include
                // the new forecourt.
                var reloaded = await hub.Invoke<List<JObject>>("ReloadDevices");
                Assert.Contains(reloaded, d => (string)d["ID"] == "FC1");
                // A Custom EFT type with an empty implementation DLL and type name makes the hub
                // call fail. The client reports it as InvalidOperationException carrying exactly
                // the server's message.
                var error = await Assert.ThrowsAsync<System.InvalidOperationException>(() => hub.Invoke("CreateEFTDevice", "eft1", EFTConfig.EFTType.Custom, "", "", 0));
                Assert.Equal("Implementation DLL and type name must not be empty", error.Message);
            }
        }

        [Fact]
        public async Task LogAndSystemListsAreRead()
        {
            using (var connection = _hwst.Connect("ManagementHub", out IHubProxy hub))
            {
                Assert.Contains("Logger successfully initialized.", await hub.Invoke<string>("GetLog"));
                // The lists depend on the machine running the tests, so only a non-null answer is
                // required.
                Assert.NotNull(await hub.Invoke<List<string>>("GetWindowsPrinterList", "Printer"));
                Assert.NotNull(await hub.Invoke<List<string>>("GetDriverList", "Printer", DeviceListType.DeviceDrivers));
                Assert.NotNull(await hub.Invoke<List<string>>("GetCOMPortList", "Printer"));
            }
        }
    }
}
