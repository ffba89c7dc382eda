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
    /// One Hardware Station for the test run: its configuration in a folder of its own, mock devices, and its
    /// web app on a free port of this machine.
    /// </summary>
    public class HardwareStationFixture : IDisposable
    {
        private readonly HardwareStationWebApp _webApp = new HardwareStationWebApp();

        public HardwareStationFixture()
        {
            DataFolder = Path.Combine(Path.GetTempPath(), "hwst-tests-" + Guid.NewGuid().ToString("N"));
            Log.SetLogger(Path.Combine(DataFolder, "log"));
            HardwareStation.SetInstance(new ConfigFileIO(DataFolder), true);
            Url = "http://localhost:" + FreePort();
            _webApp.Start(Url, "", "", "en");
            HardwareStation.Instance.Start(false);
        }

        public string DataFolder { get; }
        public string Url { get; }

        public HubConnection Connect(string hubName, out IHubProxy hub)
        {
            var connection = new HubConnection(Url, false);
            hub = connection.CreateHubProxy(hubName);
            connection.Start().Wait(TimeSpan.FromSeconds(30));
            return connection;
        }

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose() => _webApp.Stop();
    }

    [CollectionDefinition("HWST")]
    public class HardwareStationCollection : ICollectionFixture<HardwareStationFixture> { }
}
