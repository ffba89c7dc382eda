/*
 * Connects the host's payment interfaces to a card terminal through the dal member of an
 * EAManagement instance. Most operations log the call, validate any request they take, await the
 * matching dal call and log the result. Purchase, refund and void requests go through
 * ValidateRequestData first, and void also checks the terminal's last transaction. Messages raised
 * by the dal's ComBridgeEvent reach the host through OnComBridgeEventActivated, OnProgressUpdate
 * and then the ProgressUpdate event. In methods with a try block, EngineException passes through
 * unchanged and any other exception is logged and rethrown as an EFTException with a
 * method-specific code.
 */
using MelveDex.Core;
using MelveDex.Domain;
using MelveDex.Plugin.Nets.Standard.ComBridge;
using MelveDex.Domain.EFT;
using MelveDex.Domain.ExternalAccessoryManagement;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Linq;

namespace MelveDex.Plugin.Nets.Standard
{
    public class EFT : IEFT, IPayFeatureFlag, IPED, IReport, IOfflineEFT, ICardData, IVoiceAuthentication, IVerification, ISignatureVerification, ICancel
    {
        /// <summary>
        /// These flags tell the host where each feature comes from. Cashback, tip, surcharge and
        /// tax amounts are supplied by the POS and not entered on the terminal. Standalone refunds
        /// are supported but referenced refunds are not, and receipts come back inside the
        /// transaction response.
        /// </summary>
        public bool IsCashbackFromPOS => true;
        public bool IsCashbackOnTerminal => false;
        public bool IsTipFromPOS => true;
        public bool IsTipOnTerminal => false;
        public bool IsSurchargeFromPOS => true;
        public bool IsTaxFromPOS => true;
        public bool IsManualEntryFromPOS => false;
        public bool IsMOTOFromPOS => false;
        public bool IsTokenInResponse => false;
        public bool IsTokenEFT => false;
        public bool IsReferencedRefund => false;
        public bool IsStandaloneRefund => true;
        public bool IsProductLevelBlocking => false;
        public bool IsVoidAny => false;
        public bool IsVoucher => false;
        public bool IsReceiptInResponse => true;
        public bool IsVoidHandledAsRefund => false;
        public bool IsForceFlagPossible => false;
        public bool IsInstallmentFromPOS => false;
        public bool IsInstallmentFromPED => false;
        public event EFTProgressUpdate ProgressUpdate;

        /// <summary>
        /// Kept as the concrete EAManagement so its dal member can be reached. It is assigned only
        /// in the constructor.
        /// </summary>
        private EAManagement EaManagement { get; set; }


        /// <summary>
        /// Fails at construction unless the caller passes the concrete EAManagement, so a wrong
        /// implementation is reported at once rather than at the first transaction.
        /// </summary>
        public EFT(IEAManagement eaManagement)
        {
            if (eaManagement is EAManagement management)
            {
                EaManagement = management;
            }
            else
            {
                PluginLogger.Log(LoggingLevel.Error, "Unknown EA management");
                throw new EAException(EAException.EAErrorCode.GeneralError, "Unknown EA management");
            }

            // When dal is null, no progress events are wired. A later call that reaches dal then
            // throws NullReferenceException, which the methods with a catch-all handler rethrow as
            // a GeneralError EFTException.
            if (EaManagement.dal != null)
            {
                EaManagement.dal.ComBridgeEvent += OnComBridgeEventActivated;
            }
        }


        /// <summary>
        /// Validates the request, runs an online purchase, then makes sure both receipt slots are
        /// filled before returning.
        /// </summary>
        public async Task<TransactionResponse> PurchaseAsync(PurchaseRequest purchaseRequest)
        {
            PluginLogger.Log(LoggingLevel.Verbose, $"PurchaseAsync()");

            try
            {
                PluginLogger.Log(LoggingLevel.Debug, purchaseRequest.ToString());
                ValidateRequestData(purchaseRequest);

                var response = await EaManagement.dal.PurchaseAsync(purchaseRequest);

                // A merchant receipt that is missing or has at most one line is replaced by the
                // customer receipt, which may itself be null. For example, a 1-line merchant
                // receipt and a 20-line customer receipt leave both slots holding the customer
                // receipt. The else branch copies the merchant receipt into an empty customer slot
                // only when the merchant receipt has two or more lines.
                if (response.MerchantReceipt == null || response.MerchantReceipt.Lines.Count <= 1)
                {
                    response.MerchantReceipt = response.CustomerReceipt;
                }
                else if(response.CustomerReceipt == null)
                {
                    response.CustomerReceipt = response.MerchantReceipt;
                }                

                PluginLogger.Log(LoggingLevel.Debug, response.ToString());
                return response;
            }
            catch (EngineException)
            {
                throw;
            }
            catch (Exception ex)
            {
                PluginLogger.Log(LoggingLevel.Error, $"Exception in Purchase. Message={ex.Message}");
                throw new EFTException(EFTException.EFTErrorCode.GeneralError, $"Unknown exception in Purchase. Message={ex.Message}", ex);
            }
        }


        /// <summary>
        /// Same flow as PurchaseAsync but passes online: false to the dal and does not adjust the
        /// receipts.
        /// </summary>
        public async Task<TransactionResponse> PurchaseOfflineAsync(PurchaseRequest purchaseRequest)
        {
            PluginLogger.Log(LoggingLevel.Verbose, $"PurchaseOfflineAsync()");

            try
            {
                PluginLogger.Log(LoggingLevel.Debug, purchaseRequest.ToString());
                ValidateRequestData(purchaseRequest);

                var response = await EaManagement.dal.PurchaseAsync(purchaseRequest, online: false);

                PluginLogger.Log(LoggingLevel.Debug, response.ToString());
                return response;
            }
            catch (EngineException)
            {
                throw;
            }
            catch (Exception ex)
            {
                PluginLogger.Log(LoggingLevel.Error, $"Exception in Purchase. Message={ex.Message}");
                throw new EFTException(EFTException.EFTErrorCode.GeneralError, $"Unknown exception in Purchase. Message={ex.Message}", ex);
            }
        }


        /// <summary>
        /// Sends an authorisation number the caller obtained by voice referral. An unexpected
        /// failure is logged and reported with the SignatureVerificationFailed code, with no inner
        /// exception attached.
        /// </summary>
        public async Task<TransactionResponse> ConfirmVoiceAuthenticationAsync(string authorisationNumber)
        {
            PluginLogger.Log(LoggingLevel.Verbose, $"ConfirmVoiceAuthenticationAsync()");

            try
            {
                // The null-or-empty test comes first so that the Length check below never sees
                // null.
                if (string.IsNullOrEmpty(authorisationNumber))
                {
                    PluginLogger.Log(LoggingLevel.Error, $"Authorisation number is missing");
                    throw new EFTException(EFTException.EFTErrorCode.AuthorisationNumberMissing, "Authorisation number is missing");

                }

                // Only the length is checked. "123456" and "ABC" both pass, while "1234567" is
                // rejected.
                if (authorisationNumber.Length > 6)
                {
                    PluginLogger.Log(LoggingLevel.Error, $"Authorization number cannot be longer than 6 digits");
                    throw new EFTException(EFTException.EFTErrorCode.InvalidArgument, "Authorization number cannot be longer than 6 digits");
                }

                var response = await EaManagement.dal.SendVoiceAuthenticationNumberAsync(authorisationNumber);

                PluginLogger.Log(LoggingLevel.Debug, response.ToString());
                return response;
            }
            catch (EngineException)
            {
                throw;
            }
            catch (Exception ex)
            {
                PluginLogger.Log(LoggingLevel.Error, $"ConfirmVoiceAuthentication error: {ex.Message}");
                throw new EFTException(EFTException.EFTErrorCode.SignatureVerificationFailed, "Could not complete voice authentication");
            }
        }


        /// <summary>
        /// Forwards the operator's accept-or-decline decision on the cardholder signature. Any
        /// non-engine failure is rethrown without the original exception as its inner exception.
        /// </summary>
        public async Task<TransactionResponse> VerifySignatureAsync(bool signatureConfirmation)
        {
            PluginLogger.Log(LoggingLevel.Verbose, $"VerifySignatureAsync()");

            try
            {
                var response = await EaManagement.dal.VerifySignatureAsync(signatureConfirmation);

                PluginLogger.Log(LoggingLevel.Debug, response.ToString());
                return response;
            }
            catch (EngineException)
            {
                throw;
            }
            catch (Exception ex)
            {
                PluginLogger.Log(LoggingLevel.Error, $"Exception when trying to finish voice authentication e={ex}");
                throw new EFTException(EFTException.EFTErrorCode.SignatureVerificationFailed, $"Exception when trying to finish voice authentication e={ex.Message}");
            }
        }


        /// <summary>
        /// Acts only on the first entry of verifications, because every branch inside the loop
        /// either returns or throws. The ids argument is not read.
        /// </summary>
        public async Task<TransactionResponse> VerifyAsync(List<Verification> verifications, TransactionIdentification ids = null)
        {
            PluginLogger.Log(LoggingLevel.Verbose, $"VerifyAsync()");

            try
            {
                // A null list throws NullReferenceException here. Like any other non-engine
                // failure, including a signature Value that is not a bool and fails the cast, it
                // ends as a SignatureVerificationFailed EFTException.
                foreach (var verification in verifications)
                {
                    if (verification.VerificationType.Equals(VerificationType.Signature))
                    {
                        return await VerifySignatureAsync((bool)verification.Value);
                    }
                    else if (verification.VerificationType.Equals(VerificationType.VoiceAuthorisation))
                    {
                        return await ConfirmVoiceAuthenticationAsync(verification.Value.ToString());
                    }
                    else
                    {
                        PluginLogger.Log(LoggingLevel.Error, $"VerificationType: {verification.VerificationType} is not supported by Nets");
                        throw new EFTException(EFTException.EFTErrorCode.NotSupported, $"VerificationType: {verification.VerificationType} is not supported by Nets");
                    }
                }

                // Reached only when the list is empty. The outer catch clauses then decide whether
                // this exception reaches the caller unchanged or is rewrapped.
                PluginLogger.Log(LoggingLevel.Error, $"No verification type received");
                throw new EFTException(EFTException.EFTErrorCode.InvalidArgument, "No verification type received");
            }
            catch (EngineException)
            {
                throw;
            }
            catch (Exception ex)
            {
                PluginLogger.Log(LoggingLevel.Error, $"Verification error: {ex.Message}");
                throw new EFTException(EFTException.EFTErrorCode.SignatureVerificationFailed, "Could not complete the verification");
            }
        }


        /// <summary>
        /// Validates the request and sends a standalone refund. Unexpected failures are wrapped as
        /// GeneralError with the original exception kept as the inner exception.
        /// </summary>
        public async Task<TransactionResponse> RefundAsync(RefundRequest refundRequest)
        {
            PluginLogger.Log(LoggingLevel.Verbose, $"RefundAsync()");

            try
            {
                PluginLogger.Log(LoggingLevel.Debug, refundRequest.ToString());
                ValidateRequestData(refundRequest);

                var response = await EaManagement.dal.RefundAsync(refundRequest);

                PluginLogger.Log(LoggingLevel.Debug, response.ToString());
                return response;
            }
            catch (EngineException)
            {
                throw;
            }
            catch (Exception ex)
            {
                PluginLogger.Log(LoggingLevel.Error, $"Exception in Purchase. Message={ex.Message}");
                throw new EFTException(EFTException.EFTErrorCode.GeneralError, $"Unknown exception in Refund. Message={ex.Message}", ex);
            }
        }


        /// <summary>
        /// A void is allowed only for the terminal's most recent transaction. The terminal's record
        /// is checked before the void is sent.
        /// </summary>
        public async Task<TransactionResponse> VoidAsync(VoidRequest voidRequest)
        {
            PluginLogger.Log(LoggingLevel.Verbose, $"VoidAsync()");

            try
            {
                PluginLogger.Log(LoggingLevel.Debug, voidRequest.ToString());
                ValidateRequestData(voidRequest);

                // Fetches the last transaction from the terminal instead of any local record,
                // because this class keeps no transaction history.
                var lastTransaction = await EaManagement.dal.GetLastTransactionAsync();

                if (lastTransaction == null || lastTransaction.AmountBreakdown == null)
                {
                    PluginLogger.Log(LoggingLevel.Error, $"Cannot void, no transaction available on PED");
                    throw new EFTException(EFTException.EFTErrorCode.TransactionTypeNotPerformed, "Cannot void, no transaction available on PED");
                }

                // The request matches only when the totals are equal and the terminal recorded a
                // card number. For example, a last total of 100.00 with a card number lets a
                // 100.00 void proceed, while a 99.00 void is refused.
                if (!lastTransaction.AmountBreakdown.TotalAmount.Equals(voidRequest.AmountBreakdown.TotalAmount) || string.IsNullOrEmpty(lastTransaction.CardDetails?.CardNumber))
                {
                    PluginLogger.Log(LoggingLevel.Error, $"Only possible to void last transaction");
                    throw new EFTException(EFTException.EFTErrorCode.TransactionTypeNotPerformed, "Only possible to void last transaction");
                }

                var response = await EaManagement.dal.VoidAsync(voidRequest);

                PluginLogger.Log(LoggingLevel.Debug, response.ToString());
                return response;
            }
            catch (EngineException)
            {
                throw;
            }
            catch (Exception ex)
            {
                PluginLogger.Log(LoggingLevel.Error, $"Exception in Void. Message={ex.Message}");
                throw new EFTException(EFTException.EFTErrorCode.GeneralError, $"Unknown exception in Void. Message={ex.Message}", ex);
            }
        }


        /// <summary>
        /// Returns the terminal's last transaction. A null result makes the debug log call throw,
        /// and that exception reaches the caller as a GeneralError EFTException.
        /// </summary>
        public async Task<TransactionResponse> GetLastTransactionAsync()
        {
            PluginLogger.Log(LoggingLevel.Verbose, $"Get last transaction exception: {{0}}");

            try
            {
                var response = await EaManagement.dal.GetLastTransactionAsync();

                PluginLogger.Log(LoggingLevel.Debug, response.ToString());
                return response;
            }
            catch (EngineException)
            {
                throw;
            }
            catch (Exception ex)
            {
                PluginLogger.Log(LoggingLevel.Error, $"Unknown error when calling GetLastTransaction");
                throw new EFTException(EFTException.EFTErrorCode.GeneralError, "Unknown error when calling GetLastTransaction", ex);
            }
        }


        /// <summary>
        /// Same flow as GetLastTransactionAsync but returns the terminal's raw string form of the
        /// last transaction.
        /// </summary>
        public async Task<string> GetLastRawTransactionDataAsync()
        {
            PluginLogger.Log(LoggingLevel.Verbose, $"GetLastRawTransactionDataAsync()");

            try
            {
                var response = await EaManagement.dal.GetLastRawTransactionAsync();

                PluginLogger.Log(LoggingLevel.Debug, response.ToString());
                return response;
            }
            catch (EngineException)
            {
                throw;
            }
            catch (Exception ex)
            {
                PluginLogger.Log(LoggingLevel.Error, $"Unknown error when calling GetLastRawTransaction");
                throw new EFTException(EFTException.EFTErrorCode.GeneralError, "Unknown error when calling GetLastRawTransaction", ex);
            }
        }


        /// <summary>
        /// Has no try block, so exceptions from the dal reach the caller unwrapped. The progress
        /// message is raised before the terminal is asked to cancel.
        /// </summary>
        public async Task CancelAsync()
        {
            PluginLogger.Log(LoggingLevel.Verbose, $"CancelAsync()");
            OnProgressUpdate("Cancelling transaction");

            // A false result from CancelTransactionAsync only reports progress and returns. A true
            // result is logged and thrown as an EFTException.
            if (!await EaManagement.dal.CancelTransactionAsync())
            {
                OnProgressUpdate("Cancel sent, process continues");
            }
            else
            {
                PluginLogger.Log(LoggingLevel.Error, $"Unable to cancel process");
                throw new EFTException(EFTException.EFTErrorCode.SignatureVerificationFailed, $"Unable to cancel process");
            }
        }


        /// <summary>
        /// Handler attached to the dal's ComBridgeEvent in the constructor. It logs each terminal
        /// message and passes it on as a progress update.
        /// </summary>
        public void OnComBridgeEventActivated(string message)
        {
            PluginLogger.Log(LoggingLevel.Debug, $"Event from ComBridge detected: {message}");
            OnProgressUpdate(message);
        }


        /// <summary>
        /// The null-conditional invoke means messages are dropped when no host has subscribed to
        /// ProgressUpdate.
        /// </summary>
        public void OnProgressUpdate(string message)
        {
            ProgressUpdate?.Invoke(message);
        }


        /// <summary>
        /// Not declared async, so the exception is thrown directly from the call rather than stored
        /// in a returned Task.
        /// </summary>
        public Task<ReportResponse> XReportAsync()
        {
            PluginLogger.Log(LoggingLevel.Verbose, $"GetXReportAsync()");
            PluginLogger.Log(LoggingLevel.Error, $"XReport is not supported by Nets");

            throw new EFTException(EFTException.EFTErrorCode.NotSupported, $"XReport is not supported by Nets");
        }


        /// <summary>
        /// Flushes the terminal and returns a report whose Receipt is only created here with the
        /// ZReport type. No lines are added to it in this method.
        /// </summary>
        public async Task<ReportResponse> ZReportAsync()
        {
            PluginLogger.Log(LoggingLevel.Verbose, $"ZReportAsync()");

            try
            {
                await EaManagement.dal.FlushTerminalAsync();

                var response = new ReportResponse
                {
                    Receipt = new Receipt(ReceiptType.ZReport)
                };

                return response;
            }
            catch (EngineException)
            {
                throw;
            }
            catch (Exception ex)
            {
                PluginLogger.Log(LoggingLevel.Error, $"Exception when trying to send Z Report: {ex}");
                throw new EFTException(EFTException.EFTErrorCode.GeneralError, $"Exception when trying to send Z Report: {ex}");
            }
        }


        /// <summary>
        /// Shared checks for purchase, refund and void requests. It throws EFTArgumentException
        /// naming the offending parameter. Callers run it inside their own try blocks, so its
        /// exceptions go through their catch clauses.
        /// </summary>
        private void ValidateRequestData(BaseRequest request)
        {
            PluginLogger.Log(LoggingLevel.Verbose, $"ValidateRequestData()");

            var amountBreakdown = request.AmountBreakdown;

            // Checked before the upper bound below, so a null breakdown never reaches the later
            // TotalAmount and CurrencyCode reads. Zero passes this check.
            if (amountBreakdown == null || amountBreakdown.TotalAmount < 0)
            {
                PluginLogger.Log(LoggingLevel.Error, $"Amount is missing or is negative");
                throw new EFTArgumentException(EFTException.EFTErrorCode.InvalidArgument, ParamName.Amount, "Amount is missing or is negative");
                
            }

            try
            {
                // Amounts at or above 21474836 are rejected. For example, 21474835.99 passes and
                // 21474836.00 fails.
                if (request.AmountBreakdown.TotalAmount >= 21474836m)
                {
                    PluginLogger.Log(LoggingLevel.Error, $"Amount exceeds int value");
                    throw new EFTArgumentException(EFTException.EFTErrorCode.InvalidArgument, ParamName.Amount, $"Amount exceeds int value");
                }
            }
            catch (EngineException)
            {
                throw;
            }
            catch (Exception ex)
            {
                PluginLogger.Log(LoggingLevel.Error, $"Exception when checking total amount value: Message={ex.Message}");
                throw new EFTArgumentException(EFTException.EFTErrorCode.InvalidArgument, ParamName.Amount, $"Amount exceeds int value");
            }

            // Void requests skip the currency check. Every other request must carry a currency
            // that CurrencyCodeService maps to something other than XXX, the code treated here as
            // missing.
            if (!(request is VoidRequest) && CurrencyCodeService.Instance.GetCurrencyCode(amountBreakdown.CurrencyCode.ToString()).Equals(Domain.CurrencyCode.XXX))
            {
                PluginLogger.Log(LoggingLevel.Error, $"Currency code is missing");
                throw new EFTArgumentException(EFTException.EFTErrorCode.InvalidArgument, ParamName.CurrencyCode, $"Currency code is missing");
            }

            // A null TransactionId throws NullReferenceException here instead of the argument
            // exception, and the caller's catch-all then wraps it as a GeneralError EFTException.
            if (request.TransactionId.Length == 0)
            {
                PluginLogger.Log(LoggingLevel.Error, $"Unique transaction ID is missing");
                throw new EFTArgumentException(EFTException.EFTErrorCode.InvalidArgument, ParamName.TransactionId, $"Unique transaction ID is missing");
            }

        }


        /// <summary>
        /// Reads the card data dictionary from the terminal and logs it at Debug level before
        /// returning it.
        /// </summary>
        public async Task<Dictionary<string, string>> GetCardData()
        {
            PluginLogger.Log(LoggingLevel.Verbose, $"GetCardData()");

            try
            {
                var response = await EaManagement.dal.GetCardDataAsync();

                PluginLogger.Log(LoggingLevel.Debug, $"Card data={response}");

                return response;
            }
            catch (EngineException)
            {
                throw;
            }
            catch (Exception ex)
            {
                PluginLogger.Log(LoggingLevel.Error, $"Exception in GetCardData. Message={ex.Message}");
                throw new EFTException(EFTException.EFTErrorCode.GeneralError, $"Unknown exception in GetCardData. Message={ex.Message}", ex);
            }
        }


        /// <summary>
        /// The notification is only logged. The result wraps GetCardData's dictionary, and errors
        /// arrive already wrapped by GetCardData because this method has no try block.
        /// </summary>
        public async Task<CardReadDetails> GetCardDetails(Notification notification)
        {
            PluginLogger.Log(LoggingLevel.Verbose, $"GetCardDetails()");
            PluginLogger.Log(LoggingLevel.Information, $"Notification: {notification}");

            var cardData = await GetCardData();

            var result = new CardReadDetails
            {
                KeyValuePairs = cardData
            };

            return result;
        }
    }
}
