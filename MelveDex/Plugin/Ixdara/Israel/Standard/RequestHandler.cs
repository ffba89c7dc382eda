/*
 * Builds payment-terminal request objects for the discovery and authorization steps from a generic
 * payment request. Both builders turn the caller's transaction type into a charge or refund code
 * through GetTransactionType. For cancellations, both copy the original EFT transaction id into
 * either TRANS_ID or UID, depending on how many dash-separated parts the id has. The authorization
 * builder also picks a credit term from the tender type and, for installment tenders, fills in the
 * payment count and amounts. The class holds no state, and each call returns a new object.
 */
using MelveDex.Domain.EFT;
using MX.Commands.Payment;
using MX.Models.CommandsStruct;
using System;
using System.Linq;
using Ixdara.Israel.Standard.COM.Objects;

namespace MelveDex.Plugin.Ixdara.Israel.Standard
{
    internal static class RequestHandler
    {
        #region Discovery Transactions

        /// <summary>
        /// Copies the total, currency and manual-entry flag from the request into the discovery
        /// details; cancellations also get MTI "400" and the original id.
        /// </summary>
        public static DISCOVERY CreateDiscoveryRequest(BaseRequest request, TransactionIdentification originalIds, TransactionType transType)
        {
            if (request == null)
            {
                // With no request, a fixed 0.01 ILS discovery is returned, but transType still
                // chooses the charge or refund code and originalIds is ignored.
                return new DISCOVERY(new discoverTransactionDetails(0.01m, (int)ISOCurrencyCode.ILS, GetTransactionType(transType), false, String.Empty, false, false, true, true, false),
                    60, 0, false);
            }

            var details = new discoverTransactionDetails(
                 request.AmountBreakdown.TotalAmount,
                 (int)request.AmountBreakdown.CurrencyCode,
                 GetTransactionType(transType),
                 false,
                 null,
                 request.ManualEntry,
                 false,
                 true,
                 true,
                 false);
            // Takes the value of the first additional-data entry whose key is contained in
            // VoiceAuthCode; it stays null when nothing matches or AdditionalData is null.
            details.AUTH_CODE = request.AdditionalData?
                .Where(data => AdditionalDataString.VoiceAuthCode.Contains(data.Key))
                .Select(data => data.Value)
                .FirstOrDefault();

            // Set MTI as 400 for reversal requests.
            if (transType == TransactionType.Cancellation)
            {
                // Detect whether it's DCOM or NDCOM reversal.
                details.MTI = "400";
                // An empty or whitespace id sets neither TRANS_ID nor UID, while MTI stays "400".
                // For example, "123-456" splits into two parts and goes to TRANS_ID, while "123"
                // or "1-2-3" goes to UID.
                if (!String.IsNullOrWhiteSpace(originalIds?.EFTTransactionId))
                {
                    // Non-DCOM reversal.
                    if (originalIds?.EFTTransactionId.Split('-').Length == 2)
                    {
                        details.TRANS_ID = originalIds?.EFTTransactionId;
                    }
                    else
                    {
                        // DCOM reversal.
                        details.UID = originalIds?.EFTTransactionId;
                    }
                }
            }

            return new DISCOVERY(details, 60, 0, false);
        }

        /// <summary>
        /// Builds a fixed balance-check discovery of 0.01 ILS that does not depend on any request.
        /// </summary>
        public static DISCOVERY CreateDiscoveryRequest()
        {
            return new DISCOVERY(new discoverTransactionDetails(
                0.01m,
                (int)ISOCurrencyCode.ILS,
                IxdaraTransactionType.BalanceCheck,
                false,
                "",
                false,
                false,
                true,
                true,
                false),
                60, 0, false);
        }

        #endregion Discovery Transactions

        #region AUTHORIZE Transactions

        /// <summary>
        /// The request is dereferenced without a null check here, unlike in the discovery builder;
        /// installments is only read when the tender type is Installments.
        /// </summary>
        public static AUTHORIZE CreateAuthorizeRequest(BaseRequest request, TransactionIdentification originalIds, Installments installments, TransactionType transType)
        {
            var details = new transactionDetails(
                false,
                GetTransactionType(transType),
                request.AmountBreakdown.TotalAmount,
                (int)request.AmountBreakdown.CurrencyCode,
                null,
                GetCreditTerm(request),
                2)
            {
                BATCH_ID = request.AdditionalData?
                    .Where(data => AdditionalDataString.BatchId.Contains(data.Key))
                    .Select(data => data.Value)
                    .FirstOrDefault(),
                AUTH_NUM = request.AdditionalData?
                    .Where(data => AdditionalDataString.VoiceAuthCode.Contains(data.Key))
                    .Select(data => data.Value)
                    .FirstOrDefault()
            };

            // On CANCEL transactions, add the UID as TransactionIdentification.EFTTransactionId
            if (transType == TransactionType.Cancellation)
            {
                // Detect whether it's DCOM or NDCOM reversal.
                if (!String.IsNullOrWhiteSpace(originalIds?.EFTTransactionId))
                {
                    // Non-DCOM reversal.
                    if (originalIds?.EFTTransactionId.Split('-').Length == 2)
                    {
                        details.TRANS_ID = originalIds?.EFTTransactionId;
                    }
                    else
                    {
                        // DCOM reversal.
                        details.UID = originalIds?.EFTTransactionId;
                    }
                }
            }

            // If it's "Installments" or "Credit" transaction
            if (request.TenderType == TenderType.Installments)
            {
                // Amount of installments is empty ("Peulot" type 3)
                if (installments.FirstAmount == 0m && installments.OtherAmount == 0m)
                {
                    // This overwrites the credit term set in the constructor with the numeric text
                    // of Credit, and sends only the count as three digits, so 12 becomes "012".
                    details.CREDIT_TERMS = IxdaraCreditTerm.Credit.ToString();
                    details.PAYMENTS_NUMBER = installments.NumberOfInstallments.ToString("000");
                }
                // Amount of Installments is set ("Peulot" type 2)
                else
                {
                    details.CREDIT_TERMS = IxdaraCreditTerm.Installments.ToString();

                    // For example, a total of 100.00 over 3 installments gives next = floor(33.33)
                    // = 33 and first = 100 - 2*33 = 34. If NumberOfInstallments is zero, this line
                    // throws DivideByZeroException.
                    decimal nextPaymentAmount = Math.Floor(request.AmountBreakdown.TotalAmount / installments.NumberOfInstallments);
                    decimal firstPaymentAmount = request.AmountBreakdown.TotalAmount - ((installments.NumberOfInstallments - 1) * nextPaymentAmount);

                    details.PAYMENTS_NUMBER = (installments.NumberOfInstallments - 1).ToString("000"); // First amount is calculated separately, remainder in installments.
                    // Amounts are multiplied by 100 and padded to twelve digits, so 33 becomes
                    // "000000003300" and 34 becomes "000000003400".
                    details.NEXT_PAYMENT_AMOUNT = (nextPaymentAmount * 100).ToString("000000000000");
                    details.FIRST_PAYMENT_AMOUNT = (firstPaymentAmount * 100).ToString("000000000000");
                }
            }

            return new AUTHORIZE(details, 0, false);
        }

        #endregion AUTHORIZE Transactions

        #region Transaction Type

        /// <summary>
        /// Approve, Capture and Cancellation map to Charge; every other transaction type maps to
        /// Refund.
        /// </summary>
        private static int GetTransactionType(TransactionType transType)
        {
            if (transType == TransactionType.Approve ||
                transType == TransactionType.Capture ||
                transType == TransactionType.Cancellation)
            {
                return IxdaraTransactionType.Charge;
            }

            return IxdaraTransactionType.Refund;
        }

        #endregion Transaction Type

        #region Credit Term

        /// <summary>
        /// Immediate, IsraCredit and Regular map one to one, and every other tender type falls back
        /// to Regular. For Installments, that value is later replaced in CreateAuthorizeRequest.
        /// </summary>
        private static int GetCreditTerm(BaseRequest request)
        {
            switch (request.TenderType)
            {
                case TenderType.Immediate: return IxdaraCreditTerm.Immediate;    // Inmediata
                case TenderType.IsraCredit: return IxdaraCreditTerm.IsraCredit;  // Isracard Credit
                case TenderType.Regular: return IxdaraCreditTerm.Regular;
                default: return IxdaraCreditTerm.Regular;
            }
        }

        #endregion Credit Term
    }
}
