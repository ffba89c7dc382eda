/*
 * Builds a MelveDex TransactionResponse from a Velletix TransactionManager: ids, two-decimal
 * amounts and transaction type come straight from the transaction, and card details, receipts,
 * status and result code come from its first payment. ProcessTransactionResponse is the only
 * public entry point, and the private helpers map Velletix integer codes onto MelveDex enums and
 * display strings. AuthorizationStatus is set in stages, so later steps overwrite earlier ones:
 * cancellation, then the last receipt's outcome, then any verification requirement. The EFT
 * message is derived last, from whatever status survives.
 */
using System;
using System.Linq;
using System.Runtime.ConstrainedExecution;
using MelveDex.Domain;
using MelveDex.Domain.EFT;

namespace MelveDex.Plugin.Velletix.Standard
{
    class ResponseHandler
    {
        /// <summary>
        /// Converts the Velletix TransactionManager into a MelveDex
        /// TransactionResponse object
        /// </summary>
        /// <param name="manager">The serialized Velletix response</param>
        /// <param name="receiptWidth">The receipt column width</param>
        public static TransactionResponse ProcessTransactionResponse(VelletixService.TransactionManager manager, int receiptWidth)
        {
            var transaction = manager.Transaction;
            var managerInfo = new ManagerInfo(manager);
            // Only the first payment is read. With no payments this is null, so AdditionalId
            // becomes empty and the whole card, receipt and result-code block is skipped, leaving
            // ResultCode and VerificationMethod at their defaults.
            var payment = transaction.Payments.FirstOrDefault();
            // Each amount is formatted with "0.00" and parsed back, which rounds it to two
            // decimals and gives the decimal a scale of two, for example 10.5 becomes "10.50" and
            // then 10.50m. Both steps use the current culture, so the decimal separator matches on
            // the way back.
            var response = new TransactionResponse()
            {
                Ids = new TransactionIdentification()
                {
                    TransactionId = transaction.CardAcceptorTransactionReference,
                    EFTTransactionId = transaction.Id.ToString(),
                    AdditionalId = payment?.Id ?? String.Empty
                },
                AmountBreakdown = new AmountBreakdown()
                {
                    TotalAmount = Convert.ToDecimal(String.Format("{0:0.00}", transaction.Amount.TotalAmount)),
                    TipAmount = Convert.ToDecimal(String.Format("{0:0.00}", transaction.Amount.Gratuity)),
                    CashbackAmount = Convert.ToDecimal(String.Format("{0:0.00}", transaction.Amount.Cashback)),
                    SurchargeAmount = Convert.ToDecimal(String.Format("{0:0.00}", transaction.Amount.Surcharge)),
                    CurrencyCode = (CurrencyCode)transaction.Amount.CurrencyId
                },
                TenderType = TenderType.NotSet,
                TransactionType = GetTransactionType(transaction.AuthorizationType)
            };

            // If transaction was cancelled and manager never responds, set status cancelled
            if (manager.Status?.ReasonCode == 9 ||
                managerInfo.StatusData == ReasonCode.Cancel)
            {
                // This is only a first guess; when a payment has receipts, the last receipt's
                // outcome below replaces it.
                response.AuthorizationStatus = AuthorizationStatus.Cancelled;
            }

            // Add card details if a payment was made
            if (payment != null)
            {
                response.CardDetails = new CardDetails()
                {
                    CardIssuer = payment.CardDetails.CardSchemeName,
                    CardExpiryDate = payment.CardDetails.ExpiryDateMM + "/" + payment.CardDetails.ExpiryDateYY,
                    CardNumber = payment.CardDetails.StarredPrimaryAccountNumber
                };

                // Get print receipts
                var printData = payment.PrintReceipts.ReceiptPrintData;
                // The last receipt entry alone decides the authorization status and the
                // verification method, whatever its receipt type.
                if (printData != null && printData.Length > 0)
                {
                    // Update status and verification method
                    response.AuthorizationStatus = GetAuthStatus(printData[printData.Length-1].ReceiptData.Outcome.TransactionOutcome);
                    response.VerificationMethod = GetVerificationMethod(printData[printData.Length - 1].ReceiptData.CardholderVerificationMethod);
                    // Extract receipts
                    foreach (var rcpt in printData)
                    {
                        // Type 1 fills the customer copy and type 2 the merchant copy, while other
                        // types are ignored. If a type repeats, the later entry wins.
                        if (rcpt.ReceiptType == 1)
                            response.CustomerReceipt = ReceiptParsing.ProcessReceipt(rcpt, receiptWidth, ReceiptType.CustomerCopy);
                        else if (rcpt.ReceiptType == 2)
                            response.MerchantReceipt = ReceiptParsing.ProcessReceipt(rcpt, receiptWidth, ReceiptType.MerchantCopy);
                    }
                }
                
                // The manager info's status takes precedence when it is positive, then the
                // manager's own reason code, then 0. For example, StatusData 0 with
                // Status.ReasonCode 9 gives 9, and a null Status gives 0.
                int reasonCode;
                if ((int)managerInfo.StatusData > 0)
                    reasonCode = (int) managerInfo.StatusData;
                else if (manager.Status != null)
                    reasonCode = manager.Status.ReasonCode;
                else
                    reasonCode = 0;
                response.ResultCode = GetResultCode(reasonCode);
                // This runs after the receipt outcome, so a signature, address or voice-referral
                // code overrides that status with PendingVoid.
                AddVerificationInfo(ref response, (VelletixService.PaymentManagerProcessing)manager.Status?.StatusData, reasonCode);
            }

            // This is computed after every status change, so it reflects the final status.
            // PendingVoid and NotAuthorized fall to the default and give an empty message.
            response.EftMessage = GetEFTMessage(response.AuthorizationStatus);
            return response;
        }

        /// <summary>
        /// Appends one verification prompt and sets the status to PendingVoid for each reason code
        /// that needs operator action; any other code leaves the response untouched. The cases here
        /// match the codes that GetResultCode reports as ActionRequired, except NoConnection.
        /// </summary>
        private static void AddVerificationInfo(ref TransactionResponse transaction, VelletixService.PaymentManagerProcessing paymentManager, int reasonCode)
        {
            switch(reasonCode)
            {
				case (int)ReasonCode.SignatureRequired:
                case (int)ReasonCode.SignatureVerification:
					transaction.AuthorizationStatus = AuthorizationStatus.PendingVoid;
                    transaction.VerificationInfo.Add(new Verification()
                    {
                        DataType = DataType.Text,
                        VerificationType = VerificationType.Check,
                        DisplayText = "Please verify signature on receipt matches signature on card"
                    });
                    break;
                // For this case the payment manager's StatusData must hold an address verification
                // result, because it is cast to one to build the prompt text.
                case (int)ReasonCode.AddressVerificationFailed:
					transaction.AuthorizationStatus = AuthorizationStatus.PendingVoid;
                    transaction.VerificationInfo.Add(new Verification()
                    {
                        DataType = DataType.Text,
                        VerificationType = VerificationType.YesNoText,
                        DisplayText = GetVerificationString((VelletixService.VerifyAddressVerificationResult)paymentManager.StatusData)
                    });
                    break;
                case (int)ReasonCode.VoiceReferral:
					transaction.AuthorizationStatus = AuthorizationStatus.PendingVoid;
                    transaction.VerificationInfo.Add(new Verification()
                    {
                        DataType = DataType.Numeric,
                        VerificationType = VerificationType.VoiceAuthCode,
                        DisplayText = "Please provide voice authentication code"
                    });
                    break;
            }
        }

        /// <summary>
        /// Outcomes 1 and 3 both count as authorized. Any value other than 1 to 4 becomes
        /// NotAuthorized rather than being rejected.
        /// </summary>
        private static AuthorizationStatus GetAuthStatus(int transactionOutcome)
        {
            switch (transactionOutcome)
            {
                case 1:
                    return AuthorizationStatus.Authorized;
                case 2:
                    return AuthorizationStatus.Declined;
                case 3:
                    return AuthorizationStatus.Authorized;
                case 4:
                    return AuthorizationStatus.Cancelled;
                default:
                    return AuthorizationStatus.NotAuthorized;
            }
        }

        /// <summary>
        /// The four verification codes all return ActionRequired, and NoConnection is logged and
        /// returned as SystemError. Every other code, including 0 from the fallback above, counts
        /// as Success.
        /// </summary>
        private static ResultCode GetResultCode(int reasonCode)
        {
            switch (reasonCode)
            {
                case (int)ReasonCode.SignatureRequired:
                case (int)ReasonCode.AddressVerificationFailed:
                case (int)ReasonCode.VoiceReferral:
                case (int)ReasonCode.SignatureVerification:
                    return ResultCode.ActionRequired;
                case (int)ReasonCode.NoConnection:
                    PluginLogger.Log(LoggingLevel.Error, "Check internet connection. ReasonCode: 55");
                    return ResultCode.SystemError;
                default:
                    return ResultCode.Success;
            }
        }

        /// <summary>
        /// Several Velletix values share one method: 0 and 1 map to none, 3 and 6 to signature, and
        /// 5 and 7 to not applicable. Value 8 and anything above 11 give Unknown.
        /// </summary>
        private static EFTVerificationMethod GetVerificationMethod(int verification)
        {
            switch (verification)
            {
                case 0:
                case 1:
                    return EFTVerificationMethod.NoVerification;
                case 2:
                    return EFTVerificationMethod.PIN;
                case 3:
                case 6:
                    return EFTVerificationMethod.Signature;
                case 4:
                    return EFTVerificationMethod.OBD;
                case 5:
                case 7:
                    return EFTVerificationMethod.NotApplicable;
                case 9:
                    return EFTVerificationMethod.Mobile;
                case 10:
                    return EFTVerificationMethod.OfflinePIN;
				case 11:
					return EFTVerificationMethod.CDCVM;
				default:
                    return EFTVerificationMethod.Unknown;
            }
        }

        /// <summary>
        /// Gives a four-line yes/no prompt, for example "House number: Full match.\nPostcode: No
        /// match.\nCSC: Not checked.\nAccept?".
        /// </summary>
        private static string GetVerificationString(VelletixService.VerifyAddressVerificationResult verificationResult)
        {
            return "" +
                "House number: " + GetMatchLevelString(verificationResult.AddressVerificationSystemHouseNumberResult) + "\n" +
                "Postcode: " + GetMatchLevelString(verificationResult.AddressVerificationSystemPostcodeResult) + "\n" +
                "CSC: " + GetMatchLevelString(verificationResult.CardSecurityCodeResult) + "\n" +
                "Accept?";
        }

        /// <summary>
        /// Only 0, 1, 2, 4 and 8 are recognised, so a value such as 3 or 6 yields the error text
        /// instead of being treated as a combination.
        /// </summary>
        private static string GetMatchLevelString(int matchLevel)
        {
            switch(matchLevel)
            {
                case 0:
                    return "Not set.";
                case 1:
                    return "Not checked.";
                case 2:
                    return "Full match.";
                case 4:
                    return "No match.";
                case 8:
                    return "Partial match";
                default:
                    return "Error - unknown result.";
            }
        }

        /// <summary>
        /// Authorisation types 0 and 2 to 6 all map to Purchase, and 1 maps to Refund. Unrecognised
        /// values map to NotSet rather than throwing.
        /// </summary>
        private static TransactionType GetTransactionType(int authorisationType)
        {
            switch(authorisationType)
            {
                case 0:
                case 2:
                case 3:
                case 4:
                case 5:
                case 6:
                    return TransactionType.Purchase;
                case 1:
                    return TransactionType.Refund;
                default:
                    return TransactionType.NotSet;
            }
        }

        private static string GetEFTMessage(AuthorizationStatus authorizationStatus)
        {
            switch(authorizationStatus)
            {
                case AuthorizationStatus.Authorized:
                    return "Payment authorized";
                case AuthorizationStatus.Declined:
                    return "Payment not authorized";
                case AuthorizationStatus.Cancelled:
                    return "Payment cancelled";
                default:
                    return "";
            }
        }
    }
}
