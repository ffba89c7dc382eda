/*
 * Maps the terminal's cardholder verification code to the platform's EFT verification method enum.
 */
using MelveDex.Domain.EFT;

namespace MelveDex.Plugin.Worldpay.Standard.WorldpayResponse
{
    static class CardVerificationMethod
    {
        /// <summary>
        /// Only "1", "2", "8", "9" and "10" are recognised. Any other code, null included, is
        /// treated as Chip, the same result as "9", so an unrecognised code cannot be told apart
        /// from a chip read.
        /// </summary>
        public static EFTVerificationMethod GetVerificationMethod(string verificationMethod)
        {
            if(verificationMethod == "1")
            {
                return EFTVerificationMethod.SwipedNotSigned;

            }else if(verificationMethod == "2")
            {
                return EFTVerificationMethod.Swiped;

            }else if(verificationMethod == "8")
            {
                return EFTVerificationMethod.Manual;

            }else if (verificationMethod == "9")
            {
                return EFTVerificationMethod.Chip;

            }else if (verificationMethod == "10")
            {
                return EFTVerificationMethod.ContactlessEMVnoPIN;

            }else
            {
                return EFTVerificationMethod.Chip;
            }
        }
    }
}
