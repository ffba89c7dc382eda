/*
 * Holds fixed message strings, with the informational text kept apart from the error text.
 */
namespace MelveDex.Plugin.Nets.Baxi
{
    class Messages
    {
        public const string DeviceReconnect = "Reconnected to device";
        public const string VerifySignature = "Please verify signature";
    }

    class ErrorMessages
    {
        public const string TryToReconnect = "No connection to device - trying to reconnect...";
    }
}
