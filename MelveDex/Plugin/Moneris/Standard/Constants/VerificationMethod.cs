/*
 * Holds text labels for verification methods; Pin is a full phrase, and SignatureAndPin combines
 * both methods.
 */
namespace MelveDex.Plugin.Moneris.Standard.Constants
{
    public class VerificationMethod
    {
        public const string Signature = "Signature";
        public const string Pin = "Verified by PIN";
        public const string SignatureAndPin = "Signature and PIN";
        public const string Mobile = "Mobile";
        public const string None = "None";
        public const string Unknown = "Unknown";
    }
}
