/*
 * Runs card payment operations: purchase, refund, void, the pre-authorization lifecycle,
 * transaction lookup and an EBT verification step. Each call builds a fresh RequestHandler and
 * ResponseHandler from the settings service and sends the request through them. Most operations
 * follow one path: raise a progress event, validate the request, save its transaction id under a
 * fixed store key, await the request handler, convert the raw response, mark the connection as
 * connected, then validate the converted response. An EBT purchase spans two calls: PurchaseAsync
 * keeps the request in memory, and VerifyAsync later sends it with the chosen EBT type. Engine
 * errors update the connection status and propagate unchanged; any other error is logged and
 * wrapped in an EFTException.
 */
using MelveDex.Core;
using MelveDex.Domain;
using MelveDex.Domain.EFT;
using MelveDex.Domain.ExternalAccessoryManagement;
using MelveDex.Plugin.Shift4.Standard;
using DataType = MelveDex.Domain.EFT.DataType;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MelveDex.Plugin.Shift4
{
    /// <summary>
    /// Implements several payment interfaces on one object, so the capability flags and the
    /// lastRequest field are shared by every operation it exposes.
    /// </summary>
    public class EFT : IEFT, IPayFeatureFlag, IPED, IGetTransaction, IPreAuth, IVerification
    {
        /// <summary>
        /// Supplies the persistent store, the settings service used to build handlers, and the
        /// connection status notifications raised after successful responses and on device errors.
        /// </summary>
        private readonly EAManagement eam;
        /// <summary>
        /// Store key for the id of the most recent purchase, refund, pre-auth, pre-auth update,
        /// finalize or EBT verification. GetLastTransactionAsync and GetLastRawTransactionDataAsync
        /// read it back.
        /// </summary>
        private const string storeKey = "LastTransactionID";
        /// <summary>
        /// Holds the EBT purchase between PurchaseAsync and VerifyAsync. It is assigned only in
        /// PurchaseAsync's EBT branch and is not cleared afterwards, so a later VerifyAsync reuses
        /// whichever EBT request came last.
        /// </summary>
        private PurchaseRequest lastRequest;


        /// <summary>
        /// Raised with a short text at each stage of an operation through PublishProgressUpdate; it
        /// may have no subscribers.
        /// </summary>
        public event EFTProgressUpdate ProgressUpdate;
        /// <summary>
        /// Fixed capability flags. They are also passed as this to the request and response
        /// validation services, which receive the whole object for every check.
        /// </summary>
        public bool IsCashbackFromPOS => false;
        public bool IsCashbackOnTerminal => false;
        public bool IsTipFromPOS => true;
        public bool IsTipOnTerminal => false;
        public bool IsSurchargeFromPOS => false;
        public bool IsTaxFromPOS => true;
        public bool IsManualEntryFromPOS => true;
        public bool IsMOTOFromPOS => false;
        public bool IsTokenInResponse => true;
        public bool IsTokenEFT => true;
        public bool IsReferencedRefund => true;
        public bool IsStandaloneRefund => true;
        public bool IsVoidAny => true;
        public bool IsProductLevelBlocking => false;
        public bool IsVoucher => false;
        public bool IsReceiptInResponse => true;
        public bool IsVoidHandledAsRefund => false;
        public bool IsForceFlagPossible => false;
        public bool IsInstallmentFromPOS => false;
        public bool IsInstallmentFromPED => false;

        /// <summary>
        /// Keeps the accessory manager; no handler is created here, because each operation builds
        /// its own from the current settings service.
        /// </summary>
        public EFT(EAManagement eam)
        {
            this.eam = eam;
        }

        /// <summary>
        /// Sends a card purchase. EBT tenders take a separate path and are completed by
        /// VerifyAsync.
        /// </summary>
        public async Task<TransactionResponse> PurchaseAsync(PurchaseRequest purchaseRequest)
        {
            PluginLogger.Log(LoggingLevel.Informational, nameof(PurchaseAsync) + "()");

            try
            {
                PublishProgressUpdate("Processing purchase request");

                // Validation runs before anything is stored, so a rejected request leaves the
                // previously saved transaction id in place.
                RequestValidationService.ValidatePurchaseRequest(purchaseRequest, this, PluginLogger.GetLogHandle());

                // The id is saved before the request is sent, so it survives a failed or
                // interrupted request and the last-transaction lookups can still query it.
                eam.Store.AddOrUpdateString(storeKey, purchaseRequest.TransactionId);

                // Both handlers are created per call from the settings service, so a settings
                // change takes effect on the next operation without rebuilding this object.
                RequestHandler requestHandler = new RequestHandler(eam.GetSettingsService());
                ResponseHandler responseHandler = new ResponseHandler(eam.GetSettingsService());

                // An EBTCash or EBTFood tender is not sent here. The request is kept in
                // lastRequest, and the caller receives the result of EBTValidationResponse. It
                // must then call VerifyAsync with the same TransactionId and the EBT type.
                if (purchaseRequest.TenderType == TenderType.EBTCash || purchaseRequest.TenderType == TenderType.EBTFood)
                {
                    // Check for EBT card
                    lastRequest = purchaseRequest;
                    // Returned without the response validation and connection status update that
                    // the card path performs below.
                    return responseHandler.EBTValidationResponse(purchaseRequest);
                }

                // Perform purchase
                var response = await requestHandler.PurchaseAsync(purchaseRequest);

                PublishProgressUpdate("Processing purchase response");

                // Turns the raw handler response into the domain response, using the original
                // request and the fixed Purchase type for context.
                TransactionResponse transactionResponse = responseHandler.ProcessEFTResponse(response, purchaseRequest, TransactionType.Purchase);

                // Reached only after a response came back and was converted, so the connection is
                // reported as connected even if the validation below then throws.
                eam.OnConnectionStatusChanged(ConnectionStatus.Connected);

                // Checks the converted response against the Purchase type and the capability
                // flags; a failure here throws after the response has already been obtained.
                TransactionResponseValidationService.ValidateTransactionResponse(transactionResponse, TransactionType.Purchase, this, PluginLogger.GetLogHandle());

                return transactionResponse;
            }
            catch (EngineException libraryException)
            {
                // For device and connection error codes this reports a disconnect; the exception
                // then propagates unchanged to the caller.
                HandleError(libraryException);
                throw;
            }
            catch (Exception ex)
            {
                PluginLogger.Log(LoggingLevel.Error, $"Error in purchase: {ex.Message}");
                // Any other failure, including validation errors, is logged by message only and
                // rethrown as an Undefined EFTException with the original as its inner exception.
                throw new EFTException(EFTException.EFTErrorCode.Undefined, "Could not complete the purchase", ex);
            }
        }

        /// <summary>
        /// Sends a refund along the same path as a card purchase, with no EBT branch, and records
        /// its id as the last transaction.
        /// </summary>
        public async Task<TransactionResponse> RefundAsync(RefundRequest refundRequest)
        {
            PluginLogger.Log(LoggingLevel.Informational, nameof(RefundAsync) + "()");

            try
            {
                PublishProgressUpdate("Processing refund request");

                RequestValidationService.ValidateRefundRequest(refundRequest, this, PluginLogger.GetLogHandle());

                // Saved before sending, as in PurchaseAsync, so the refund can be looked up even
                // if the call fails.
                eam.Store.AddOrUpdateString(storeKey, refundRequest.TransactionId);

                RequestHandler requestHandler = new RequestHandler(eam.GetSettingsService());
                ResponseHandler responseHandler = new ResponseHandler(eam.GetSettingsService());

                // Perform refund
                var response = await requestHandler.RefundAsync(refundRequest);

                PublishProgressUpdate("Processing purchase response");

                TransactionResponse transactionResponse = responseHandler.ProcessEFTResponse(response, refundRequest, TransactionType.Refund);

                eam.OnConnectionStatusChanged(ConnectionStatus.Connected);

                TransactionResponseValidationService.ValidateTransactionResponse(transactionResponse, TransactionType.Refund, this, PluginLogger.GetLogHandle());

                return transactionResponse;
            }
            catch (EngineException libraryException)
            {
                HandleError(libraryException);
                throw;
            }
            catch (Exception ex)
            {
                PluginLogger.Log(LoggingLevel.Error, $"Error in refund: {ex.Message}");
                throw new EFTException(EFTException.EFTErrorCode.Undefined, "Could not complete the refund", ex);
            }
        }

        /// <summary>
        /// Sends a void. Unlike purchase and refund, it does not overwrite the stored
        /// last-transaction id. CancelPreAuthAsync also uses this method.
        /// </summary>
        public async Task<TransactionResponse> VoidAsync(VoidRequest voidRequest)
        {
            PluginLogger.Log(LoggingLevel.Informational, nameof(VoidAsync) + "()");

            try
            {
                PublishProgressUpdate("Processing void request");

                RequestValidationService.ValidateVoidRequest(voidRequest, this, PluginLogger.GetLogHandle());

                RequestHandler requestHandler = new RequestHandler(eam.GetSettingsService());
                ResponseHandler responseHandler = new ResponseHandler(eam.GetSettingsService());

                // Perform void
                var response = await requestHandler.VoidAsync(voidRequest);

                PublishProgressUpdate("Processing void response");

                // The response is converted and validated as TransactionType.Void regardless of
                // what kind of transaction was voided.
                TransactionResponse transactionResponse = responseHandler.ProcessEFTResponse(response, voidRequest, TransactionType.Void);

                eam.OnConnectionStatusChanged(ConnectionStatus.Connected);

                TransactionResponseValidationService.ValidateTransactionResponse(transactionResponse, TransactionType.Void, this, PluginLogger.GetLogHandle());

                return transactionResponse;
            }
            catch (EngineException libraryException)
            {
                HandleError(libraryException);
                throw;
            }
            catch (Exception ex)
            {
                PluginLogger.Log(LoggingLevel.Error, $"Error in void: {ex.Message}");
                throw new EFTException(EFTException.EFTErrorCode.Undefined, "Could not void the transaction", ex);
            }
        }

        /// <summary>
        /// Looks up the stored last transaction id and fetches that transaction through
        /// GetTransactionAsync.
        /// </summary>
        public async Task<TransactionResponse> GetLastTransactionAsync()
        {
            PluginLogger.Log(LoggingLevel.Informational, nameof(GetLastTransactionAsync) + "()");

            try
            {
                PublishProgressUpdate("Getting last transaction");

                // The empty-string default means a missing key and an empty saved id are handled
                // the same way by the check below.
                string lastTransactionId = eam.Store.GetString(storeKey, "");

                // With no saved id there is nothing to query. The CustomMessage error thrown here
                // is then caught by the general handler below and wrapped as Undefined.
                if (string.IsNullOrEmpty(lastTransactionId))
                {
                    PluginLogger.Log(LoggingLevel.Error, "Unable to find previous transaction");

                    throw new EFTException(EFTException.EFTErrorCode.CustomMessage, "Unable to find previous transaction");
                }

                // Only TransactionId is filled in; the other identification fields stay at their
                // defaults.
                TransactionIdentification ids = new TransactionIdentification
                {
                    TransactionId = lastTransactionId
                };

                // GetTransactionAsync already logs and wraps its own errors, so a failure arrives
                // here as its exception and passes through this method's catch blocks again.
                TransactionResponse transactionResponse = await GetTransactionAsync(ids);

                return transactionResponse;
            }
            catch (EngineException libraryException)
            {
                HandleError(libraryException);
                throw;
            }
            catch (Exception ex)
            {
                PluginLogger.Log(LoggingLevel.Error, $"Error in GetLastTransactionAsync: {ex.Message}");
                throw new EFTException(EFTException.EFTErrorCode.Undefined, "Could not get last transaction", ex);
            }
        }

        /// <summary>
        /// Same lookup as GetLastTransactionAsync, but it returns the handler's raw content instead
        /// of a converted TransactionResponse.
        /// </summary>
        public async Task<string> GetLastRawTransactionDataAsync()
        {
            PluginLogger.Log(LoggingLevel.Informational, nameof(GetLastRawTransactionDataAsync) + "()");

            try
            {
                PublishProgressUpdate("Getting last transaction");

                string lastTransactionId = eam.Store.GetString(storeKey, "");

                if (string.IsNullOrEmpty(lastTransactionId))
                {
                    PluginLogger.Log(LoggingLevel.Error, "Unable to find previous transaction");

                    throw new EFTException(EFTException.EFTErrorCode.CustomMessage, "Unable to find previous transaction");
                }

                TransactionIdentification ids = new TransactionIdentification
                {
                    TransactionId = lastTransactionId
                };

                // Delegates to GetRawTransactionAsync, which skips response conversion and
                // validation.
                string rawTransactionData = await GetRawTransactionAsync(ids);

                return rawTransactionData;
            }
            catch (EngineException libraryException)
            {
                HandleError(libraryException);
                throw;
            }
            catch (Exception ex)
            {
                PluginLogger.Log(LoggingLevel.Error, $"Error in GetLastRawTransactionData: {ex.Message}");
                throw new EFTException(EFTException.EFTErrorCode.Undefined, "Could not get last raw transaction data", ex);
            }
        }

        /// <summary>
        /// Queries a transaction by its ids and converts the result, without knowing its type in
        /// advance.
        /// </summary>
        public async Task<TransactionResponse> GetTransactionAsync(TransactionIdentification originalIds)
        {
            PluginLogger.Log(LoggingLevel.Informational, nameof(GetTransactionAsync) + "()");
            PluginLogger.Log(LoggingLevel.Debug, $"{nameof(TransactionIdentification)}: {originalIds}");

            try
            {
                PublishProgressUpdate("Getting transaction");

                RequestHandler requestHandler = new RequestHandler(eam.GetSettingsService());
                ResponseHandler responseHandler = new ResponseHandler(eam.GetSettingsService());

                var response = await requestHandler.GetTransactionAsync(originalIds);

                // There is no original request object for a lookup, so a BaseRequest carrying only
                // the transaction id gives ProcessEFTResponse its request context.
                BaseRequest request = new BaseRequest
                {
                    TransactionId = originalIds.TransactionId
                };

                // Unknown is passed because the caller's request does not say what kind of
                // transaction this was; the converted response carries the type that is used
                // below.
                TransactionResponse transactionResponse = responseHandler.ProcessEFTResponse(response, request, TransactionType.Unknown);

                eam.OnConnectionStatusChanged(ConnectionStatus.Connected);

                // Validates against the type taken from the converted response. For example, a
                // looked-up refund is checked as a Refund, not as Unknown.
                TransactionResponseValidationService.ValidateTransactionResponse(transactionResponse, transactionResponse.TransactionType, this, PluginLogger.GetLogHandle());

                return transactionResponse;
            }
            catch (EngineException libraryException)
            {
                HandleError(libraryException);
                throw;
            }
            catch (Exception ex)
            {
                PluginLogger.Log(LoggingLevel.Error, $"Error in GetTransactionAsync: {ex.Message}");
                throw new EFTException(EFTException.EFTErrorCode.Undefined, "Could not get the transaction", ex);
            }
        }

        /// <summary>
        /// Fetches a transaction and returns the handler's content string as is: there is no
        /// ResponseHandler, no validation and no connection status update on success.
        /// </summary>
        public async Task<string> GetRawTransactionAsync(TransactionIdentification originalIds)
        {
            PluginLogger.Log(LoggingLevel.Informational, nameof(GetRawTransactionAsync) + "()");
            PluginLogger.Log(LoggingLevel.Debug, $"{nameof(TransactionIdentification)}: {originalIds}");

            try
            {
                PublishProgressUpdate("Getting transaction");

                RequestHandler requestHandler = new RequestHandler(eam.GetSettingsService());
                var response = await requestHandler.GetTransactionAsync(originalIds);

                // Only the Content of the handler response is returned; any other fields on it are
                // dropped.
                return response.Content;
            }
            catch (EngineException libraryException)
            {
                HandleError(libraryException);
                throw;
            }
            catch (Exception ex)
            {
                PluginLogger.Log(LoggingLevel.Error, $"Error in GetRawTransactionAsync: {ex.Message}");
                throw new EFTException(EFTException.EFTErrorCode.Undefined, "Could not get the raw transaction data", ex);
            }
        }

        /// <summary>
        /// Completes an EBT purchase started by PurchaseAsync. It takes the saved lastRequest and
        /// sends it with the EBT type given in the single verification value.
        /// </summary>
        public async Task<TransactionResponse> VerifyAsync(List<Verification> verifications, TransactionIdentification ids)
        {
            try
            {
                PluginLogger.Log(LoggingLevel.Informational, nameof(VerifyAsync) + "()");
                PluginLogger.Log(LoggingLevel.Debug, $"{nameof(TransactionIdentification)}: {ids}");
                PluginLogger.Log(LoggingLevel.Debug, $"List<{nameof(Verification)}>: ");

                foreach (Verification verification in verifications)
                {
                    PluginLogger.Log(LoggingLevel.Debug, $"{verification}");
                }

                PublishProgressUpdate("Processing purchase request");

                // Validation runs on the saved request, not on anything passed to this method, so
                // PurchaseAsync must have stored an EBT request first.
                RequestValidationService.ValidatePurchaseRequest(lastRequest, this, PluginLogger.GetLogHandle());

                // The stored id is updated from lastRequest before the id and verification checks
                // below, so it changes even when those checks reject the call.
                eam.Store.AddOrUpdateString(storeKey, lastRequest.TransactionId);

                RequestHandler requestHandler = new RequestHandler(eam.GetSettingsService());
                ResponseHandler responseHandler = new ResponseHandler(eam.GetSettingsService());

                // Verify that the ids matches the last request

                if (ids.TransactionId != lastRequest.TransactionId)
                {
                    // The caller's id must equal the saved request's TransactionId; comparing ids
                    // from two different purchases fails here before anything is sent.
                    throw new EFTException(EFTException.EFTErrorCode.VerifyError, "EBT request did not match the original request");
                }

                // Verify that the verify is valid

                if (verifications.Count > 1)
                {
                    // Exactly one verification is accepted: more than one is rejected here, and
                    // none is rejected just below.
                    throw new EFTException(EFTException.EFTErrorCode.VerifyError, "Multiple verifications sent in. Expected only one");
                }

                if (verifications.Count == 0)
                {
                    throw new EFTException(EFTException.EFTErrorCode.VerifyError, "No verification sent in");
                }

                // Only string-typed verifications are accepted, because the value is turned into
                // text and matched by name.
                if (verifications[0].DataType != DataType.String)
                {
                    throw new EFTException(EFTException.EFTErrorCode.VerifyError, "Value is not string");
                }

                // The match ignores case because the value is upper-cased first. For example,
                // "food" becomes "FOOD" and passes, while "food stamps" fails. The same
                // upper-cased text is passed to EBTPurchaseAsync.
                if (verifications[0].Value.ToString().ToUpper() != "CASH"
                    && verifications[0].Value.ToString().ToUpper() != "FOOD"
                    && verifications[0].Value.ToString().ToUpper() != "WITHDRAWAL")
                {
                    throw new EFTException(EFTException.EFTErrorCode.VerifyError, "EBT Value " + verifications[0].Value + " is not a valid option");
                }

                // Perform Purchase as EBT

                var response = await requestHandler.EBTPurchaseAsync(lastRequest, verifications[0].Value.ToString().ToUpper()); //"CASH", "FOOD", "WITHDRAWAL"

                PublishProgressUpdate("Processing purchase response");

                // The response is converted against lastRequest and validated as a Purchase, the
                // same way as a card purchase.
                TransactionResponse transactionResponse = responseHandler.ProcessEFTResponse(response, lastRequest, TransactionType.Purchase);

                eam.OnConnectionStatusChanged(ConnectionStatus.Connected);

                TransactionResponseValidationService.ValidateTransactionResponse(transactionResponse, TransactionType.Purchase, this, PluginLogger.GetLogHandle());

                return transactionResponse;
            }
            catch (EngineException libraryException)
            {
                HandleError(libraryException);
                throw;
            }
            catch (Exception ex)
            {
                // Unlike the other methods, this logs the full exception text, not just its
                // message.
                PluginLogger.Log(LoggingLevel.Error, $"Error in VerifyAsync: {ex}");
                throw new EFTException(EFTException.EFTErrorCode.Undefined, "Could not complete the verification", ex);
            }
        }

        /// <summary>
        /// Logs each progress message, then raises ProgressUpdate only if there are subscribers, so
        /// an empty event list needs no handling.
        /// </summary>
        private void PublishProgressUpdate(string message)
        {
            PluginLogger.Log(LoggingLevel.Informational, $"{nameof(PublishProgressUpdate)}(): Message={message}");
            ProgressUpdate?.Invoke(message);
        }

        /// <summary>
        /// Sends a pre-authorization along the card purchase path, with its own request handler
        /// call and the PreAuth response type.
        /// </summary>
        public async Task<TransactionResponse> PreAuthAsync(PurchaseRequest purchaseRequest)
        {
            PluginLogger.Log(LoggingLevel.Informational, "PreAuth()");
            PluginLogger.Log(LoggingLevel.Debug, $"{nameof(PurchaseRequest)}: {purchaseRequest}");

            try
            {
                PublishProgressUpdate("Processing pre-authorization request");

                // Saved before sending, so the pre-auth can be found through
                // GetLastTransactionAsync even if the request fails.
                eam.Store.AddOrUpdateString(storeKey, purchaseRequest.TransactionId);

                RequestHandler requestHandler = new RequestHandler(eam.GetSettingsService());
                ResponseHandler responseHandler = new ResponseHandler(eam.GetSettingsService());

                // Perform pre-authorization
                var response = await requestHandler.PreAuthAsync(purchaseRequest);

                PublishProgressUpdate("Processing pre-authorization response");

                TransactionResponse transactionResponse = responseHandler.ProcessEFTResponse(response, purchaseRequest, TransactionType.PreAuth);

                eam.OnConnectionStatusChanged(ConnectionStatus.Connected);

                TransactionResponseValidationService.ValidateTransactionResponse(transactionResponse, TransactionType.PreAuth, this, PluginLogger.GetLogHandle());

                return transactionResponse;
            }
            catch (EngineException libraryException)
            {
                HandleError(libraryException);
                throw;
            }
            catch (Exception ex)
            {
                PluginLogger.Log(LoggingLevel.Error, $"Error in PreAuthAsync: {ex.Message}");
                throw new EFTException(EFTException.EFTErrorCode.Undefined, "Could not complete the pre-auth", ex);
            }
        }

        /// <summary>
        /// Sends a change to an existing pre-authorization; the response is validated as
        /// UpdatePreAuth.
        /// </summary>
        public async Task<TransactionResponse> UpdatePreAuthAsync(PurchaseRequest purchaseRequest)
        {
            PluginLogger.Log(LoggingLevel.Informational, nameof(UpdatePreAuthAsync) + "()");
            PluginLogger.Log(LoggingLevel.Debug, $"{nameof(PurchaseRequest)}: {purchaseRequest}");

            try
            {
                PublishProgressUpdate("Processing update pre-authorization request");

                eam.Store.AddOrUpdateString(storeKey, purchaseRequest.TransactionId);

                RequestHandler requestHandler = new RequestHandler(eam.GetSettingsService());
                ResponseHandler responseHandler = new ResponseHandler(eam.GetSettingsService());

                // Perform pre-authorization update
                var response = await requestHandler.UpdatePreAuthAsync(purchaseRequest);

                PublishProgressUpdate("Processing update pre-authorization response");

                TransactionResponse transactionResponse = responseHandler.ProcessEFTResponse(response, purchaseRequest, TransactionType.UpdatePreAuth);

                eam.OnConnectionStatusChanged(ConnectionStatus.Connected);

                TransactionResponseValidationService.ValidateTransactionResponse(transactionResponse, TransactionType.UpdatePreAuth, this, PluginLogger.GetLogHandle());

                return transactionResponse;
            }
            catch (EngineException libraryException)
            {
                HandleError(libraryException);
                throw;
            }
            catch (Exception ex)
            {
                PluginLogger.Log(LoggingLevel.Error, $"Error in UpdatePreAuthAsync: {ex.Message}");
                throw new EFTException(EFTException.EFTErrorCode.Undefined, "Could not update the pre-auth", ex);
            }
        }

        /// <summary>
        /// Completes a pre-authorization through the handler's FinalizeAsync and records the
        /// finalize request's id as the last transaction.
        /// </summary>
        public async Task<TransactionResponse> FinalizePreAuthAsync(FinalizePreAuthRequest finalizePreAuthRequest)
        {
            PluginLogger.Log(LoggingLevel.Informational, nameof(FinalizePreAuthAsync) + "()");
            PluginLogger.Log(LoggingLevel.Debug, $"{nameof(FinalizePreAuthRequest)}: {finalizePreAuthRequest}");

            try
            {
                PublishProgressUpdate("Processing finalize pre-authorization request");

                eam.Store.AddOrUpdateString(storeKey, finalizePreAuthRequest.TransactionId);

                RequestHandler requestHandler = new RequestHandler(eam.GetSettingsService());
                ResponseHandler responseHandler = new ResponseHandler(eam.GetSettingsService());

                var response = await requestHandler.FinalizeAsync(finalizePreAuthRequest);
                PublishProgressUpdate("Processing finalize pre-authorization response");

                TransactionResponse transactionResponse = responseHandler.ProcessEFTResponse(response, finalizePreAuthRequest, TransactionType.FinalizePreAuth);
                
                // Replaces the converted EFT transaction id with the one from the original
                // pre-auth before validation, so the caller gets the pre-auth's id whatever the
                // conversion produced. Ids on the response and OriginalIds on the request must
                // both be non-null here.
                transactionResponse.Ids.EFTTransactionId = finalizePreAuthRequest.OriginalIds.EFTTransactionId;

                eam.OnConnectionStatusChanged(ConnectionStatus.Connected);

                TransactionResponseValidationService.ValidateTransactionResponse(transactionResponse, TransactionType.FinalizePreAuth, this, PluginLogger.GetLogHandle());

                return transactionResponse;
            }
            catch (EngineException libraryException)
            {
                HandleError(libraryException);
                throw;
            }
            catch (Exception ex)
            {
                PluginLogger.Log(LoggingLevel.Error, $"Error in FinalizePreAuthAsync: {ex.Message}");
                throw new EFTException(EFTException.EFTErrorCode.Undefined, "Could not finalize the pre-auth", ex);
            }
        }

        /// <summary>
        /// Cancels a pre-authorization by sending it as an ordinary void, so the response is
        /// converted and validated as a Void.
        /// </summary>
        public async Task<TransactionResponse> CancelPreAuthAsync(VoidRequest voidRequest)
        {
            PluginLogger.Log(LoggingLevel.Informational, nameof(CancelPreAuthAsync) + "()");
            PluginLogger.Log(LoggingLevel.Debug, $"{nameof(VoidRequest)}: {voidRequest}");

            try
            {
                // VoidAsync has already logged and wrapped any failure, so an exception from it
                // passes through this method's catch blocks again.
                return await VoidAsync(voidRequest);
            }
            catch (EngineException libraryException)
            {
                HandleError(libraryException);
                throw;
            }
            catch (Exception ex)
            {
                PluginLogger.Log(LoggingLevel.Error, $"Error in CancelPreAuthAsync: {ex.Message}");
                throw new EFTException(EFTException.EFTErrorCode.Undefined, "Could not cancel the pre-auth", ex);
            }
        }

        /// <summary>
        /// Maps engine errors to connection status. It never throws or swallows the exception; each
        /// caller rethrows it afterwards.
        /// </summary>
        private void HandleError(EngineException ex)
        {
            // Only EAException carries an error code that is checked here; any other
            // EngineException leaves the connection status unchanged.
            if (ex is EAException eaException)
            {
                switch (eaException.ErrorCode)
                {
                    //account for these errors
                    case EAException.EAErrorCode.UnexpectedState:
                    case EAException.EAErrorCode.NoDevice:
                    case EAException.EAErrorCode.ConnectionError:
                        // An unexpected state, a missing device or a connection error all count as
                        // lost connectivity. The next successful operation sets the status back to
                        // Connected.
                        eam.OnConnectionStatusChanged(ConnectionStatus.Disconnected);
                        break;
                }
            }
        }
    }
}
