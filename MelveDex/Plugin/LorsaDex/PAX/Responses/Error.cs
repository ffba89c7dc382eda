namespace MelveDex.Plugin.LorsaDex.PAX.Responses
{
    /// <summary>
    /// Body of a failed call; the code picks the exception in RequestHandler.HandleError.
    /// </summary>
    class Error
    {
        public int code { get; set; }
        public string message { get; set; }
    }
}
