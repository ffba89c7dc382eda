/*
 * Single-digit string codes for how the cardholder was verified: none, PIN, signature or both.
 */
namespace MelveDex.Plugin.LanleNia.Standard
{
    class CustomerVerificationMethod
    {
        public const string NoVerification = "0";
        public const string VerifiedByPin = "1";
        public const string SignatureRequired = "2";
        public const string PinAndSignature = "3";
    }
}
