using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Owin;

namespace MelriVik.NAV.HWST
{
    /// <summary>
    /// When both lists are set, a client must be on the whitelist and also absent from the
    /// blacklist, because the blacklist runs first.
    /// </summary>
    internal class IPWhiteListMiddleware : OwinMiddleware
    {
        private readonly HashSet<string> _whitelistIPs;

        public IPWhiteListMiddleware(OwinMiddleware next, string whitelistIPs) : base(next)
        {
            // Same format as the blacklist: comma-separated, exact text, no trimming of spaces.
            _whitelistIPs = string.IsNullOrEmpty(whitelistIPs) ? new HashSet<string>() : new HashSet<string>(whitelistIPs.Split(','));
        }

        /// <summary>
        /// If the Whitelist is empty, everyone is allowed access to the Server.
        /// If the Whitelist is not empty, only IPs that are present in the Whitelist are allowed to connect to the server.
        /// </summary>
        public override async Task Invoke(IOwinContext context)
        {
            var remoteIp = context.Request.RemoteIpAddress;
            if (_whitelistIPs.Count == 0 || _whitelistIPs.Contains(remoteIp))
            {
                await Next.Invoke(context);
            }
            else
            {
                Log.Instance.Warn($"The IP {remoteIp} was denied access to the server as it is not Whitelisted.");
                // Next is not invoked, so the request ends here with this status.
                context.Response.StatusCode = 403;
                context.Response.ReasonPhrase = Properties.Resources.IPAddressIsNotAllowed;
            }
        }
    }
}
