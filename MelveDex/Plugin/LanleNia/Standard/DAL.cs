/*
 * Async wrapper over one TcpClient. Each blocking socket call runs on the thread pool through
 * Task.Run, and every ConnectAsync replaces the client with a new one. SendAsync and
 * ReceiveSingleMessageAsync need an earlier ConnectAsync to have created that client.
 */
using System;
using System.Threading.Tasks;

namespace MelveDex.Plugin.LanleNia.Standard
{
    class DAL
    {
        private TcpClient tcpClient;

        public async Task<bool> ConnectAsync(string ip, int port)
        {
            return await Task.Run(() =>
            {
                tcpClient = new TcpClient(PluginLogger.GetLogHandle());
                return tcpClient.Connect(ip, port);
            });
        }

        public async Task CloseAsync()
        {
            await Task.Run(() =>
            {
                // The check lets CloseAsync run before any connect has happened.
                if (tcpClient != null)
                {
                    tcpClient.Close();
                }
            });
        }

        public async Task SendAsync(string message)
        {
            await Task.Run(() => { tcpClient.Send(message); });
        }

        public async Task<string> ReceiveSingleMessageAsync()
        {
            return await Task.Run(() => { return tcpClient.ReceiveSingleMessage(); });
        }
    }
}
