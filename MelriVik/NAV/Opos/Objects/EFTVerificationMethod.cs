/*
 * Combined methods are members of their own; the values 0 to 13 are not bit flags and cannot be
 * OR-ed together.
 */
namespace MelriVik.NAV.Opos.Objects
{
    public enum EFTVerificationMethod
    {
        None = 0,
        Signature = 1,
        OnlinePIN = 2,
        OfflinePIN = 3,
        OnlinePINAndSignature = 4,
        OfflinePINAndSignature = 5,
        Unknown = 6,
        Mobile = 7,
        VoiceAuthentication = 8,
        PreAuthCompletion = 9,
        CNP = 10,
        CTL = 11,
        MagneticStripe = 12,
        MagneticStripeAndSignature = 13
        
    }
}
