/*
 * Carries a single refresh token string and has no behavior.
 */
namespace MelveDex.Plugin.LorsaDex.PAX.Requests
{
    class Refresh
    {
        public string refreshToken { get; set; }
    }
}
