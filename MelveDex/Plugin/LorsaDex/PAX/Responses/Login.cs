namespace MelveDex.Plugin.LorsaDex.PAX.Responses
{
    /// <summary>
    /// Answer to a sign-in or a token refresh: the JWT sent as Bearer on every call, and the token
    /// that gets a new one.
    /// </summary>
    class Login
    {
        public string token { get; set; }
        public string refreshToken { get; set; }
    }
}
