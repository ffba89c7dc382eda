namespace Dalmero.Weblink.PAX.Standard.Com.Model
{
    /// <summary>One of the statuses in DalmeroBaseResponse.Statuses.</summary>
    internal class DalmeroStatusResponse
    {
        public string StatusDescription { get; set; }
    }
}
