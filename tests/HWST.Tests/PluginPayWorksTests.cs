using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MelveDex.Domain.ExternalAccessoryManagement;
using Xunit;
using PayWorks = MelveDex.Plugin.PayWorks.Standard;

namespace HWST.Tests
{
    /// <summary>
    /// The PayWorks Standard plug-in (038), a fragment: it has only its EAManagement (connect and log in to the
    /// PayServer, disconnect) and no payment operation, so the factory does not create it and these tests drive its
    /// EAManagement directly against the Payworks.PayClient stand-in's simulated PayServer.
    /// </summary>
    [Collection("HWST")]
    public class PluginPayWorksTests
    {
        public PluginPayWorksTests(HardwareStationFixture hwst) { }

        private static PayWorks.EAManagement Eam(string token, int merchantId)
        {
            var eam = new PayWorks.EAManagement(Guid.NewGuid().ToString("N"));
            var settings = eam.GetSettingsService();
            settings.UpdateValue(SettingType.TERMINALIP, "127.0.0.1");
            settings.UpdateValue(SettingType.TERMINALELOGINNAME, "counter-1");
            settings.UpdateValue(SettingType.ENVIRONMENT, "test");
            settings.UpdateValue(SettingType.MERCHANTTOKEN, token);
            settings.UpdateValue(SettingType.MERCHANTID, merchantId);
            return eam;
        }

        [Fact]
        public async Task ConnectAndLoginThenDisconnect()
        {
            var eam = Eam("test-3f9a1c", 4711);
            var changes = new List<ConnectionStatus>();
            eam.ConnectionStatusChanged += changes.Add;

            await eam.InitAsync();
            Assert.Equal(ConnectionStatus.CONNECTED, await eam.GetConnectionStatusAsync());
            Assert.Equal("counter-1@127.0.0.1", eam.CurrentDevice.Name);

            await eam.TerminateAsync();
            Assert.Equal(ConnectionStatus.DISCONNECTED, await eam.GetConnectionStatusAsync());
            Assert.Null(eam.CurrentDevice);
            Assert.Equal(new List<ConnectionStatus> { ConnectionStatus.DISCONNECTED, ConnectionStatus.CONNECTED, ConnectionStatus.DISCONNECTED }, changes);
        }

        [Fact]
        public async Task RejectedLoginLeavesItDisconnected()
        {
            var eam = Eam("live-3f9a1c", 4711);   // a token of another environment than the one set
            await eam.InitAsync();
            Assert.Equal(ConnectionStatus.DISCONNECTED, await eam.GetConnectionStatusAsync());
            Assert.Null(eam.CurrentDevice);
        }
    }
}
