/*
 * Static checks that reject malformed payment requests before they are sent. Each failure throws
 * an EFTArgumentException marked ParameterMissing or ParameterInvalid, so a caller gets an
 * exception rather than a result. The checks for finalizing a pre-auth log each failure first.
 * They require both original ids and then run the amount check on the total.
 */
using MelveDex.Domain;
using MelveDex.Domain.EFT;
using System;

namespace MelveDex.Plugin.Moneris.Standard
{
    internal static class DataValidation
    {
        public static void VerifyRequestData(BaseRequest request)
        {
            if (String.IsNullOrWhiteSpace(request.TransactionId))
                throw new EFTArgumentException(EFTArgumentException.EFTErrorCode.ParameterMissing, ParamName.TransactionId, "TransactionId can not be empty");
        }

        public static void VerifyRequestData(FinalizePreAuthRequest request)
        {
            // The null-conditional operator makes a missing OriginalIds object fail as an empty id
            // instead of throwing a NullReferenceException.
            if (String.IsNullOrEmpty(request.OriginalIds?.TransactionId))
            {
                PluginLogger.Log(LoggingLevel.Error, "Original TransactionId is missing from request");
                throw new EFTArgumentException(EFTArgumentException.EFTErrorCode.ParameterMissing, ParamName.TransactionId, "Original TransactionId can not be empty");
            }
            if (String.IsNullOrEmpty(request.OriginalIds?.EFTTransactionId))
            {
                PluginLogger.Log(LoggingLevel.Error, "Original EFTTransactionId is missing from request");
                throw new EFTArgumentException(EFTArgumentException.EFTErrorCode.ParameterMissing, ParamName.OriginalEFTTransactionId, "Original EFTTransactionId can not be empty");
            }
            VerifyPreAuthCompletionAmount(request.AmountBreakdown.TotalAmount, "AmountBreakdown.TotalAmount", true);
        }

        public static void VerifyPreAuthCompletionAmount(decimal amount, string paramName, bool isRequired = false)
        {
            // The upper bound is 9,999,999.99, which allows seven integer digits, so 10000000.00
            // throws.
            if (amount > 9999999.99M)
            {
                PluginLogger.Log(LoggingLevel.Error, "Amount is too big, can only be 7 digits.");
                throw new EFTArgumentException(EFTArgumentException.EFTErrorCode.ParameterInvalid, ParamName.Amount, "Amount is too big, can only be 7 digits");
            }

            // decimal.GetBits returns four ints, and the fourth holds the sign and the scale. On a
            // little-endian machine, byte 2 of that int is the scale: the count of digits kept
            // after the decimal point. For example, 12.345M has scale 3 and throws, while 12.30M
            // has scale 2 and passes. Trailing zeros count, so 12.300M also throws.
            byte[] decimalBytes = BitConverter.GetBytes(decimal.GetBits(amount)[3]);
            if (decimalBytes[2] > 2)
            {
                PluginLogger.Log(LoggingLevel.Error, "Amount has too many decimal digits, max two.");
                throw new EFTArgumentException(EFTArgumentException.EFTErrorCode.ParameterInvalid, ParamName.Amount, "Amount has too many decimal digits, max two");
            }
        }
    }
}
