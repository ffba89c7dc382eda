/*
 * Rejects requests from listed remote IPs with status 403 and a resource reason phrase, and passes
 * every other request on.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Owin;

namespace MelriVik.NAV.HWST
{
    internal class IPBlackListMiddleware : OwinMiddleware
    {
        private readonly HashSet<string> _blacklistIPs;

        public IPBlackListMiddleware(OwinMiddleware next, string blacklistIPs) : base(next)
        {
            _blacklistIPs = string.IsNullOrEmpty(blacklistIPs) ? new HashSet<string>() : new HashSet<string>(blacklistIPs.Split(','));
        }

        public override async Task Invoke(IOwinContext context)
        {
            var remoteIp = context.Request.RemoteIpAddress;
            if (_blacklistIPs.Count == 0 || !_blacklistIPs.Contains(remoteIp))
            {
                await Next.Invoke(context);
            }
            else
            {
                Log.Instance.Warn($"The IP {remoteIp} was denied access to the server as it is blacklisted.");
                context.Response.StatusCode = 403;
                context.Response.ReasonPhrase = Properties.Resources.IPAddressIsNotAllowed;
            }
        }
    }
}
