namespace MelveDex.Plugin.LanleNia.Standard
{
    class Separators
    {
        /// <summary>
        /// ASCII FS (0x1C) delimits every field in requests and replies.
        /// </summary>
        public const string FieldSeparator = "\x1C";
        public const string GroupSearator = "=";
        public const string XON = "\x11"; // Device hasn't completed transaction yet
    }
}
