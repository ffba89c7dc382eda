/*
 * Checks request data before it becomes terminal messages, and patches responses afterwards. The
 * compile-time request type picks the VerifyRequestData overload. The BaseRequest one checks the
 * amount breakdown. The VoidRequest and FinalizePreAuthRequest ones check original ids and the
 * card number. VerifyOriginalIdData runs on a finished response and fills its blanks from the
 * request. VerifyAmount holds the amount bounds and is shared by the amount check.
 */
namespace MelveDex.Plugin.Worldpay.Standard
{
    using MelveDex.Domain;
    using MelveDex.Domain.EFT;

    /// <summary>
    /// Checks run before a request is sent. Each failure is logged and throws an
    /// EFTArgumentException naming the field.
    /// </summary>
    internal static class DataValidation
    {
        /// <summary>
        /// A null breakdown is rejected first, so the later property reads cannot hit a null.
        /// Example: a total of 10.00 with cashback -1 passes the total checks, then throws from
        /// VerifyAmount with AmountCashback.
        /// </summary>
        public static void VerifyRequestData(BaseRequest request)
        {
            PluginLogger.Log(LoggingLevel.Debug, "EFT.VerifyRequestData");
            if (request.AmountBreakdown == null)
            {
                PluginLogger.Log(LoggingLevel.Error, "AmountBreakdown needs to have a value");
                throw new EFTArgumentException(EFTException.EFTErrorCode.MissingOrInvalid, ParamName.AmountBreakdown, "Needs to have a value");
            }
            // Zero is rejected only for the total; cashback and tip may be zero.
            if (request.AmountBreakdown.TotalAmount == 0)
            {
                PluginLogger.Log(LoggingLevel.Error, "Amount can't be equal to 0");
                throw new EFTArgumentException(EFTException.EFTErrorCode.InvalidAmount, ParamName.AmountTotal, "Amount can't be equal to 0");
            }
            // A negative total is caught here with its own message before VerifyAmount runs,
            // although VerifyAmount would reject it too.
            if (request.AmountBreakdown.TotalAmount < 0)
            {
                PluginLogger.Log(LoggingLevel.Error, "TotalAmount cannot be lower than zero");
                throw new EFTArgumentException(EFTException.EFTErrorCode.InvalidAmount, ParamName.AmountTotal, "TotalAmount cannot be lower than zero");
            }

            // Applies the upper bound to all three amounts, and the sign check to cashback and
            // tip.
            VerifyAmount(request.AmountBreakdown.TotalAmount, ParamName.AmountTotal);
            VerifyAmount(request.AmountBreakdown.CashbackAmount, ParamName.AmountCashback);
            VerifyAmount(request.AmountBreakdown.TipAmount, ParamName.AmountTip);
        }

        /// <summary>
        /// Only the EFT transaction id is required for a void. Unlike the pre-auth overload, the
        /// original TransactionId is not checked.
        /// </summary>
        public static void VerifyRequestData(VoidRequest request)
        {
            PluginLogger.Log(LoggingLevel.Debug, "EFT.VerifyRequestData");

            // An empty string counts as missing, just as null does.
            if (request.OriginalIds == null || string.IsNullOrEmpty(request.OriginalIds?.EFTTransactionId))
            {
                PluginLogger.Log(LoggingLevel.Error, "Original EFTTransactionId is missing from request");
                throw new EFTArgumentException(EFTException.EFTErrorCode.MissingOrInvalid, ParamName.OriginalEFTTransactionId, "EFTTransactionId can not be empty");
            }

            if (request.CardDetails == null || string.IsNullOrEmpty(request.CardDetails?.CardNumber))
            {
                PluginLogger.Log(LoggingLevel.Error, "CardNumber is missing from request");
                throw new EFTArgumentException(EFTException.EFTErrorCode.MissingOrInvalid, ParamName.CardNumber, "CardNumber can not be empty");
            }
            // A missing expiry date is only logged, and the request still passes.
            if (request.CardDetails == null || string.IsNullOrEmpty(request.CardDetails?.CardExpiryDate))
            {
                // The 01/01 default named in this message is applied later, by
                // RequestConstructor.FillOriginal when the request is built, not here.
                PluginLogger.Log(LoggingLevel.Error, "CardExpiryDate is missing from request: date will be set to 01/01 as default");
            }
        }

        /// <summary>
        /// The checks run in order, so a request missing several fields reports only the first:
        /// transaction id, then EFT transaction id, then card number.
        /// </summary>
        public static void VerifyRequestData(FinalizePreAuthRequest request)
        {
            PluginLogger.Log(LoggingLevel.Debug, "EFT.VerifyRequestData");

            // Both original ids are required.
            if (request.OriginalIds == null || string.IsNullOrEmpty(request.OriginalIds?.TransactionId))
            {
                PluginLogger.Log(LoggingLevel.Error, "Original TransactionId is missing from request");
                throw new EFTArgumentException(EFTException.EFTErrorCode.MissingOrInvalid, ParamName.OriginalEFTTransactionId, "Original TransactionId can not be empty");
            }

            if (request.OriginalIds == null || string.IsNullOrEmpty(request.OriginalIds?.EFTTransactionId))
            {
                PluginLogger.Log(LoggingLevel.Error, "Original EFTTransactionId is missing from request");
                throw new EFTArgumentException(EFTException.EFTErrorCode.MissingOrInvalid, ParamName.OriginalEFTTransactionId, "Original EFTTransactionId can not be empty");
            }

            if (request.CardDetails == null || string.IsNullOrEmpty(request.CardDetails?.CardNumber))
            {
                PluginLogger.Log(LoggingLevel.Error, "CardNumber is missing from request");
                throw new EFTArgumentException(EFTException.EFTErrorCode.MissingOrInvalid, ParamName.CardNumber, "CardNumber can not be empty");
            }
            if (request.CardDetails == null || string.IsNullOrEmpty(request.CardDetails?.CardExpiryDate))
            {
                PluginLogger.Log(LoggingLevel.Error, "CardExpiryDate is missing from request: date will be set to 01/01 as default");
            }
        }

        /// <summary>
        /// Fills blank ids in the response from the request's original ids; ids the terminal
        /// returned are never overwritten. Only PurchaseRequest and FinalizePreAuthRequest supply
        /// values, and other request types leave blanks as they are.
        /// </summary>
        public static void VerifyOriginalIdData(BaseRequest request, TransactionResponse response)
        {
            // Each id is filled on its own, so a response with only TransactionId set still gets
            // EFTTransactionId and AdditionalId from the request.
            if (string.IsNullOrEmpty(response.Ids.TransactionId))
            {
                if (request is PurchaseRequest)
                {
                    // If OriginalIds is null, the ?. gives null and the id stays blank.
                    response.Ids.TransactionId = ((PurchaseRequest)request).OriginalIds?.TransactionId;
                }
                else if (request is FinalizePreAuthRequest)
                {
                    response.Ids.TransactionId = ((FinalizePreAuthRequest)request).OriginalIds?.TransactionId;
                }
            }
            if (string.IsNullOrEmpty(response.Ids.EFTTransactionId))
            {
                if (request is PurchaseRequest)
                {
                    response.Ids.EFTTransactionId = ((PurchaseRequest)request).OriginalIds?.EFTTransactionId;
                }
                else if (request is FinalizePreAuthRequest)
                {
                    response.Ids.EFTTransactionId = ((FinalizePreAuthRequest)request).OriginalIds?.EFTTransactionId;
                }
            }
            if (string.IsNullOrEmpty(response.Ids.AdditionalId))
            {
                if (request is PurchaseRequest)
                {
                    response.Ids.AdditionalId = ((PurchaseRequest)request).OriginalIds?.AdditionalId;
                }
                else if (request is FinalizePreAuthRequest)
                {
                    response.Ids.AdditionalId = ((FinalizePreAuthRequest)request).OriginalIds?.AdditionalId;
                }
            }

            // Card details are copied only for finalize requests. A PurchaseRequest supplies ids
            // but never card data.
            if (request is FinalizePreAuthRequest)
            {
                // Number and expiry are copied together, and only when the response has no card
                // number.
                if (string.IsNullOrEmpty(response.CardDetails?.CardNumber))
                {
                    // Creates CardDetails when the response has none, so the two assignments below
                    // have an object to write to. An existing object keeps its other fields.
                    response.CardDetails = response.CardDetails ?? new CardDetails();
                    var tmpRequest = (FinalizePreAuthRequest)request;
                    // If the request has no CardDetails, both fields become null.
                    response.CardDetails.CardNumber = tmpRequest.CardDetails?.CardNumber;
                    response.CardDetails.CardExpiryDate = tmpRequest.CardDetails?.CardExpiryDate;
                }
            }
        }

        /// <summary>
        /// Zero is always accepted. Negative amounts and amounts at or above 21474836 throw, so
        /// 21474835.99 passes and 21474836 fails.
        /// </summary>
        public static void VerifyAmount(decimal amount, ParamName paramName)
        {
            // Zero is checked before the sign test, so a zero cashback or tip returns without
            // logging anything.
            if (amount == 0) { return; }

            // Checks run in this order: sign first, then the upper bound.
            if (amount < 0)
            {
                PluginLogger.Log(LoggingLevel.Error, "Amount can't be less than zero");
                throw new EFTArgumentException(EFTException.EFTErrorCode.InvalidAmount, paramName, "Amount can't be less than zero.");
            }
            else if (amount >= 21474836)
            {
                // The check uses >=, so the bound itself is rejected even though the message says
                // "larger than".
                PluginLogger.Log(LoggingLevel.Error, "Amount can't be larger than " + 21474836.ToString());
                throw new EFTArgumentException(EFTException.EFTErrorCode.InvalidAmount, paramName, "Amount can't be larger than " + 21474836.ToString());
            }
        }

    }
}
