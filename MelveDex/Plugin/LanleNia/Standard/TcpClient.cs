/*
 * Thin blocking wrapper around one IPv4 TCP socket. It connects to a literal IP address, sends
 * strings as ASCII and returns whatever single chunk one socket read yields. The socket is created
 * once in the constructor and closed for good by Close, so DAL builds a new instance for each
 * connection.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using MelveDex.Domain;
using MelveDex.Core;

namespace MelveDex.Plugin.LanleNia.Standard
{
    public class TcpClient
    {
        private readonly Socket clientSocket;
        private readonly Logger logger;

        public TcpClient(Logger logger)
        {
            this.logger = logger;
            clientSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        }

        public bool Connect(string ip, int port)
        {
            try
            {
                // IPAddress.Parse accepts only a literal address, so a host name throws
                // FormatException, which is caught below and reported as a failed connect.
                clientSocket.Connect(new IPEndPoint(IPAddress.Parse(ip), port));
                return clientSocket.Connected;
            }
            catch (Exception e)
            {
                logger.Log(LoggingLevel.Error, "Failed to connect: " + e.Message);
                return false;
            }
        }

        public void Close()
        {
            // Skipped when the socket never connected, so Close after a failed connect does
            // nothing.
            if (clientSocket.Connected)
            {
                clientSocket.Shutdown(SocketShutdown.Both);
                clientSocket.Close();
            }
        }

        public void Send(string message)
        {
            // Encoding.ASCII replaces any character outside ASCII with '?'.
            byte[] dataToSend = Encoding.ASCII.GetBytes(message);
            clientSocket.Send(dataToSend);
        }

        public void Send(byte[] message)
        {
            clientSocket.Send(message);
        }

        public string ReceiveSingleMessage()
        {
            // block by default until it receives something
            var dataReceived = new byte[1024];
            // One read of at most 1024 bytes.
            // Only the bytes actually read are decoded.
            int bytesRead = clientSocket.Receive(dataReceived);
            // Zero bytes means the peer closed the connection. It is reported as ConnectionReset,
            // so a caller's receive loop ends instead of spinning.
            if (bytesRead == 0)
            {
                throw new SocketException((int)SocketError.ConnectionReset);
            }

            // Message boundaries are not tracked. A reply split across reads comes back in pieces,
            // and two replies can come back in one string.
            return Encoding.ASCII.GetString(dataReceived, 0, bytesRead);
        }
    }
}
