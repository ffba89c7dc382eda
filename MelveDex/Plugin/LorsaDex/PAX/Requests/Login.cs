/*
 * Holds the login ID, password and application ID as plain strings.
 */
namespace MelveDex.Plugin.LorsaDex.PAX.Requests
{
    class Login
    {
        public string loginId { get; set; }
        public string password { get; set; }
        public string applicationId { get; set; }
    }
}
