namespace MelveDex.Core
{
    /// <summary>
    /// The ASCII control characters of framed terminal protocols, and the LRC: the XOR of every character of the
    /// text it is computed over.
    /// </summary>
    public static class ControlCharacter
    {
        public const char NUL = '\x00';
        public const char STX = '\x02';
        public const char ETX = '\x03';
        public const char ENQ = '\x05';
        public const char ACK = '\x06';
        public const char NAK = '\x15';

        public static char CalculateLRC(string text)
        {
            char lrc = NUL;
            foreach (char c in text)
                lrc ^= c;
            return lrc;
        }
    }
}
