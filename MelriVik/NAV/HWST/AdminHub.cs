/*
 * SignalR hub with no methods; the attribute limits it to callers in the Admin role.
 */
using Microsoft.AspNet.SignalR;

namespace MelriVik.NAV.HWST
{
    [AuthorizeAttribute(Roles = "Admin")]
    public class AdminHub : Hub
    {
    }
}
