/*
 * Checks requests before DAL sends them. Every request needs an initialized DAL, a staff id that
 * parses as a short if one is given, and total and tip amounts within the cap. Refunds and voids
 * also log a missing original EFT id, but the request is not rejected for that. Failures throw
 * EAException, EFTException or EFTArgumentException.
 */
using MelveDex.Domain.EFT;
using MelveDex.Domain;
using MelveDex.Domain.ExternalAccessoryManagement;

namespace MelveDex.Plugin.Transbank.Standard
{
    internal static class RequestValidation
    {
        private static void ValidateBaseRequest(BaseRequest request, DAL dal)
        {
            PluginLogger.Log(LoggingLevel.Fine, "ValidateBaseRequest()");

            if (dal == null)
            {
                PluginLogger.Log(LoggingLevel.Critical, "DAL is null, initialization required.");
                throw new EAException(EAException.EAErrorCode.NotInitialized,"Initialization required.");
            }

            if (string.IsNullOrEmpty(request.StaffId))
            {
                PluginLogger.Log(LoggingLevel.Warning, "Staff Id missing in request");
            }
            else
            {
                // short.TryParse decides the format: 32767 and -5 pass, while 40000 and A1 fail.
                // An accepted id therefore cannot make DAL's later short.Parse throw.
                if (!short.TryParse(request.StaffId, out short _staffId))
                {
                    PluginLogger.Log(LoggingLevel.Critical, "StaffID not in the correct format. Needs to be a string of numbers, maximum length: 4.");
                    throw new EFTException(EFTException.EFTErrorCode.InvalidCashierId, "StaffID not in the correct format.");
                }
            }
            CheckAmount(request.AmountBreakdown.TotalAmount);
            CheckAmount(request.AmountBreakdown.TipAmount);
        }

        private static void CheckAmount(decimal amount)
        {
            // The cap keeps DAL's cents conversion within int range: 21474836 × 100 = 2147483600,
            // which is below int.MaxValue of 2147483647.
            if (amount > 21474836)
            {
                PluginLogger.Log(LoggingLevel.Critical, string.Format("Amount cannot exceed {0}", 21474836));
                throw new EFTArgumentException(EFTException.EFTErrorCode.InvalidParameterValue, ParamName.Amount, string.Format("Amount cannot exceed {0}", 21474836));
            }
        }

        internal static void ValidateRequest(PurchaseRequest request, DAL dal)
        {
            ValidateBaseRequest(request, dal);
        }

        internal static void ValidateRequest(RefundRequest request, DAL dal)
        {
            ValidateBaseRequest(request, dal);
            // A missing original id is only logged; DAL then sends the reversal without a unique
            // number.
            if (string.IsNullOrEmpty(request.OriginalIds?.EFTTransactionId))
            {
                PluginLogger.Log(LoggingLevel.Critical, "EFTTransactionId missing in refund request");
            }
        }

        internal static void ValidateRequest(VoidRequest request, DAL dal)
        {
            ValidateBaseRequest(request, dal);
            if (string.IsNullOrEmpty(request.OriginalIds?.EFTTransactionId))
            {
                PluginLogger.Log(LoggingLevel.Critical, "EFTTransactionId missing in void request");
            }
        }
    }
}
