/*
 * Describes each call to the payment REST API. BaseRequest builds the HTTPS base endpoint from the
 * configured IP address and port. Each subclass fixes the HTTP verb, a path relative to that
 * endpoint held in URL, and for POST calls a new empty JSON body object. GetTransaction and Void
 * have no body; they share one path and differ only by verb.
 */
using MelveDex.Core;
using MelveDex.Domain;
using MelveDex.Domain.ExternalAccessoryManagement;
using RestSharp;

namespace MelveDex.Plugin.Shift4.Standard.Requests
{
    /// <summary>
    /// EndPoint and URL are stored apart: EndPoint is the fixed base and URL the operation path.
    /// </summary>
    internal class BaseRequest
    {
        public string EndPoint { get; set; }
        public Method Method { get; set; }
        public string URL { get; set; }

        /// <summary>
        /// Port and IP are read once here, so a settings change only affects request objects
        /// created after it.
        /// </summary>
        public BaseRequest(ISettingsService ss)
        {            
            int port = ss.GetValueInt(SettingType.Port);
            string IP = ss.GetValueString(SettingType.IPAddress);

            // The scheme is always https and the API path is fixed; only host and port come from
            // settings.
            EndPoint = $"https://{IP}:{port.ToString()}/api/rest/v1";
        }
    }

    /// <summary>
    /// The name matches the JSON body class, so JsonRequest uses the qualified JSON.Request type to
    /// tell them apart.
    /// </summary>
    internal class AccessTokenExchange : BaseRequest
    {
        public JSON.Request.AccessTokenExchange JsonRequest { get; set; }

        public AccessTokenExchange(ISettingsService ss) : base(ss)
        {
            Method = Method.POST;
            URL = "/credentials/accesstoken";

            JsonRequest = new JSON.Request.AccessTokenExchange();
        }
    }

    internal class Authorization : BaseRequest
    {
        public JSON.Request.Authorization JsonRequest { get; set; }

        public Authorization(ISettingsService ss) : base(ss)
        {
            Method = Method.POST;
            URL = "/transactions/authorization";

            JsonRequest = new JSON.Request.Authorization();
        }
    }

    internal class Capture : BaseRequest
    {
        public JSON.Request.Capture JsonRequest { get; set; }

        public Capture(ISettingsService ss) : base(ss)
        {
            Method = Method.POST;
            URL = "/transactions/capture";

            JsonRequest = new JSON.Request.Capture();
        }
    }

    internal class Purchase : BaseRequest
    {
        public JSON.Request.Purchase JsonRequest { get; set; }

        public Purchase(ISettingsService ss) : base(ss)
        {
            Method = Method.POST;
            URL = "/transactions/sale";

            JsonRequest = new JSON.Request.Purchase();
        }
    }

    internal class Refund : BaseRequest
    {
        public JSON.Request.Refund JsonRequest { get; set; }

        public Refund(ISettingsService ss) : base(ss)
        {
            Method = Method.POST;
            URL = "/transactions/refund";

            JsonRequest = new JSON.Request.Refund();
        }
    }

    /// <summary>
    /// GET and DELETE both point at /transactions/invoice and carry no JsonRequest; only the Method
    /// value tells a lookup from a void.
    /// </summary>
    internal class GetTransaction : BaseRequest
    {
        public GetTransaction(ISettingsService ss) : base(ss)
        {
            Method = Method.GET;
            URL = "/transactions/invoice";
        }
    }

    internal class Void : BaseRequest
    {
        public Void(ISettingsService ss) : base(ss)
        {
            Method = Method.DELETE;
            URL = "/transactions/invoice";
        }
    }
}
