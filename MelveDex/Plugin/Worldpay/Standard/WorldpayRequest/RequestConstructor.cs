/*
 * Maps domain requests onto terminal request objects. Each public method picks a transaction type
 * code. It then fills a fresh WorldpayBaseRequest, or goes through FillOriginal for voids and
 * pre-auth follow-ups. Amounts become minor-unit strings through ToMinorUnits, which turns zero
 * into no value. The class has no fields, so one instance can build any number of requests.
 */
using System;
using System.Globalization;
using MelveDex.Domain.EFT;

namespace MelveDex.Plugin.Worldpay.Standard.WorldpayRequest
{
    /// <summary>
    /// Builds the requests. The transaction type codes are those the replies carry (0 sale, 12
    /// token sale, 20 refund, 13 token refund, 3 void, 2 pre-sale completion, 22 transaction, 36/37
    /// X/Z report, 400/401/405 voice, signature and cashback answers); a pre-sale is sent as 4 and
    /// a receipt request as 23.
    /// </summary>
    internal class RequestConstructor
    {
        #region Public methods

        /// <summary>
        /// Sale and pre-sale differ only in the type code passed to CreateRequest. Both read
        /// AmountBreakdown directly, which the BaseRequest check in DataValidation rejects when
        /// null.
        /// </summary>
        public WorldpayBaseRequest CreatePurchaseRequest(PurchaseRequest request)
        {
            return CreateRequest("0", request);
        }

        public WorldpayBaseRequest CreateTokenPurchaseRequest(PurchaseRequest request)
        {
            // Token variants reuse the ordinary builder and then add the token reference.
            var r = CreateRequest("12", request);
            r.TokenReference = request.Token;
            return r;
        }

        public WorldpayBaseRequest CreateRefundRequest(RefundRequest request)
        {
            return CreateRequest("20", request);
        }

        public WorldpayBaseRequest CreateTokenRefundRequest(RefundRequest request)
        {
            var r = CreateRequest("13", request);
            r.TokenReference = request.Token;
            return r;
        }

        public WorldpayBaseRequest CreatePreAuthRequest(PurchaseRequest request)
        {
            return CreateRequest("4", request);
        }

        public WorldpayVoidRequest CreateVoidRequest(VoidRequest request)
        {
            return FillOriginal(new WorldpayVoidRequest(), "3", request, request.CardDetails);
        }

        public WorldPayPreAuthConfirmationRequest CreatePreAuthConfirmationRequest(FinalizePreAuthRequest request)
        {
            return FillOriginal(new WorldPayPreAuthConfirmationRequest(), "2", request, request.CardDetails);
        }

        /// <summary>
        /// Void and pre-auth cancel both send type 3. They differ in the object built:
        /// WorldpayVoidRequest for a void, WorldPayPreAuthConfirmationRequest for this cancel.
        /// </summary>
        public WorldPayPreAuthConfirmationRequest CreatePreAuthCancelRequest(VoidRequest request)
        {
            return FillOriginal(new WorldPayPreAuthConfirmationRequest(), "3", request, request.CardDetails);
        }

        public WorldpayBaseRequest CreateSignatureVerificationRequest(bool signatureConfirmation)
        {
            // The signature answer is sent as status 1 when confirmed and 0 when refused, with no
            // amount or ids.
            return new WorldpayBaseRequest { TransactionType = "401", AuthorizationStatus = signatureConfirmation ? "1" : "0" };
        }

        public WorldpayBaseRequest CreateVoiceAuthenticationRequest(string authorisationNumber)
        {
            return new WorldpayBaseRequest { TransactionType = "400", AuthorisationCode = authorisationNumber };
        }

        public WorldpayBaseRequest CreateCashbackConfirmationRequest(decimal cashbackAmount)
        {
            // A cashback of 0 gives a null amount, so the confirmation then carries only its type
            // code.
            return new WorldpayBaseRequest { TransactionType = "405", CashbackAmount = ToMinorUnits(cashbackAmount) };
        }

        public WorldpayGetLastTransactionRequest CreateGetLastTransactionRequest(string transactionId)
        {
            return new WorldpayGetLastTransactionRequest { TransactionType = "22", TransactionId = transactionId };
        }

        public WorldpayBaseRequest CreateGetMerchantReceipt(string transactionId)
        {
            // Merchant and customer receipt requests share type 23. The only difference is the
            // AuthorizationStatus of 42 set on the merchant one.
            return new WorldpayBaseRequest { TransactionType = "23", AuthorizationStatus = "42", TransactionId = transactionId };
        }

        public WorldpayBaseRequest CreateGetCustomerReceipt(string transactionId)
        {
            return new WorldpayBaseRequest { TransactionType = "23", TransactionId = transactionId };
        }

        public WorldpayBaseRequest CreateGetXReportRequest()
        {
            return new WorldpayBaseRequest { TransactionType = "36" };
        }

        public WorldpayBaseRequest CreateGetZReportRequest()
        {
            return new WorldpayBaseRequest { TransactionType = "37" };
        }

        #endregion

        #region Private methods

        private static WorldpayBaseRequest CreateRequest(string transactionType, BaseRequest request)
        {
            // Only the total and cashback are copied; the tip amount never reaches the request.
            return new WorldpayBaseRequest
            {
                TransactionType = transactionType,
                TotalAmount = ToMinorUnits(request.AmountBreakdown.TotalAmount),
                CashbackAmount = ToMinorUnits(request.AmountBreakdown.CashbackAmount),
                TransactionId = request.TransactionId
            };
        }

        /// <summary>
        /// A missing expiry date is sent as 01/01 (0101).
        /// </summary>
        private static T FillOriginal<T>(T r, string transactionType, BaseRequest request, CardDetails card) where T : WorldpayVoidRequest
        {
            r.TransactionType = transactionType;
            // Unlike CreateRequest, this tolerates a null breakdown and treats it as a zero total,
            // which ToMinorUnits turns into a null field.
            r.TotalAmount = ToMinorUnits(request.AmountBreakdown?.TotalAmount ?? 0);
            r.TransactionId = request.TransactionId;
            r.EFTTransactionId = request.OriginalIds?.EFTTransactionId;
            r.CardNumber = card?.CardNumber;
            r.CardExpiryDate = string.IsNullOrEmpty(card?.CardExpiryDate) ? "0101" : card.CardExpiryDate;
            return r;
        }

        /// <summary>
        /// 12.50 gives "1250"; zero gives null, so the field is not sent.
        /// </summary>
        private static string ToMinorUnits(decimal amount)
        {
            // Math.Round with no mode rounds halves to even. So 0.125 becomes 12.5 and then 12
            // minor units, while 0.135 becomes 13.5 and then 14.
            return amount == 0 ? null : ((long)Math.Round(amount * 100)).ToString(CultureInfo.InvariantCulture);
        }

        #endregion
    }
}
