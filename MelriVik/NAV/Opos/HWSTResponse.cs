/*
 * Response object holding a status, a message and an optional data payload. The status enum is
 * stored as its name string, and the message defaults to empty while the data defaults to null.
 */
using System;

namespace MelriVik.NAV.Opos
{
    public class HWSTResponse
    {
        public readonly string status;
        public readonly string message;
        public readonly object data;

        public HWSTResponse(HWSTResponseStatus status, string message = "", Object data = null)
        {
            this.status = status.ToString();
            this.message = message;
            this.data = data;
        }
    };
}
