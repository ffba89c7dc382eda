/*
 * Wraps one TCP connection to a local port. ConnectSocketPort opens the client and its stream, and
 * SendMessageString writes a length-prefixed UTF-8 message. One of two listener loops runs on a
 * background task and raises the constructor's callback with the port number and each text it
 * receives. The bulk listener passes on whole buffer reads trimmed at the last newline, while the
 * byte listener collects bytes until a caller-chosen terminator appears. Both loops set and clear
 * the shared ThreadActive flag and stop once the client reports it is disconnected.
 * ConnectSocketPort must run first, since the client and stream fields stay null until then.
 */
namespace MelveDex.Plugin.Worldpay.Standard
{
    using MelveDex.Core;
    using MelveDex.Domain;
    using MelveDex.Domain.ExternalAccessoryManagement;
    using System;
    using System.Net.Sockets;
    using System.Text;
    using System.Threading.Tasks;

    /// <summary>
    /// Handles port communication
    /// </summary>
    internal class CommPorts
    {
        /// <summary>
        /// The host the client connects to; the shorter constructor sets it to the loopback
        /// address.
        /// </summary>
        private string LocalIPAddress { get; set; }

        private int LocalMessagePort { get; set; }

        /// <summary>
        /// Raised with the port number and the received text for each message; the constructor adds
        /// the one handler it is given.
        /// </summary>
        private event EventOnMessagePort portEvent;

        /// <summary>
        /// Set by a listener task once it starts running and cleared when its loop ends; while it
        /// is true, both Start methods return without starting another task.
        /// </summary>
        private bool ThreadActive;

        /// <summary>
        /// Null until ConnectSocketPort runs; the listeners read its Connected state and receive
        /// buffer size.
        /// </summary>
        TcpClient tcpClient;

        /// <summary>
        /// The stream taken from the client at connect time, shared by both listeners and by
        /// CloseSocketPort.
        /// </summary>
        NetworkStream nStream;

        public CommPorts(string localIPAddress, int localMessagePort, EventOnMessagePort eventOnPort, Logger logger)
        {
            LocalIPAddress = localIPAddress;
            LocalMessagePort = localMessagePort;

            portEvent += eventOnPort;
        }

        /// <summary>
        /// Creates a port on the local host and calls 
        /// complete CommPorts constructor
        /// </summary>
        public CommPorts(int localMessagePort, EventOnMessagePort eventOnPort, Logger logger)
            : this("127.0.0.1", localMessagePort, eventOnPort, PluginLogger.GetLogHandle())
        {
        }

        /// <summary>
        /// Connects the TCP client to the port and opens its stream
        /// </summary>
        public void ConnectSocketPort()
        {
            PluginLogger.Log(LoggingLevel.Debug,
                            string.Format("{0}.ConnectSocketPort() - Initiate TCP Client - Initiate Stream Reader",
                                              this));

            // This TcpClient constructor connects synchronously, so it throws here if nothing is
            // listening on the address and port.
            tcpClient = new TcpClient(LocalIPAddress, LocalMessagePort);
            nStream = tcpClient.GetStream();
        }

        /// <summary>
        /// Closing the port when done with operation. 
        /// Should be always in the finally clause 
        /// </summary>
        public void CloseSocketPort()
        {
            // When the client is missing or already disconnected, nothing is closed.
            if (tcpClient != null && tcpClient.Connected)
            {
                PluginLogger.Log(LoggingLevel.Debug,
                                string.Format("{0}.CloseSocketPort() - Close Stream Reader", this));
                // Only the stream held in nStream is closed; the client object stays in its field.
                nStream.Close();
            }
        }

        /// <summary>
        /// Method to send a message, prefixed with its length, on the port.
        /// </summary>
        /// <param name="messageString"></param>
        public void SendMessageString(string messageString)
        {
            try
            {
                var stream = tcpClient.GetStream();
                // The prefix is the string's character count, taken before UTF-8 encoding: "abc"
                // goes out as "3\nabc".
                var msg = messageString.Length.ToString() + "\n" + messageString;
                var toSend = Encoding.UTF8.GetBytes(msg);


                // If the stream cannot be written, nothing is sent and no error is raised.
                if (stream.CanWrite)
                {
                    PluginLogger.Log(LoggingLevel.Verbose, ToString() + $".SendMessageString() - Sending: [{msg}]");
                    stream.Write(toSend, 0, toSend.Length);
                }
            }
            catch (Exception e)
            {
                PluginLogger.Log(LoggingLevel.Error, ToString() + $".SendMessageString(). Could not send message on port {LocalMessagePort}, message =[{ e.Message}]");
                // Any failure, including a call made before ConnectSocketPort when tcpClient is
                // still null, is logged and rethrown as an EAException that wraps the original
                // exception.
                throw new EAException(EAException.EAErrorCode.CommError, "Could not communicate with the terminal", e);
            }
        }

        /// <summary>
        /// Method to listen on port
        /// </summary>
        public void StartBulkListeningOnPort()
        {
            if (ThreadActive)
            {
                return;
            }

            // The task is neither awaited nor returned, so exceptions thrown inside it, including
            // the EAException rethrown below, do not reach the caller of this method.
            Task.Run(() =>
            {
                try
                {
                    PluginLogger.Log(LoggingLevel.Debug,
                        $"{this}.StartBulkListeningOnPort()");

                    ThreadActive = true;

                    // The loop polls without blocking: when no data is available, it checks again
                    // straight away.
                    while (tcpClient.Connected)
                    {
                        if (nStream.CanRead && nStream.DataAvailable)
                        {
                            // One read takes up to ReceiveBufferSize bytes, and only the bytes read
                            // are decoded. Everything after the last newline is dropped, so a read
                            // of "A\nB\n" yields "A\nB".
                            var bytes = new Byte[tcpClient.ReceiveBufferSize];
                            int count = nStream.Read(bytes, 0, tcpClient.ReceiveBufferSize);
                            var response = Encoding.UTF8.GetString(bytes, 0, count);

                            // With no newline in the read, the index is -1 and the whole text is
                            // kept.
                            int realTextLength = response.LastIndexOf('\n');
                            if (realTextLength >= 0)
                            {
                                response = response.Substring(0, realTextLength);
                            }

                            // A read of just "\n" trims to an empty string and raises nothing.
                            if (response.Length > 0)
                            {
                                PluginLogger.Log(LoggingLevel.Normal, ToString() + $".Received: [{response}]");
                                // The handler runs on this listener task, not on the caller's
                                // thread.
                                portEvent.Invoke(LocalMessagePort, response);
                            }
                        }
                    }

                    PluginLogger.Log(LoggingLevel.Verbose, ToString() + $".Stopped listening on port");
                }
                catch (Exception e)
                {
                    PluginLogger.Log(LoggingLevel.Error, ToString() + $".StartBulkListeningOnPort().ERROR: {LocalIPAddress}:{LocalMessagePort} {e}");
                    ThreadActive = false;
                    throw new EAException(EAException.EAErrorCode.CommError, "Could not communicate with the terminal", e);
                }
                // Cleared when the loop ends, with or without an exception.
                ThreadActive = false;
            });
        }


        /// <summary>
        /// Method to listen on port
        /// </summary>
        public void StartByteListeningOnPort(string endOfMessage)
        {
            if (ThreadActive)
            {
                return;
            }

            Task.Run(() =>
            {
                try
                {
                    PluginLogger.Log(LoggingLevel.Debug,
                        $"{this}.StartByteListeningOnPort()");

                    ThreadActive = true;

                    while (tcpClient.Connected)
                    {

                        // The buffer is new on every outer pass. With terminator "99=0" and
                        // incoming "2=24\n99=0\n", the inner loop stops after the final '0' of
                        // "99=0" and raises "2=24\n99=0"; the trailing "\n" comes through on a
                        // later pass as a message of its own.
                        var message = new StringBuilder();
                        var singleByte = -1;

                        while (nStream.CanRead && nStream.DataAvailable)
                        {
                            singleByte = nStream.ReadByte();

                            if (singleByte == -1)
                            {
                                break;
                            }

                            // Each byte is cast straight to a char, so multi-byte UTF-8 sequences
                            // are not decoded.
                            message.Append((char)singleByte);

                            // The whole buffer is rebuilt into a string after every byte to look
                            // for the terminator.
                            if (message.ToString().Contains(endOfMessage))
                            {
                                break;
                            }
                        }

                        // A pass where no data was available leaves the buffer empty, and nothing
                        // is raised.
                        if (message.Length > 0)
                        {
                            var response = message.ToString();
                            PluginLogger.Log(LoggingLevel.Verbose, ToString() + $".Received: [{response}]");
                            portEvent.Invoke(LocalMessagePort, response);
                        }
                    }

                    PluginLogger.Log(LoggingLevel.Verbose, ToString() + $".Stopped listening on port");
                }
                catch (Exception e)
                {
                    PluginLogger.Log(LoggingLevel.Error, ToString() + $".StartByteListeningOnPort.ERROR: {e}");
                    ThreadActive = false;
                    throw new EAException(EAException.EAErrorCode.CommError, "Could not communicate with the terminal", e);
                }
                ThreadActive = false;
            });

        }

        public override string ToString()
        {
            return $"Service[{LocalIPAddress}].Port[{LocalMessagePort}]";
        }
    }
}
