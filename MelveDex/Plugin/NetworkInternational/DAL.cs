/*
 * Wraps one MelveDexTcpClient so callers can connect, exchange text messages and close. Connect
 * and close return at once when the socket is already in the wanted state, so they can be called
 * repeatedly around each exchange.
 */
using MelveDex.Core;
using MelveDex.Domain;
using MelveDex.Domain.EFT;
using System.Threading.Tasks;

namespace MelveDex.Plugin.NetworkInternational
{
    internal class DAL
    {
        readonly MelveDexTcpClient tcpClient;

        public DAL()
        {
            tcpClient = new MelveDexTcpClient(PluginLogger.GetLogHandle());
        }

        public bool Connected => tcpClient.Connected;

        public async Task ConnectAsync(string ip, int port)
        {
            if (tcpClient.Connected) return;

            await tcpClient.Connect(ip, port);
        }

        public async Task CloseAsync()
        {
            if (!tcpClient.Connected) return;

            await tcpClient.Close();
        }

        public async Task<string> SendAndReceive(string request)
        {
            var response = await tcpClient.SendAndReceive(request);
            // Replies equal to ResponseHandler.Empty, a bare CRLF, are skipped by further reads,
            // so callers only see a reply with content.
            while (response == ResponseHandler.Empty)
            {
                response = await tcpClient.Receive();
            }
            return response;
        }

        public async Task Send(string request)
        {
            await tcpClient.Send(request, true);
        }
    }
}
