using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace HWST.Tests
{
    /// <summary>
    /// A pair of pseudo-terminals joined by socat, standing for a serial port and the device on its cable:
    /// the program opens Port, the test reads and writes at Peer.
    /// </summary>
    public sealed class PtyPair : IDisposable
    {
        private readonly Process _socat;

        public PtyPair(string folder, string name)
        {
            Port = Path.Combine(folder, name);
            Peer = Port + ".peer";
            _socat = Process.Start(new ProcessStartInfo("socat", $"pty,raw,echo=0,link={Port} pty,raw,echo=0,link={Peer}") { UseShellExecute = false });
            for (int i = 0; i < 100 && !(File.Exists(Port) && File.Exists(Peer)); i++)
                Thread.Sleep(50);
        }

        public string Port { get; }
        public string Peer { get; }

        /// <summary>What the device end receives within a second.</summary>
        public string ReadPeer(int length)
        {
            using (var peer = new FileStream(Peer, FileMode.Open, FileAccess.Read))
            {
                var buffer = new byte[length];
                var read = peer.ReadAsync(buffer, 0, length);
                return read.Wait(TimeSpan.FromSeconds(5)) ? System.Text.Encoding.ASCII.GetString(buffer, 0, read.Result) : "";
            }
        }

        /// <summary>Sends text from the device end.</summary>
        public void WritePeer(string text)
        {
            using (var peer = new FileStream(Peer, FileMode.Open, FileAccess.Write))
            {
                byte[] bytes = System.Text.Encoding.ASCII.GetBytes(text);
                peer.Write(bytes, 0, bytes.Length);
            }
        }

        public void Dispose()
        {
            _socat.Kill();
            _socat.WaitForExit();
        }
    }
}
