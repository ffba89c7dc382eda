/*
 * Manages the two TCP links to the payment terminal: a main channel that carries requests and
 * their newline-terminated responses, and a status channel that only carries status messages.
 * Address, ports, delay and timeout are read from the settings service each time they are used, so
 * changed settings apply on the next connect or send. NewConnect builds both clients and then
 * calls Connect. Connect, Send, Receive and GetStatus all rely on NewConnect having created the
 * clients first. Receive closes the main link when the last message of an exchange arrives, so
 * callers reconnect with Connect before the next request.
 */
using System.Threading.Tasks;
using MelveDex.Core;
using MelveDex.Domain;
using MelveDex.Domain.ExternalAccessoryManagement;

namespace MelveDex.Plugin.Ixdara.UK.Standard
{
    internal class DAL
    {
        private MelveDexTcpClient client;
        private MelveDexTcpClient status;
        private readonly ISettingsService settingsService;

        /// <summary>
        /// Each of these reads the setting again on every access; nothing is cached.
        /// </summary>
        private string IPAddress => settingsService.GetValueString(SettingType.IPAddress);
        private int MainPort => settingsService.GetValueInt(SettingType.MainPort);
        private int MessagePort => settingsService.GetValueInt(SettingType.MessagePort);
        private int DelayInMilliseconds => settingsService.GetValueInt(SettingType.DelayInMilliseconds);
        private int Timeout => settingsService.GetValueInt(SettingType.Timeout);

        public bool IsMainConnected => client != null && client.Connected;
        public bool IsStatusConnected => status != null && status.Connected;

        //---------------------------------------------------------------------------------------
        public DAL(ISettingsService settings)
        {
            settingsService = settings;
        }


        //---------------------------------------------------------------------------------------
        public async Task NewConnect()
        {
            // Timeout is divided by 1000 with integer division, so 2500 passes 2 and any value
            // below 1000 passes 0.
            client = new MelveDexTcpClient(Timeout / 1000, PluginLogger.GetLogHandle(), "Main");
            status = new MelveDexTcpClient(Timeout / 1000, PluginLogger.GetLogHandle(), "Status");
            await Connect();
        }

        //---------------------------------------------------------------------------------------
        public async Task Connect()
        {
            PluginLogger.Log(LoggingLevel.Debug,
                $"Message port: {(status != null && !status.Connected ? "not connected" : "Already connected")}");
            // The status channel is opened before the main one. A link that is already up is left
            // as it is, so calling Connect again only restores what dropped.
            if (!IsStatusConnected)
            {
                await status.Connect(IPAddress, MessagePort);
            }

            PluginLogger.Log(LoggingLevel.Debug,
                $"Client port: {(client != null && !client.Connected ? "not connected" : "Already connected")}");
            if (!IsMainConnected)
            {
                await client.Connect(IPAddress, MainPort);
            }
        }

        //---------------------------------------------------------------------------------------
        public async Task Close()
        {
            if (IsStatusConnected)
            {
                await status.Close();
            }

            if (IsMainConnected)
            {
                await client.Close();
            }
        }

        //---------------------------------------------------------------------------------------
        public async Task<string> Receive()
        {
            // A response ends at the first "\n". Once ResponseHandler marks it as the last
            // message, the main link is closed, and IsMainConnected turns false until Connect runs
            // again.
            var response = await client.Receive("\n");
            if (ResponseHandler.IsLastMessage(response))
            {
                await client.Close();
            }

            return response;
        }
        
        //---------------------------------------------------------------------------------------
        public async Task<string> GetStatus()
        {
            return await status.Receive("\n");
        }

        //---------------------------------------------------------------------------------------
        public async Task Send(string request)
        {
            // Every send waits the configured delay first, even when it is zero.
            await Task.Delay(DelayInMilliseconds);
            await client.Send(request, true);
        }
        
    }
}
