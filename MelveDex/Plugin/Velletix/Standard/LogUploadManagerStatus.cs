namespace MelveDex.Plugin.Velletix.Standard
{
    /// <summary>
    /// Text for the status code of the terminal's log upload manager.
    /// </summary>
    internal static class LogUploadManagerStatus
    {
        internal static string GetStatusMessage(int status)
        {
            switch (status)
            {
                case 0:
                    return "Idle";
                case 1:
                    return "Uploading";
                case 2:
                    return "Upload complete";
                case 3:
                    return "Upload failed";
                default:
                    return "Unknown status";
            }
        }
    }
}
