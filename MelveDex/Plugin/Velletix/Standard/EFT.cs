/*
 * Drives card payments on a remote Velletix terminal service reached through eam.Service, mapping
 * the POS payment interfaces onto that service's calls. A purchase or refund builds request
 * details, checks device status and starts a transaction whose Guid is kept in
 * currentTransactionGuid. ProcessTransactionAsync then polls the transaction manager about every
 * 50 ms, publishing progress messages and starting the payment when the terminal reports
 * PaymentRequired, until the manager marks its last message. Signature, voice and card-data
 * decisions are sent to the service and then resume the same polling to fetch the final response.
 * Failures call CancelAsync, which targets the stored Guid, and void is carried out as a refund.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Tracing;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using MelveDex.Core;
using MelveDex.Domain;
using MelveDex.Domain.EFT;
using MelveDex.Domain.ExternalAccessoryManagement;
using MelveDex.Plugin.Velletix.Standard.VelletixService;
using TransactionDetails = MelveDex.Plugin.Velletix.Standard.VelletixService.TransactionDetails;
using Newtonsoft.Json;

namespace MelveDex.Plugin.Velletix.Standard
{
    /// <summary>
    /// Single adapter object for the terminal; it shares one currentTransactionGuid across all
    /// calls, so it tracks one transaction at a time.
    /// </summary>
    public class EFT : IEFT, IPayFeatureFlag, IPED, ICancel, ISignatureVerification, IVerification, IVoiceAuthentication
    {
        /// <summary>
        /// Reason code that the first transaction manager must report before
        /// GetLastRawTransactionDataAsync or GetLastTransactionAsync return data; any other code
        /// makes both throw TransactionNotFound.
        /// </summary>
        private const int TransactionCompletedReasonCode = 37;

        private readonly EAManagement eam;
        /// <summary>
        /// Written only by PurchaseAsync and RefundAsync when a transaction starts, and read by
        /// CancelAsync and StartPaymentAsync; it is never cleared, so it keeps the id of the most
        /// recently started transaction.
        /// </summary>
        private Guid currentTransactionGuid;

        public event EFTProgressUpdate ProgressUpdate;

        /// <summary>
        /// Fixed capability answers reported to the POS; they do not depend on settings or on the
        /// connected device.
        /// </summary>
        public bool IsCashbackFromPOS => true;
        public bool IsCashbackOnTerminal => true;
        public bool IsTipFromPOS => true;
        public bool IsTipOnTerminal => true;
        public bool IsSurchargeFromPOS => true;
        public bool IsTaxFromPOS => false;
        public bool IsManualEntryFromPOS => true;
        public bool IsMOTOFromPOS => false;
        public bool IsTokenInResponse => false;
        public bool IsTokenEFT => false;
        public bool IsReferencedRefund => false;
        public bool IsStandaloneRefund => true;
        public bool IsProductLevelBlocking => false;
        public bool IsVoidAny => true;
        public bool IsVoucher => false;
        public bool IsReceiptInResponse => true;
        public bool IsVoidHandledAsRefund => true;
        public bool IsForceFlagPossible => false;
        public bool IsInstallmentFromPOS => false;
        public bool IsInstallmentFromPED => false;

        /// <summary>
        /// Read from the settings service on every access, so a setting change takes effect for the
        /// next response that is formatted.
        /// </summary>
        private int receiptWidth => eam.SettingsService.GetValueInt(SettingType.ResponseMaxCharacterCountPer);
        /// <summary>
        /// Also read on every access; PurchaseAsync consults it only after a decline that asks for
        /// voice authentication.
        /// </summary>
        private bool useVoiceAuth => eam.SettingsService.GetValueBool(SettingType.PEDVoiceAuthorisationTransFlag);

        public EFT(EAManagement eam)
        {
            this.eam = eam;
        }

        /// <summary>
        /// Builds the request, starts the transaction, polls it to completion, turns the final
        /// manager into a response and validates it as a Purchase.
        /// </summary>
        public async Task<TransactionResponse> PurchaseAsync(PurchaseRequest purchaseRequest)
        {
            PluginLogger.Log(LoggingLevel.Debug, "PurchaseAsync()");
            PluginLogger.Log(LoggingLevel.Verbose, $"PurchaseRequest: {purchaseRequest}");

            try
            {
                // The request is built inside the try, so a failure here still leads to
                // CancelAsync in the catch blocks below.
                TransactionDetails request = RequestHandler.CreatePurchaseRequest(purchaseRequest);
                await eam.CheckStatus();

                // Storing the Guid here is what lets a later cancel or payment start refer to this
                // transaction.
                currentTransactionGuid = await eam.Service.StartTransactionAsync(request);
                PluginLogger.Log(LoggingLevel.Debug, $"Transaction id: {currentTransactionGuid}");

                // The original breakdown is passed down so StartPaymentAsync can take its currency
                // code and check its cashback against the processor limits.
                TransactionManager response = await ProcessTransactionAsync(purchaseRequest.AmountBreakdown);

                TransactionResponse purchaseResponse =
                    ResponseHandler.ProcessTransactionResponse(response, receiptWidth);

                // voice authentication is required and cannot be performed
                if (purchaseResponse.ResultCode == ResultCode.Declined && !useVoiceAuth &&
                    purchaseResponse.VerificationInfo?[0]?.VerificationType == VerificationType.VoiceAuthentication)
                {
                    // An empty authorisation number makes ConfirmVoiceAuthenticationAsync send a
                    // decline decision and cancel; its response then replaces the declined one.
                    PluginLogger.Log(LoggingLevel.Debug, "Voice authentication required. Automatically declining transaction.");
                    purchaseResponse = await ConfirmVoiceAuthenticationAsync(string.Empty);
                }

                // Validation runs against TransactionType.Purchase, unlike the verification paths,
                // which validate against the type the response reports.
                TransactionResponseValidationService.ValidateTransactionResponse(purchaseResponse, TransactionType.Purchase, this, PluginLogger.GetLogHandle());
                return purchaseResponse;
            }
            catch (EngineException)
            {
                // An EngineException is rethrown unchanged after the cancel attempt, while any
                // other exception is wrapped in a DeviceError EFTException. If CancelAsync itself
                // throws, its exception replaces the original one.
                PluginLogger.Log(LoggingLevel.Information, "Error in Purchase, canceling transaction");
                await CancelAsync();
                throw;
            }
            catch (Exception e)
            {
                PluginLogger.Log(LoggingLevel.Information, "Error in purchase: " + e);
                PluginLogger.Log(LoggingLevel.Information, "Canceling transaction");
                await CancelAsync();
                throw new EFTException(EFTException.EFTErrorCode.DeviceError, "Could not complete the purchase", e);
            }
        }

        /// <summary>
        /// Same flow as PurchaseAsync, without the automatic voice-authentication decline, and
        /// validated as a Refund.
        /// </summary>
        public async Task<TransactionResponse> RefundAsync(RefundRequest refundRequest)
        {
            PluginLogger.Log(LoggingLevel.Debug, "RefundAsync()");
            PluginLogger.Log(LoggingLevel.Verbose, $"RefundRequest: {refundRequest}");
            try
            {
                TransactionDetails request = RequestHandler.CreateRefundRequest(refundRequest);
                await eam.CheckStatus();

                currentTransactionGuid = await eam.Service.StartTransactionAsync(request);

                TransactionManager response = await ProcessTransactionAsync(refundRequest.AmountBreakdown);

                TransactionResponse refundResponse = ResponseHandler.ProcessTransactionResponse(response, receiptWidth);

                TransactionResponseValidationService.ValidateTransactionResponse(refundResponse, TransactionType.Refund, this, PluginLogger.GetLogHandle());
                return refundResponse;
            }
            catch (EngineException)
            {
                // EngineException keeps its type and is rethrown after cancelling; other failures
                // become a DeviceError EFTException below.
                PluginLogger.Log(LoggingLevel.Error, "Error in Refund, canceling transaction");
                await CancelAsync();
                throw;
            }
            catch (Exception e)
            {
                PluginLogger.Log(LoggingLevel.Error, "Error in refund: " + e);
                PluginLogger.Log(LoggingLevel.Error, "Canceling transaction");
                await CancelAsync();
                throw new EFTException(EFTException.EFTErrorCode.DeviceError, "Could not complete the refund", e);
            }
        }

        /// <summary>
        /// Copies the void's fields into a RefundRequest and runs RefundAsync. Exceptions escaping
        /// RefundAsync also pass through the catch blocks here, so a cancel is attempted a second
        /// time.
        /// </summary>
        public async Task<TransactionResponse> VoidAsync(VoidRequest voidRequest)
        {
            PluginLogger.Log(LoggingLevel.Debug, "VoidAsync()");
            PluginLogger.Log(LoggingLevel.Verbose, $"VoidRequest: {voidRequest}");

            PluginLogger.Log(LoggingLevel.Verbose, "Velletix does not support void. Performing refund.");

            try
            {
                // Status is checked here and again inside RefundAsync.
                await eam.CheckStatus();

                var refundRequest = new RefundRequest
                {
                    AmountBreakdown = voidRequest.AmountBreakdown,
                    ManualEntry = voidRequest.ManualEntry,
                    OriginalIds = voidRequest.OriginalIds,
                    TenderType = voidRequest.TenderType,
                    Token = voidRequest.Token,
                    TransactionId = voidRequest.TransactionId,
                };

                return await RefundAsync(refundRequest);
            }
            catch (EngineException)
            {
                PluginLogger.Log(LoggingLevel.Error, "Error in Void, canceling transaction");
                await CancelAsync();
                throw;
            }
            catch (Exception e)
            {
                PluginLogger.Log(LoggingLevel.Error, "Error in void: " + e);
                PluginLogger.Log(LoggingLevel.Error, "Canceling transaction");
                await CancelAsync();
                throw new EFTException(EFTException.EFTErrorCode.DeviceError, "Could not void the transaction", e);
            }
        }

        /// <summary>
        /// Runs on the thread pool, reads the transaction managers and serializes the first one's
        /// Transaction to compact JSON, leaving out null properties.
        /// </summary>
        public Task<string> GetLastRawTransactionDataAsync()
        {
            return Task.Run<string>(async () =>
            {
                PluginLogger.Log(LoggingLevel.Debug, "GetLastRawTransactionDataAsync()");
                await eam.CheckStatus();

                TransactionManager[] managers = await eam.Service.RetrieveTransactionManagersAsync();
                // Only the first manager in the returned array is examined.
                if (managers[0].Status.ReasonCode == TransactionCompletedReasonCode)
                {
                    string strResponse = JsonConvert.SerializeObject(managers[0].Transaction, Formatting.None,
                        new JsonSerializerSettings() { NullValueHandling = NullValueHandling.Ignore });

                    PluginLogger.Log(LoggingLevel.Verbose, $"Response:\n{strResponse}");

                    return strResponse;
                }
                else
                {
                    PluginLogger.Log(LoggingLevel.Error, "Error in GetLastRawTransactionData: Last transaction could not be retrieved.");
                    // This exception is thrown inside Task.Run and reaches the caller through the
                    // returned task.
                    throw new EFTException(EFTException.EFTErrorCode.TransactionNotFound, "Transaction not found");
                }
            });
        }

        /// <summary>
        /// Like GetLastRawTransactionDataAsync, but converts the first manager to a
        /// TransactionResponse and validates it against the type that response reports.
        /// </summary>
        public Task<TransactionResponse> GetLastTransactionAsync()
        {
            return Task.Run<TransactionResponse>(async () =>
            {
                PluginLogger.Log(LoggingLevel.Debug, "GetLastTransactionAsync()");
                await eam.CheckStatus();

                TransactionManager[] managers = await eam.Service.RetrieveTransactionManagersAsync();
                if (managers[0].Status.ReasonCode == TransactionCompletedReasonCode)
                {
                    var response = ResponseHandler.ProcessTransactionResponse(managers[0], receiptWidth);
                    TransactionResponseValidationService.ValidateTransactionResponse(response, response.TransactionType, this, PluginLogger.GetLogHandle());
                    return response;
                }
                else
                {
                    PluginLogger.Log(LoggingLevel.Error, "Error in GetLastTransaction: Last transaction could not be retrieved.");
                    throw new EFTException(EFTException.EFTErrorCode.TransactionNotFound, "Transaction not found");
                }
            });
        }

        /// <summary>
        /// Checks status, then sends a cancel for currentTransactionGuid only when CanCancelAsync
        /// allows it. When it declines, the method returns without error.
        /// </summary>
        public async Task CancelAsync()
        {
            PluginLogger.Log(LoggingLevel.Debug, "CancelAsync()");
            try
            {
                await eam.CheckStatus();

                if (await CanCancelAsync())
                {
                    var details = new CancelTransactionDetails();
                    await eam.Service.CancelTransactionAsync(currentTransactionGuid.ToString(), details);
                }
            }
            catch (EngineException e)
            {
                // EngineException is logged and rethrown as is; any other exception becomes an
                // EFTException carrying only its message.
                PluginLogger.Log(LoggingLevel.Error, $"Cancel exception: {e}");
                throw;
            }
            catch (Exception e)
            {
                PluginLogger.Log(LoggingLevel.Error, $"Cancel exception: {e}");
                throw new EFTException(e.Message);
            }
        }

        /// <summary>
        /// Sends the cashier's signature decision to the terminal, cancels on rejection, then polls
        /// for the final state. The response is returned even when the signature was rejected.
        /// </summary>
        public async Task<TransactionResponse> VerifySignatureAsync(bool signatureConfirmation)
        {
            PluginLogger.Log(LoggingLevel.Debug, "VerifySignatureAsync() Signature verified=" + signatureConfirmation);
            try
            {
                await eam.CheckStatus();

                // The same boolean answers both the signature check and the payment result
                // confirmation, so a rejection declines both.
                await eam.Service.ProcessingDecisionMadeCardholderSignatureVerificationAsync(signatureConfirmation);
                await eam.Service.ProcessingDecisionMadePaymentResultConfirmationAsync(signatureConfirmation);
                // Blocks the calling thread for 50 ms before any cancel and before polling
                // resumes.
                Thread.Sleep(50);

                if (!signatureConfirmation)
                {
                    // The cancel is sent before polling, so the polled result should reflect the
                    // cancelled transaction.
                    await CancelAsync();
                }

                TransactionManager response =
                    await ProcessTransactionAsync(new AmountBreakdown()); // We don't want to change the original Amount breakdown
                // The final manager from polling is formatted with the current receipt width.
                TransactionResponse verifySignatureResponse = ResponseHandler.ProcessTransactionResponse(response, receiptWidth);
                TransactionResponseValidationService.ValidateTransactionResponse(verifySignatureResponse, verifySignatureResponse.TransactionType, this, PluginLogger.GetLogHandle());
                return verifySignatureResponse;
            }
            catch (EngineException)
            {
                PluginLogger.Log(LoggingLevel.Error, "Error in VerifySignature, canceling transaction");
                await CancelAsync();
                throw;
            }
            catch (Exception e)
            {
                PluginLogger.Log(LoggingLevel.Error, "Error in VerifySignature: " + e);
                PluginLogger.Log(LoggingLevel.Error, "Canceling transaction");
                await CancelAsync();
                throw new EFTException(EFTException.EFTErrorCode.DeviceError,
                    "Error in VerifySignature: " + e, e);
            }
        }

        /// <summary>
        /// A null or empty authorisation number is treated as a decline. For example, "" gives
        /// Decision false and is followed by a cancel, while "123456" gives Decision true with that
        /// code sent as AuthorizationCode.
        /// </summary>
        public async Task<TransactionResponse> ConfirmVoiceAuthenticationAsync(string authorisationNumber)
        {
            PluginLogger.Log(LoggingLevel.Debug, "ConfirmVoiceAuthenticationAsync()");

            try
            {
                await eam.CheckStatus();

                bool approveVoiceAuth = !string.IsNullOrEmpty(authorisationNumber);

                var voiceReferralDetails = new VoiceReferralDetails()
                {
                    Decision = approveVoiceAuth,
                    AuthorizationCode = authorisationNumber,
                };

                // The decision is sent before any cancel, so the terminal receives the referral
                // answer in both cases.
                await eam.Service.ProcessingDecisionMadeVoiceReferralAsync(voiceReferralDetails);

                if (!approveVoiceAuth)
                {
                    await CancelAsync();
                }

                // Polling resumes with an empty breakdown; if PaymentRequired appears again,
                // StartPaymentAsync reads the amounts from the terminal's transaction and checks
                // cashback limits only when the breakdown's cashback is above zero.
                TransactionManager response =
                    await ProcessTransactionAsync(new AmountBreakdown()); // We don't want to change the original Amount breakdown

                TransactionResponse voiceAuthenticationResponse = ResponseHandler.ProcessTransactionResponse(response, receiptWidth);
                TransactionResponseValidationService.ValidateTransactionResponse(voiceAuthenticationResponse, voiceAuthenticationResponse.TransactionType, this, PluginLogger.GetLogHandle());
                return voiceAuthenticationResponse;
            }
            catch (EngineException)
            {
                PluginLogger.Log(LoggingLevel.Error, "Error in ConfirmVoiceAuthentication, canceling transaction");
                await CancelAsync();
                throw;
            }
            catch (Exception e)
            {
                PluginLogger.Log(LoggingLevel.Error, "Error in ConfirmVoiceAuthentication: " + e);
                PluginLogger.Log(LoggingLevel.Error, "Canceling transaction");
                await CancelAsync();
                throw new EFTException(EFTException.EFTErrorCode.DeviceError, e.Message, e);
            }
        }

        /// <summary>
        /// Sends the address-verification result, cancels when the card data was not verified, then
        /// polls for and validates the final response. It is reached only through VerifyAsync for
        /// CheckCardData.
        /// </summary>
        private Task<TransactionResponse> VerifyCardDataAsync(bool cardVerified)
        {
            return Task.Run<TransactionResponse>(async () =>
            {
                try
                {
                    PluginLogger.Log(LoggingLevel.Debug, "VerifyCardDataAsync()");
                    await eam.CheckStatus();

                    // The decision goes to the terminal first; the cancel below follows only a
                    // negative result.
                    await eam.Service.ProcessingDecisionMadeAddressVerificationResultVerificationAsync(cardVerified);

                    if (!cardVerified)
                    {
                        await CancelAsync();
                    }

                    // The empty breakdown keeps the polling from carrying any amounts from the
                    // caller.
                    TransactionManager response = await ProcessTransactionAsync(new AmountBreakdown());
                    TransactionResponse verifyCardDataResponse = ResponseHandler.ProcessTransactionResponse(response, receiptWidth);
                    TransactionResponseValidationService.ValidateTransactionResponse(verifyCardDataResponse, verifyCardDataResponse.TransactionType, this, PluginLogger.GetLogHandle());
                    return verifyCardDataResponse;
                }
                catch (EngineException)
                {
                    PluginLogger.Log(LoggingLevel.Error, "Error in VerifyCardData, canceling transaction");
                    await CancelAsync();
                    throw;
                }
                catch (Exception e)
                {
                    PluginLogger.Log(LoggingLevel.Error, "Error in VerifyCardData: " + e);
                    PluginLogger.Log(LoggingLevel.Error, "Canceling transaction");
                    await CancelAsync();
                    throw new EFTException(EFTException.EFTErrorCode.DeviceError, e.Message, e);
                }
            });
        }

        /// <summary>
        /// Accepts exactly one verification and dispatches it by type: a signature value goes
        /// through VerificationService.ParseBoolean, a voice value is cast to string and a
        /// card-data value is cast to bool.
        /// </summary>
        public async Task<TransactionResponse> VerifyAsync(List<Verification> verifications, TransactionIdentification ids)
        {
            try
            {
                PluginLogger.Log(LoggingLevel.Debug, "VerifyAsync()");
                PluginLogger.Log(LoggingLevel.Debug, verifications.ToString());

                // An empty list or a list with more than one entry is rejected. The exception
                // still passes through the catch blocks below, which also cancel.
                if (verifications.Count != 1)
                {
                    throw new EFTException(EFTException.EFTErrorCode.InvalidArgument,
                            "Expected 1 Verification object. Received: " + verifications.Count);
                }

                Verification verification = verifications[0];

                if (verification.VerificationType == VerificationType.Signature)
                {
                    return await VerifySignatureAsync(VerificationService.ParseBoolean(verification.Value));
                }
                else if (verification.VerificationType == VerificationType.VoiceAuthentication)
                {
                    return await ConfirmVoiceAuthenticationAsync((string)verification.Value);
                }
                else if (verification.VerificationType == VerificationType.CheckCardData)
                {
                    // A non-bool value throws InvalidCastException here; the generic catch below
                    // cancels and wraps it as a DeviceError.
                    return await VerifyCardDataAsync((bool)verification.Value);
                }
                else
                {
                    PluginLogger.Log(LoggingLevel.Error, $"Verification type {verification.VerificationType} not supported.");
                    PluginLogger.Log(LoggingLevel.Error, "Canceling transaction");
                    // An unsupported type is cancelled here, and the thrown exception then reaches
                    // a catch block below that cancels again.
                    await CancelAsync();
                    throw new EFTException(EFTException.EFTErrorCode.InvalidVerificationStatus,
                        $"Verification type {verification.VerificationType} not supported.");
                }
            }
            catch (EngineException e)
            {
                // Same handling as the other entry points: EngineException keeps its type,
                // everything else is wrapped.
                PluginLogger.Log(LoggingLevel.Error, "Error in Verify: " + e);
                PluginLogger.Log(LoggingLevel.Error, "Canceling transaction");
                await CancelAsync();
                throw;
            }
            catch (Exception e)
            {
                PluginLogger.Log(LoggingLevel.Error, "Error in Verify: " + e);
                PluginLogger.Log(LoggingLevel.Error, "Canceling transaction");
                await CancelAsync();
                throw new EFTException(EFTException.EFTErrorCode.DeviceError,
                    "Error in Verify: " + e, e);
            }
        }

        /// <summary>
        /// Null or empty messages are dropped. Handlers run synchronously on the polling path, and
        /// the null-conditional call skips the event when there are no subscribers.
        /// </summary>
        private void PublishProgressUpdate(string message)
        {
            if (!string.IsNullOrEmpty(message))
            {
                PluginLogger.Log(LoggingLevel.Debug, $"{nameof(PublishProgressUpdate)}(): Message={message}");
                ProgressUpdate?.Invoke(message);
            }
        }

        /// <summary>
        /// Polls the transaction manager until it reports its last message, publishing progress and
        /// starting the payment when asked. It then keeps polling while both status and reason code
        /// are Undefined, and returns the final manager.
        /// </summary>
        private async Task<TransactionManager> ProcessTransactionAsync(AmountBreakdown originalAB)
        {
            // Starting from an empty manager means the first poll is compared against blank info.
            var response = new TransactionManager();
            var manager = new ManagerInfo(response);
            // The id comes from the first manager the service lists, not from
            // currentTransactionGuid; with no managers it is null and is passed on as is.
            string id = (await eam.Service.RetrieveTransactionManagersAsync()).FirstOrDefault()?.Id.ToString();
            do
            {
                // Snapshot taken before response is overwritten, so the change test below compares
                // this poll against the previous one.
                var previousManagerInfo = new ManagerInfo(response); // preserve copy of current manager
                response = await eam.Service.RetrieveTransactionManagerAsync(id);
                // Trace of the test below: with status unchanged and reason going from
                // TransactionStarted to TransactionStarted, nothing is published. With status
                // unchanged and reason PaymentRequired repeated, it is published and the payment
                // step runs again. With status unchanged but reason changing from one code to
                // another, nothing is published.
                manager = new ManagerInfo(response);
                // Publish only if there is a change in the status or if the reason code is the same but it is not "transaction processed" or "transaction started"
                if ((manager.Status != previousManagerInfo.Status)
                    || (manager.ReasonCode == previousManagerInfo.ReasonCode
                        && manager.ReasonCode != ReasonCode.TransactionProcessed
                        && manager.ReasonCode != ReasonCode.TransactionStarted))
                {
                    PublishProgressUpdate(manager.ProgressMessage);
                    PluginLogger.Log(LoggingLevel.Verbose, $"Manager Info: [{manager.GetInfoString()}]");
                    if (manager.ActionNeeded)
                    {
                        PluginLogger.Log(LoggingLevel.Verbose, "Action needed: " + manager.ProgressMessage);
                        if (manager.ReasonCode == ReasonCode.PaymentRequired)
                        {
                            // Starts the payment inside the loop; an exception from
                            // StartPaymentAsync, such as a cashback limit breach, ends polling and
                            // propagates to the caller.
                            await StartPaymentAsync(response, originalAB);
                        }
                    }
                }

                // Paces the loop at roughly 50 ms between manager requests.
                await Task.Run(() => { Thread.Sleep(50); });
            } while (!manager.IsLastMessage);

            // Velletix API returns Status: - , ReasonCode: -
            // if it may take some time for the payment to process.
            // Adding extra request:
            while (manager.Status == Status.Undefined && manager.ReasonCode == ReasonCode.Undefined)
            {
                // Polls with a 50 ms delay until status or reason code is no longer Undefined;
                // there is no retry limit.
                PluginLogger.Log(LoggingLevel.Verbose, "Velletix API did not return payment status. Retrying...");
                response = await eam.Service.RetrieveTransactionManagerAsync(id);
                manager = new ManagerInfo(response);
                if (manager.ProgressMessage != null)
                {
                    PublishProgressUpdate(manager.ProgressMessage);
                }
                await Task.Delay(50);
            }

            return response;
        }

        /// <summary>
        /// Starts the payment for the current transaction using the amounts the terminal holds,
        /// checking the requested cashback against the first processor's limits first.
        /// </summary>
        private async Task StartPaymentAsync(TransactionManager transactionManager, AmountBreakdown originalAB)
        {
            // change the payment amount if the requested transaction result was different from the process result
            var amountBreakdown = new AmountBreakdown()
            {
                TotalAmount = transactionManager.Transaction.Amount.Amount,
                TipAmount = transactionManager.Transaction.Amount.Gratuity,
                CashbackAmount = transactionManager.Transaction.Amount.Cashback,
                SurchargeAmount = transactionManager.Transaction.Amount.Surcharge,
                CurrencyCode = originalAB.CurrencyCode,
            };

            // The explicit cast requires StatusData to be a TransactionStartedPaymentRequired; the
            // null-conditional chain only covers missing links after it, giving null when there is
            // no processor or amount entry.
            AmountPropertyListEntry paymentProcessor = ((TransactionStartedPaymentRequired)transactionManager?.Status?.StatusData)?
                .SupportedPaymentProcessors?.FirstOrDefault()?
                .PaymentAmountPropertyList?
                .FirstOrDefault();

            // Limits are checked against the caller's requested cashback, not the terminal's. With
            // a maximum of 50, a cashback of 60 cancels and throws; with a minimum of 10, a
            // cashback of 5 does the same. A cashback of zero skips both checks.
            if (paymentProcessor != null && originalAB.CashbackAmount > decimal.Zero)
            {
                PluginLogger.Log(LoggingLevel.Verbose, "Processing cashback limits.");

                if (originalAB.CashbackAmount > paymentProcessor.MaximumValue)
                {
                    await CancelAsync();

                    throw new EFTArgumentException(EFTException.EFTErrorCode.DeviceError, ParamName.CashbackAmount, $"Cashback amount exceeded maximum value. Maximum value is: {paymentProcessor.MaximumValue}");
                }

                if (originalAB.CashbackAmount < paymentProcessor.MinimumValue)
                {
                    await CancelAsync();

                    throw new EFTArgumentException(EFTException.EFTErrorCode.DeviceError, ParamName.CashbackAmount, $"Cashback amount is under minimum value. Minimum value is: {paymentProcessor.MinimumValue}");
                }
            }

            PluginLogger.Log(LoggingLevel.Verbose, "StartingPayment");
            // Takes the id of the first supported processor, the same one whose limits were
            // checked above.
            Guid paymentProcessorGuid = ((TransactionStartedPaymentRequired)transactionManager.Status.StatusData).SupportedPaymentProcessors.FirstOrDefault()
                .PaymentProcessorId;

            PaymentDetails paymentDetails = RequestHandler.CreatePaymentRequest(amountBreakdown, paymentProcessorGuid);
            // The payment is attached to currentTransactionGuid, so this must run after
            // PurchaseAsync or RefundAsync has stored it.
            string paymentGuid = await eam.Service.StartPaymentAsync(currentTransactionGuid.ToString(), paymentDetails);

            // A null payment id is reported as DeviceNoResponse; there is no cancel here, but the
            // calling entry point's catch blocks cancel.
            if (paymentGuid == null)
            {
                PluginLogger.Log(LoggingLevel.Error, "StartPayment returned null instead of payment ID");
                throw new EFTException(EFTException.EFTErrorCode.DeviceNoResponse, "Could not parse the response from the terminal");
            }
        }

        /// <summary>
        /// Allows a cancel unless the first listed manager's StatusData equals
        /// ReasonCode.PinEntryComplete. With no managers at all, cancelling is allowed.
        /// </summary>
        private async Task<bool> CanCancelAsync()
        {
            var managers = await eam.Service.RetrieveTransactionManagersAsync();
            var transaction = managers.FirstOrDefault();
            if (transaction == null)
            {
                return true;
            }

            var manager = new ManagerInfo(transaction);
            // The comparison uses the StatusData value from ManagerInfo, not its reason code.
            if (manager.StatusData == ReasonCode.PinEntryComplete)
            {
                return false;
            }

            return true;
        }
    }
}
