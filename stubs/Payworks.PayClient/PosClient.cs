// Stand-in for the Payworks.PayClient SDK (the Payworks Windows SDK talking to its PayServer) that the PayWorks Standard
// payment plug-in (038) calls; these machines lack it. Only the members the plug-in calls, over a PayServer simulated in
// process: ConnectAndLogin checks the merchant's credentials, the terminal address and the environment, and answers on
// a pool thread, as the SDK does, with the PayServer's devices (the terminal logged in to last) or an error; Disconnect
// ends the session. The name of the error type is not in the plug-in's code; it is chosen here.
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using Payworks.PayClient.Devices;
using Payworks.PayClient.FrameworkBridge;

namespace Payworks.PayClient
{
    public enum Environment
    {
        MOCK,
        TEST,
        TEST_FIXED,
        LIVE,
        LIVE_FIXED,
        JUNGLE
    }

    public class PosClient
    {
        private readonly string merchantToken;
        private readonly int merchantId;
        private readonly object sync = new object();
        private List<Device> session;

        public PosClient(string merchantToken, int merchantId)
        {
            this.merchantToken = merchantToken;
            this.merchantId = merchantId;
        }

        public void ConnectAndLogin(string terminalIp, string terminalLoginName, Environment environment, Action<List<Device>, PayClientError> completed)
        {
            Task.Run(() =>
            {
                PayClientError error = null;
                if (!IPAddress.TryParse(terminalIp ?? "", out _))
                    error = new PayClientError("Could not reach the terminal", $"'{terminalIp}' is not a terminal address");
                else if (merchantId <= 0 || string.IsNullOrEmpty(merchantToken))
                    error = new PayClientError("Login failed", $"merchant {merchantId}: no credentials");
                else if (!merchantToken.StartsWith(environment.ToString().Split('_')[0].ToLowerInvariant() + "-", StringComparison.Ordinal))
                    error = new PayClientError("Login failed", $"the merchant token is not one of the {environment} environment");
                else if (string.IsNullOrEmpty(terminalLoginName))
                    error = new PayClientError("Login failed", "no terminal login name");

                if (error != null)
                {
                    completed(null, error);
                    return;
                }
                var devices = new List<Device>
                {
                    new Device("PayServer " + environment),
                    new Device("Merchant " + merchantId),
                    new Device(terminalLoginName + "@" + terminalIp)
                };
                lock (sync) session = devices;
                completed(devices, null);
            });
        }

        public void Disconnect(Action<PayClientError> completed)
        {
            Task.Run(() =>
            {
                bool open;
                lock (sync)
                {
                    open = session != null;
                    session = null;
                }
                if (!open) completed(new PayClientError("Not connected", "there is no PayServer session to end"));
            });
        }
    }
}

namespace Payworks.PayClient.Devices
{
    public class Device
    {
        public Device(string name) { Name = name; }

        public string Name { get; }
    }
}

namespace Payworks.PayClient.FrameworkBridge
{
    public class PayClientError
    {
        public PayClientError(string message, string developerMessage)
        {
            Message = message;
            DeveloperMessage = developerMessage;
        }

        public string Message { get; }

        public string DeveloperMessage { get; }
    }
}
