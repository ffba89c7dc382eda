/*
 * Checks the station's HTTP side: a management route that reads a device created in-process, the
 * portal page and its SignalR script, and the refusal of callers by the station's IP lists. All
 * URLs come from the shared fixture.
 */
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using MelriVik.NAV.HWST;
using MelriVik.NAV.Opos;
using Newtonsoft.Json.Linq;
using Xunit;

namespace HWST.Tests
{
    [Collection("HWST")]
    public class WebTests
    {
        private readonly HardwareStationFixture _hwst;
        private static readonly HttpClient Http = new HttpClient();

        public WebTests(HardwareStationFixture hwst) { _hwst = hwst; }

        [Fact]
        public async Task ManagementRouteGivesTheDeviceInformation()
        {
            // The device is created in-process and read back over HTTP; Type arrives as the enum's
            // number.
            HardwareStation.Instance.DeviceService.CreateDevice(DeviceTypes.Scanner, "API1", "Scanner by API");
            var info = JObject.Parse(await Http.GetStringAsync(_hwst.Url + "/api/management/API1/getdeviceinformation"));
            Assert.Equal("Scanner by API", (string)info["Name"]);
            Assert.Equal(DeviceTypes.Scanner, (DeviceTypes)(int)info["Type"]);
        }

        [Fact]
        public async Task PortalPageAndItsSignalRClientAreServed()
        {
            string page = await Http.GetStringAsync(_hwst.PortalUrl + "/");
            Assert.Contains("createHubProxy('ManagementHub')", page);
            var script = await Http.GetAsync(_hwst.PortalUrl + "/lib/jquery.signalR.min.js");
            Assert.Equal(HttpStatusCode.OK, script.StatusCode);
            Assert.Equal("application/javascript", script.Content.Headers.ContentType.MediaType);
            // A file the portal does not have gives 404, not the page.
            Assert.Equal(HttpStatusCode.NotFound, (await Http.GetAsync(_hwst.PortalUrl + "/nothing.html")).StatusCode);
        }

        [Fact]
        public async Task BlacklistedAndNotWhitelistedCallersAreRefused()
        {
            var refused = await Http.GetAsync(_hwst.BlacklistedPortalUrl + "/");
            Assert.Equal(HttpStatusCode.Forbidden, refused.StatusCode);
            Assert.StartsWith("This IP address is not whitelisted", refused.ReasonPhrase);
            // The last request shows the same portal answers an allowed caller, so the two 403s
            // come from the caller checks, not from the routes.
            Assert.Equal(HttpStatusCode.Forbidden, (await Http.GetAsync(_hwst.WhitelistedUrl + "/api/management/API1/getdeviceinformation")).StatusCode);
            Assert.Equal(HttpStatusCode.OK, (await Http.GetAsync(_hwst.PortalUrl + "/")).StatusCode);
        }
    }
}
