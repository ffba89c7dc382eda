// Stand-in for the vendor's MX SDK (Ixdara Israel, SHVA/UGP): gateway, ping and health check. The "terminal" behind it is
// simulated in process (Terminal.cs); it is reached once GeneralInfo.Path names an existing directory.
using System;
using System.IO;

namespace MX
{
    public static class GeneralInfo
    {
        /// <summary>Working directory of the gateway; the simulated terminal keeps its journal there.</summary>
        public static string Path { get; set; }
    }

    public static class Gateway
    {
        private static bool connected;

        public static void Connect(string host, int port, bool secure, int timeoutSeconds)
        {
            connected = !string.IsNullOrEmpty(GeneralInfo.Path) && Directory.Exists(GeneralInfo.Path);
        }

        public static bool IsConnected() => connected;

        public static void Disconnect() => connected = false;
    }

    public class Ping : Commands.Command
    {
        public Ping() : base("PING") { }
    }

    public class HealthCheck
    {
        public static bool IsTerminalPaired { get; private set; }
        private string result = "";

        public void Run(decimal amount)
        {
            var ping = new Ping();
            ping.SendCommand();
            IsTerminalPaired = ping.Response.ResultCode == 0;
            result = "HealthCheck " + amount.ToString(System.Globalization.CultureInfo.InvariantCulture) + ": " + ping.Response.RESULT_CODE;
        }

        public override string ToString() => result;
    }
}
