using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using MelriVik.NAV.HWST;
using Microsoft.AspNet.SignalR.Client;
using Xunit;

namespace HWST.Tests
{
    /// <summary>
    /// One Hardware Station for the test run: its configuration in a folder of its own, the devices built here over their stand-ins, and its
    /// web app on a free port of this machine.
    /// </summary>
    public class HardwareStationFixture : IDisposable
    {
        private readonly HardwareStationWebApp _webApp = new HardwareStationWebApp();
        private readonly HardwareStationWebApp _whitelistedWebApp = new HardwareStationWebApp();
        private readonly ManagementPortalWebApp _portal = new ManagementPortalWebApp();
        private readonly ManagementPortalWebApp _blacklistedPortal = new ManagementPortalWebApp();

        public HardwareStationFixture()
        {
            DataFolder = Path.Combine(Path.GetTempPath(), "hwst-tests-" + Guid.NewGuid().ToString("N"));
            Log.SetLogger(Path.Combine(DataFolder, "log"));
            // The OPOS control stand-ins keep their files here.
            Environment.SetEnvironmentVariable("OPOS_DEVICES_DIR", Path.Combine(DataFolder, "opos"));
            // The payment plug-ins keep their settings and values here.
            Environment.SetEnvironmentVariable("MELVEDEX_DATA_DIR", Path.Combine(DataFolder, "melvedex"));
            HardwareStation.SetInstance(new ConfigFileIO(DataFolder), false);
            Url = "http://localhost:" + FreePort();
            _webApp.Start(Url, "", "", "en");
            // The web apps add their hub modules when they start, which SignalR allows only before the first hub call.
            PortalUrl = "http://localhost:" + FreePort();
            _portal.Start(PortalUrl, "", "", "en");
            WhitelistedUrl = "http://localhost:" + FreePort();
            _whitelistedWebApp.Start(WhitelistedUrl, "", "203.0.113.5", "en");
            BlacklistedPortalUrl = "http://localhost:" + FreePort();
            _blacklistedPortal.Start(BlacklistedPortalUrl, "127.0.0.1", "", "en");
            HardwareStation.Instance.Start(false);
        }

        public string DataFolder { get; }
        public string Url { get; }
        public string PortalUrl { get; }
        /// <summary>The HWST web app that admits only 203.0.113.5.</summary>
        public string WhitelistedUrl { get; }
        /// <summary>The management portal that refuses 127.0.0.1.</summary>
        public string BlacklistedPortalUrl { get; }

        public HubConnection Connect(string hubName, out IHubProxy hub)
        {
            var connection = new HubConnection(Url, false);
            hub = connection.CreateHubProxy(hubName);
            connection.Start().Wait(TimeSpan.FromSeconds(30));
            return connection;
        }

        /// <summary>A file of the repository, found from the test's own folder.</summary>
        public string RepositoryFile(string path)
        {
            var folder = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(folder.FullName, "MelriVik.slnx")))
                folder = folder.Parent;
            return Path.Combine(folder.FullName, path);
        }

        /// <summary>A line of input to an OPOS stand-in device, as a person would give it.</summary>
        public void Input(string deviceName, string line)
        {
            // A device that has not been opened yet (or never loads) has not made the folder.
            Directory.CreateDirectory(Path.Combine(DataFolder, "opos"));
            File.AppendAllText(Path.Combine(DataFolder, "opos", deviceName + ".in"), line + "\n");
        }

        /// <summary>What an OPOS stand-in device was given.</summary>
        public string Output(string deviceName) => File.ReadAllText(Path.Combine(DataFolder, "opos", deviceName + ".out"));

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            _webApp.Stop();
            _whitelistedWebApp.Stop();
            _portal.Stop();
            _blacklistedPortal.Stop();
            // The station outlives its fixture in this process (the forecourt simulator goes on fuelling), so its log is
            // closed before its folder is deleted.
            NLog.LogManager.Shutdown();
            Directory.Delete(DataFolder, true);
        }
    }

    [CollectionDefinition("HWST")]
    public class HardwareStationCollection : ICollectionFixture<HardwareStationFixture> { }
}
