/*
 * Wraps a single TCP client session to the terminal. ConnectAsync creates and opens the client,
 * and Send and SendAndReceive pass request strings over it. Before the first connect, the two send
 * methods throw an EFTException reporting "No active session".
 */
namespace MelveDex.Plugin.LanleNia.PAX.Standard
{
    using MelveDex.Core;
    using MelveDex.Domain;
    using MelveDex.Domain.EFT;
    using System.Threading.Tasks;

    internal class DAL
    {
        private MelveDexTcpClient tcpClient;

        public bool Connected
        {
            get
            {
                // Reads the client without a null check, so calling it before ConnectAsync throws.
                return this.tcpClient.Connected;
            }
        }

        public async Task ConnectAsync(string ip, int port, int timout)
        {
            // Each call builds a new client with the given timeout and the plugin log handle, and
            // replaces any earlier one in the field.
            this.tcpClient = new MelveDexTcpClient(timout, PluginLogger.GetLogHandle());
            await this.tcpClient.Connect(ip, port);
        }

        public async Task CloseAsync()
        {
            await this.tcpClient.Close();
        }

        public async Task<string> SendAndReceive(string request)
        {
            if (this.tcpClient == null)
                throw new EFTException(EFTException.EFTErrorCode.EftErrorNotSupport, "No active session");
            return await this.tcpClient.SendAndReceive(request, "\n");
        }

        public async Task Send(string request)
        {
            if (this.tcpClient == null)
                throw new EFTException(EFTException.EFTErrorCode.EftErrorNotSupport, "No active session");
            await this.tcpClient.Send(request, true);
        }
    }
}
