/*
 * Runs a background TCP listener on the loopback address, port 2570, that relays status text sent
 * by a local peer to the EFT object as progress updates. ConnectStatusMessageServer starts the
 * listener on a pool thread and returns at once. StopTcpServer stops it through the shared server
 * field, which makes a blocked AcceptTcpClient throw and ends the loop.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using MelveDex.Domain;

namespace MelveDex.Plugin.SytaRen.Standard
{
    internal class TcpClient
    {
        private TcpListener server;
        private readonly EFT eft;
        public TcpClient(EFT eft)
        {
            this.eft = eft;
        }

        public void ConnectStatusMessageServer()
        {
            PluginLogger.Log(LoggingLevel.Normal, "ConnectStatusMessageServiceAsync()");
            try
            {
                Task.Run(() =>
                {
                    var localAddr = IPAddress.Parse("127.0.0.1");
                    server = new TcpListener(localAddr, 2570);
                    var bytes = new byte[256];
                    string data = null;

                    server.Start();

                    try
                    {
                        while (true)
                        {
                            var client = server.AcceptTcpClient();
                            using (client)
                            {
                                var stream = client.GetStream();

                                data = null;

                                var i = 0;


                                // Each read takes at most 256 bytes and is published on its own,
                                // so a message longer than that or split across reads arrives as
                                // several updates.
                                while ((i = stream.Read(bytes, 0, bytes.Length)) != 0)
                                {

                                    data = Encoding.GetEncoding("ISO8859-1").GetString(bytes, 0, i);
                                    PluginLogger.Log(LoggingLevel.Verbose, $"Received: {data}");

                                    // Trimming removes NULs, then LF, then CR, so a "\r\n" ending
                                    // goes but "\n\r" leaves the LF. The update is published
                                    // before the empty check, so an empty message reaches the EFT,
                                    // and the return then ends the whole listener task, not just
                                    // this client.
                                    data = data.TrimEnd('\0').TrimEnd('\n').TrimEnd('\r');
                                    eft.PublishProgressUpdate(data);
                                    if (string.IsNullOrEmpty(data))
                                    {
                                        return;
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // Errors from accept or read, including the one raised when StopTcpServer
                        // stops the listener, end the task here and are only logged.
                        PluginLogger.Log(LoggingLevel.Verbose, $"Status message: {e.Message}");
                    }
                });
            }
            catch (Exception exception)
            {
                PluginLogger.Log(LoggingLevel.Verbose, exception.Message);
            }
        }

        public void StopTcpServer()
        {
            PluginLogger.Log(LoggingLevel.Normal, "StopTcpServer()");
            if (server != null)
            {
                server.Stop();
                server = null;
            }
        }
    }
}
