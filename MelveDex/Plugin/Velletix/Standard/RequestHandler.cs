/*
 * Maps MelveDex purchase, refund and payment requests onto Velletix transaction and payment
 * details; purchase and refund differ only in the authorization type passed to one shared builder,
 * and all three take their amounts from a single helper.
 */
using System;
using MelveDex.Domain.EFT;
using MelveDex.Plugin.Velletix.Standard.VelletixService;
using TransactionDetails = MelveDex.Plugin.Velletix.Standard.VelletixService.TransactionDetails;

namespace MelveDex.Plugin.Velletix.Standard
{
    /// <summary>
    /// Builds the Velletix service requests from MelveDex requests.
    /// </summary>
    internal static class RequestHandler
    {
        /// <summary>Authorization type of a sale; 1 is a refund (see ResponseHandler).</summary>
        private const int Sale = 0;
        private const int Refund = 1;

        public static TransactionDetails CreatePurchaseRequest(PurchaseRequest request)
        {
            // The MelveDex transaction id travels as the card acceptor reference, which
            // ResponseHandler reads back into TransactionId.
            return CreateTransaction(request.AmountBreakdown, request.TransactionId, Sale);
        }

        public static TransactionDetails CreateRefundRequest(RefundRequest request)
        {
            return CreateTransaction(request.AmountBreakdown, request.TransactionId, Refund);
        }

        /// <summary>
        /// Carries only the processor id and the amounts, with no authorization type or transaction
        /// reference.
        /// </summary>
        public static PaymentDetails CreatePaymentRequest(AmountBreakdown amountBreakdown, Guid paymentProcessorId)
        {
            return new PaymentDetails()
            {
                PaymentProcessorId = paymentProcessorId,
                Amount = Amounts(amountBreakdown)
            };
        }

        private static TransactionDetails CreateTransaction(AmountBreakdown amountBreakdown, string transactionId, int authorizationType)
        {
            return new TransactionDetails()
            {
                AuthorizationType = authorizationType,
                CardAcceptorTransactionReference = transactionId,
                Amount = Amounts(amountBreakdown)
            };
        }

        /// <summary>
        /// Amount and TotalAmount both receive the total, so tip, cashback and surcharge are not
        /// subtracted from it; the currency enum is sent as its integer value.
        /// </summary>
        private static TransactionAmount Amounts(AmountBreakdown amountBreakdown)
        {
            return new TransactionAmount()
            {
                Amount = amountBreakdown.TotalAmount,
                TotalAmount = amountBreakdown.TotalAmount,
                Gratuity = amountBreakdown.TipAmount,
                Cashback = amountBreakdown.CashbackAmount,
                Surcharge = amountBreakdown.SurchargeAmount,
                CurrencyId = (int)amountBreakdown.CurrencyCode
            };
        }
    }
}
