namespace Dalmero.Weblink.PAX.Standard.Com.Model
{
    /// <summary>The terminal's reply to pairing: the token the other requests carry.</summary>
    internal class DalmeroPairResponse
    {
        public string AuthToken { get; set; }
    }
}
