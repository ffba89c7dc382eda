/*
 * Keeps one TCP connection to a terminal and buffers incoming ASCII text in _pending. Connect must
 * succeed before Send or Receive is called. Receive(terminator) returns only the text up to the
 * terminator and leaves the rest for the next receive. Close disposes the stream and clears the
 * buffer.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MelveDex.Domain;

namespace MelveDex.Core
{
    /// <summary>
    /// A TCP connection to a terminal that sends and receives text (ASCII). A receive waits up to the timeout for data,
    /// and with a terminator for the text up to and with it.
    /// </summary>
    public class MelveDexTcpClient
    {
        /// <summary>
        /// Bounds the connect and each single read, not a whole Receive(terminator), which may need
        /// several reads.
        /// </summary>
        private readonly int _timeoutSeconds;
        private readonly Logger _logger;
        private readonly string _name;
        private TcpClient _client;
        private NetworkStream _stream;
        /// <summary>
        /// Shared by both Receive overloads; text left over by one is returned by the next.
        /// </summary>
        private readonly StringBuilder _pending = new StringBuilder();

        /// <summary>
        /// Defaults to 30 seconds and to the name "TCP" in messages.
        /// </summary>
        public MelveDexTcpClient(Logger logger) : this(30, logger) { }

        public MelveDexTcpClient(int timeoutSeconds, Logger logger) : this(timeoutSeconds, logger, "TCP") { }

        public MelveDexTcpClient(int timeoutSeconds, Logger logger, string name)
        {
            _timeoutSeconds = timeoutSeconds;
            _logger = logger;
            _name = name;
        }

        /// <summary>
        /// TcpClient.Connected reflects the last socket operation; false before Connect.
        /// </summary>
        public bool Connected => _client?.Connected ?? false;

        public async Task Connect(string ip, int port)
        {
            _client = new TcpClient();
            Task connect = _client.ConnectAsync(ip, port);
            // If the delay finishes first, the connect counts as timed out.
            if (await Task.WhenAny(connect, Task.Delay(TimeSpan.FromSeconds(_timeoutSeconds))) != connect)
                throw new TimeoutException($"{_name}: no connection to {ip}:{port} within {_timeoutSeconds} s.");
            // Rethrows a connect failure such as a refused connection.
            await connect;
            _stream = _client.GetStream();
            _logger?.Log(LoggingLevel.Debug, $"{_name}: connected to {ip}:{port}");
        }

        /// <summary>
        /// Works before Connect too, because of the null-conditional calls.
        /// </summary>
        public Task Close()
        {
            _stream?.Dispose();
            _client?.Close();
            _pending.Clear();
            return Task.FromResult(0);
        }

        public async Task Send(string data, bool sleep = false)
        {
            if (!Connected) throw new IOException($"{_name}: not connected.");
            // Encoding.ASCII writes '?' for characters outside ASCII.
            byte[] bytes = Encoding.ASCII.GetBytes(data);
            await _stream.WriteAsync(bytes, 0, bytes.Length);
            _logger?.Log(LoggingLevel.Trace, $"{_name} sent: {data}");
            // The optional pause after the write is 100 ms.
            if (sleep) await Task.Delay(100);
        }

        /// <summary>What has come in; waits for the first data.</summary>
        public async Task<string> Receive()
        {
            // Reads only when nothing is buffered, so leftover text comes back without waiting.
            if (_pending.Length == 0) await ReadMore();
            string data = _pending.ToString();
            _pending.Clear();
            return data;
        }

        /// <summary>The text up to and with the terminator; what comes after it waits for the next receive.</summary>
        public async Task<string> Receive(string terminator)
        {
            int end;
            // E.g. pending "AB\x03CD" with terminator "\x03": end is 2, "AB\x03" is returned and
            // "CD" stays buffered.
            while ((end = _pending.ToString().IndexOf(terminator, StringComparison.Ordinal)) < 0)
                await ReadMore();
            string data = _pending.ToString(0, end + terminator.Length);
            _pending.Remove(0, end + terminator.Length);
            return data;
        }

        public async Task<string> SendAndReceive(string data)
        {
            await Send(data);
            return await Receive();
        }

        public async Task<string> SendAndReceive(string data, string terminator)
        {
            await Send(data);
            return await Receive(terminator);
        }

        private async Task ReadMore()
        {
            var buffer = new byte[4096];
            using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(_timeoutSeconds)))
            {
                Task<int> read = _stream.ReadAsync(buffer, 0, buffer.Length, timeout.Token);
                // The token ends both the read and the infinite delay; if the read has not
                // finished first, a TimeoutException is thrown.
                if (await Task.WhenAny(read, Task.Delay(Timeout.Infinite, timeout.Token)) != read)
                    throw new TimeoutException($"{_name}: no answer within {_timeoutSeconds} s.");
                int count = await read;
                // A zero-byte read means the peer closed the connection.
                if (count == 0) throw new IOException($"{_name}: the terminal closed the connection.");
                string text = Encoding.ASCII.GetString(buffer, 0, count);
                _logger?.Log(LoggingLevel.Trace, $"{_name} received: {text}");
                _pending.Append(text);
            }
        }
    }
}
