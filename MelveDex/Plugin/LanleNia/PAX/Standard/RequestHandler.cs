/*
 * Builds the JSON request strings sent to the terminal. Each public builder fills a GPBaseRequest
 * with the merchant credentials, a transaction type and only the fields its operation needs, then
 * serializes it with Json.NET. Unset fields drop out because of the model's null handling.
 * Purchase and refund builders validate the amount breakdown first, and every amount-bearing
 * builder converts the decimal total to a cent string. The static UseUniquePOSId switch decides
 * whether the POS transaction id is included.
 */
namespace MelveDex.Plugin.LanleNia.PAX.Standard
{
    using MelveDex.Core;
    using MelveDex.Domain;
    using MelveDex.Domain.EFT;
    using global::LanleNia.PAX.Standard.COM.Model;
    using MelveDex.Domain.ExternalAccessoryManagement;
    using Newtonsoft.Json;
    using System;

    internal class RequestHandler
    {
        /// <summary>
        /// These values go into transaction_type. ResponseHandler.GetTransactionType maps CHARGE
        /// and REFUND back when it reads payment types.
        /// </summary>
        private static readonly string PURCHASE = "CHARGE";
        private static readonly string REFUND = "REFUND";
        private static readonly string INQYIRY = "INQUIRY";

        /// <summary>
        /// Static, so setting it changes every later request built by any caller. While it is
        /// false, pos_transaction_id is never sent.
        /// </summary>
        public static bool UseUniquePOSId { get; set; }

        public static string CreatePurchaseRequest(PurchaseRequest request, string merchantId, string merchantKey)
        {
            // Must run before the initializer below, which dereferences AmountBreakdown. A null
            // breakdown therefore surfaces as an EFTArgumentException rather than a
            // NullReferenceException.
            ValidateAmountBreakdown(request.AmountBreakdown);

            var model = new GPBaseRequest
            {
                MerchantId = merchantId,
                MerchantKey = merchantKey,
                TransactionType = PURCHASE,
                Amount = ParseAmount(request.AmountBreakdown.TotalAmount),
                Subject = "Purchase from MelveDex",
                Currency = request.AmountBreakdown.CurrencyCode.ToString()
            };
            // A null or empty TransactionId is skipped even when the switch is on, which leaves
            // the field out of the JSON.
            if (UseUniquePOSId && !string.IsNullOrEmpty(request.TransactionId))
                model.PosTransactionId = request.TransactionId;
            return JsonConvert.SerializeObject(model);
        }

        public static string CreateRefundRequest(RefundRequest request, string merchantId, string merchantKey)
        {
            ValidateAmountBreakdown(request.AmountBreakdown);

            GPBaseRequest model;
            // A refund is linked when the original EFT transaction id is present. The
            // null-conditional sends a missing OriginalIds to the unlinked branch instead of
            // throwing.
            if (!string.IsNullOrEmpty(request.OriginalIds?.EFTTransactionId))
            {
                model = new GPBaseRequest
                {
                    MerchantId = merchantId,
                    MerchantKey = merchantKey,
                    TransactionType = REFUND,
                    Amount = ParseAmount(request.AmountBreakdown.TotalAmount),
                    Identifier = request.OriginalIds.EFTTransactionId,
                    Subject = "Linked Refund from MelveDex",
                    Currency = request.AmountBreakdown.CurrencyCode.ToString()
                };
                if (UseUniquePOSId && !string.IsNullOrEmpty(request.TransactionId))
                    model.PosTransactionId = request.TransactionId;
            }
            else
            {
                // The unlinked refund carries the same fields as the linked one, except that it
                // has no identifier and uses a different subject.
                model = new GPBaseRequest
                {
                    MerchantId = merchantId,
                    MerchantKey = merchantKey,
                    TransactionType = REFUND,
                    Amount = ParseAmount(request.AmountBreakdown.TotalAmount),
                    Subject = "Refund from MelveDex",
                    Currency = request.AmountBreakdown.CurrencyCode.ToString()
                };
                if (UseUniquePOSId && !string.IsNullOrEmpty(request.TransactionId))
                    model.PosTransactionId = request.TransactionId;
            }
            return JsonConvert.SerializeObject(model);
        }

        /// <summary>
        /// Builds a REFUND-typed request shaped like a linked refund. If OriginalIds or its EFT id
        /// is null, Identifier stays null and is omitted from the JSON.
        /// </summary>
        public static string CreateVoidRequest(VoidRequest request, string merchantId, string merchantKey)
        {
            var model = new GPBaseRequest
            {
                MerchantId = merchantId,
                MerchantKey = merchantKey,
                TransactionType = REFUND,
                Amount = ParseAmount(request.AmountBreakdown.TotalAmount),
                Identifier = request.OriginalIds?.EFTTransactionId,
                Subject = "Linked Refund from MelveDex",
                Currency = request.AmountBreakdown.CurrencyCode.ToString()
            };
            if (UseUniquePOSId && !string.IsNullOrEmpty(request.TransactionId))
                model.PosTransactionId = request.TransactionId;
            return JsonConvert.SerializeObject(model);
        }

        public static string CreateGetTransactionRequest(TransactionIdentification transactionIdentification, string merchantId, string merchantKey)
        {
            // Only the identification object itself is required. A null AdditionalId or
            // EFTTransactionId just leaves reference_id or identifier out.
            ValidateTransactionIdentificatin(transactionIdentification);

            var model = new GPBaseRequest
            {
                MerchantId = merchantId,
                MerchantKey = merchantKey,
                TransactionType = INQYIRY,
                ReferenceId = transactionIdentification.AdditionalId,
                Identifier = transactionIdentification.EFTTransactionId,
                Subject = "Inquiry from MelveDex"
            };
            if (UseUniquePOSId && !string.IsNullOrEmpty(transactionIdentification.TransactionId))
                model.PosTransactionId = transactionIdentification.TransactionId;
            return JsonConvert.SerializeObject(model);
        }

        /// <summary>
        /// Asks for the most recent transaction through scope "last", with no amount or
        /// identifiers. The print builder below differs only by adding Action "print".
        /// </summary>
        public static string CreateGetLastTransactionRequest(string merchantId, string merchantKey)
        {
            var model = new GPBaseRequest
            {
                MerchantId = merchantId,
                MerchantKey = merchantKey,
                TransactionType = INQYIRY,
                Scope = "last"
            };
            return JsonConvert.SerializeObject(model);
        }

        public static string CreatePrintLastTransactionRequest(string merchantId, string merchantKey)
        {
            var model = new GPBaseRequest
            {
                MerchantId = merchantId,
                MerchantKey = merchantKey,
                TransactionType = INQYIRY,
                Scope = "last",
                Action = "print"
            };
            return JsonConvert.SerializeObject(model);
        }

        /// <summary>
        /// Scales to cents, and the int cast truncates toward zero. For example, 12.34 becomes 1234
        /// and "1234", while 12.345 becomes 1234.5 and also "1234". A total above int.MaxValue
        /// cents, about 21.47 million units, is logged and rejected.
        /// </summary>
        private static string ParseAmount(decimal amount)
        {
            var amountInCents = amount * 100;
            if (amountInCents > int.MaxValue)
            {
                PluginLogger.Log(LoggingLevel.Error, $"Parsing amount {amount} failed");
                throw new EFTArgumentException(EFTException.EFTErrorCode.EftErrorArgumentOutOfRange, ParamName.TotalAmount, "TotalAmount exceeds the max value");
            }
            return ((int)amountInCents).ToString();
        }

        /// <summary>
        /// Throws only when the whole identification object is null; the individual ids inside it
        /// are not checked here.
        /// </summary>
        private static void ValidateTransactionIdentificatin(TransactionIdentification transactionIdentification)
        {
            if (transactionIdentification == null)
            {
                PluginLogger.Log(LoggingLevel.Error, "Transaction ids are missing");
                throw new EFTArgumentException(EFTException.EFTErrorCode.EftErrorArgumentOutOfRange, ParamName.OriginalIds, "Transaction ids are missing");
            }
        }

        private static void ValidateAmountBreakdown(AmountBreakdown amountBreakdown)
        {
            if (amountBreakdown == null)
            {
                PluginLogger.Log(LoggingLevel.Error, "AmountBreakdown can't be null");
                throw new EFTArgumentException(EFTException.EFTErrorCode.EftErrorArgumentOutOfRange, ParamName.AmountBreakdown, "AmountBreakdown can't be null");
            }
            // After the null check, the checks on the total, surcharge and cashback amounts are
            // delegated to AmountService.
            AmountService.ValidateAmountExceedingUIntValue(ParamName.TotalAmount, amountBreakdown.TotalAmount);
            AmountService.ValidateAmountNotIncluded(ParamName.SurchargeAmount, amountBreakdown.SurchargeAmount);
            AmountService.ValidateAmountNotIncluded(ParamName.CashbackAmount, amountBreakdown.CashbackAmount);
        }
    }
}
