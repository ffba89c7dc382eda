/*
 * Drives a payment terminal through an EAManagement connection. Each transaction or report call
 * opens the connection and builds a request string with RequestHandler. It sends the request over
 * eam.DAL, reads messages until ResponseHandler accepts one, then parses and checks the reply; a
 * finally block closes the connection. RequestHandler.UseUniquePOSId is static state, refreshed
 * from settings before most transaction requests. Failures other than EngineException are logged
 * and rethrown as EFTException, with the original kept as the inner exception.
 */
namespace MelveDex.Plugin.LanleNia.Standard
{
    using MelveDex.Core;
    using MelveDex.Domain;
    using MelveDex.Domain.EFT;
    using MelveDex.Domain.ExternalAccessoryManagement;
    using System;
    using System.Threading.Tasks;

    /// <summary>
    /// One class serves as terminal, feature-flag source, pre-auth and report provider. Its only
    /// fields are the injected EAManagement and the progress event, so nothing about a transaction
    /// is kept here between calls.
    /// </summary>
    public class EFT : IEFT, IPayFeatureFlag, IPED, IPreAuth, IReport
    {
        /// <summary>
        /// The capability flags are constants: cashback and tip can come from the POS or be taken
        /// on the terminal, standalone refunds and voiding any transaction are allowed, and every
        /// other feature reports false. This instance is what each operation passes to
        /// ValidateTransactionResponse.
        /// </summary>
        public bool IsCashbackFromPOS { get => true; }

        public bool IsCashbackOnTerminal { get => true; }

        public bool IsTipFromPOS { get => true; }

        public bool IsTipOnTerminal { get => true; }

        public bool IsSurchargeFromPOS { get => false; }

        public bool IsTaxFromPOS { get => false; }

        public bool IsManualEntryFromPOS { get => false; }

        public bool IsMOTOFromPOS { get => false; }

        public bool IsTokenInResponse { get => false; }

        public bool IsTokenEFT { get => false; }

        public bool IsReferencedRefund { get => false; }

        public bool IsStandaloneRefund { get => true; }

        public bool IsProductLevelBlocking { get => false; }

        public bool IsVoidAny { get => true; }

        public bool IsVoucher { get => false; }

        public bool IsReceiptInResponse { get => false; }

        public bool IsVoidHandledAsRefund { get => false; }

        public bool IsForceFlagPossible { get => false; }

        public bool IsInstallmentFromPOS { get => false; }

        public bool IsInstallmentFromPED { get => false; }

        /// <summary>
        /// Raised with short status text during an operation; when nothing is subscribed, the text
        /// is only logged.
        /// </summary>
        public event EFTProgressUpdate ProgressUpdate;

        /// <summary>
        /// Gives connection, data link and settings access. Every operation connects on entry and
        /// closes in finally, so no connection stays open between calls.
        /// </summary>
        private readonly EAManagement eam;

        public EFT(EAManagement eam)
        {
            this.eam = eam;
        }

        /// <summary>
        /// Runs a sale: connect, refresh the unique-id flag, build and send the request, then wait
        /// for a valid reply. The reply is parsed with the request's currency code, compared with
        /// the request by DataValidation, and checked against the Purchase type before it is
        /// returned.
        /// </summary>
        public async Task<TransactionResponse> PurchaseAsync(PurchaseRequest purchaseRequest)
        {
            PluginLogger.Log(LoggingLevel.Standard, "PurchaseAsync()");

            try
            {
                PluginLogger.Log(LoggingLevel.Debug, "PurchaseRequest: " + purchaseRequest.ToString());

                // Connecting happens inside the try, so if it throws, the finally block still
                // calls CloseConnection and the error is wrapped like any other.
                await eam.ConnectAsync();

                // A failed settings read is only logged and the purchase goes on. The static flag
                // then keeps whatever value an earlier call left, and because it is static,
                // concurrent operations share whatever was written last.
                try
                {
                    RequestHandler.UseUniquePOSId = eam.GetSettingsService().GetValueBool(SettingType.TransactionIdUsePosUniqueId);
                }
                catch (Exception e)
                {
                    PluginLogger.Log(LoggingLevel.Normal, "Could not retrieve value for SettingType UseUniquePOSID: Message = " + e.Message);
                }

                string purchaseRequestMessage = RequestHandler.CreateRequest(purchaseRequest);

                PublishProgressUpdate("Waiting for response");

                await eam.DAL.SendAsync(purchaseRequestMessage);

                string response = string.Empty;

                // Messages rejected by IsValidResponse are dropped and another is read. The loop
                // has no count or time limit of its own, so it ends only on a valid message or an
                // exception.
                while (!ResponseHandler.IsValidResponse(response))
                {
                    // Only the purchase publishes inside the loop, so subscribers get this text
                    // once before every read, including reads whose message is then discarded.
                    PublishProgressUpdate("Processing purchase request");

                    response = await eam.DAL.ReceiveSingleMessageAsync();
                }

                PublishProgressUpdate("Processing purchase response");

                PluginLogger.Log(LoggingLevel.Debug, "Raw response: " + response);

                TransactionResponse purchaseResponse = ResponseHandler.CreateResponse(response, purchaseRequest.AmountBreakdown.CurrencyCode);

                // The reply is checked against the original request first, then against the
                // expected transaction type; an exception from either check leaves through the
                // catch blocks below.
                DataValidation.ValidateReturnValues(purchaseResponse, purchaseRequest);

                TransactionResponseValidationService.ValidateTransactionResponse(purchaseResponse, MelveDex.Domain.EFT.TransactionType.Purchase, this, PluginLogger.GetLogHandle());

                return purchaseResponse;
            }
            catch (EngineException)
            {
                throw;
            }
            catch (Exception ex)
            {
                PluginLogger.Log(LoggingLevel.Critical, "Error in puchase: " + ex.Message);

                throw new EFTException(EFTException.EFTErrorCode.InternalErrorInEFT, "Could not complete the purchase", ex);
            }
            finally
            {
                // Runs on success and failure alike, including when ConnectAsync itself threw.
                await eam.CloseConnection();
            }
        }

        /// <summary>
        /// Same sequence as PurchaseAsync with a RefundRequest, checked against the Refund type. No
        /// progress text is published inside the receive loop.
        /// </summary>
        public async Task<TransactionResponse> RefundAsync(RefundRequest refundRequest)
        {
            PluginLogger.Log(LoggingLevel.Standard, "RefundAsync()");

            try
            {
                PluginLogger.Log(LoggingLevel.Debug, "RefundRequest: " + refundRequest.ToString());

                await eam.ConnectAsync();

                try
                {
                    RequestHandler.UseUniquePOSId = eam.GetSettingsService().GetValueBool(SettingType.TransactionIdUsePosUniqueId);
                }
                catch (Exception e)
                {
                    PluginLogger.Log(LoggingLevel.Normal, "Could not retrieve value for SettingType UseUniquePOSID: Message = " + e.Message);
                }

                string refundRequestMessage = RequestHandler.CreateRequest(refundRequest);

                PublishProgressUpdate("Waiting for response");

                await eam.DAL.SendAsync(refundRequestMessage);

                string response = string.Empty;

                while (!ResponseHandler.IsValidResponse(response))
                {
                    response = await eam.DAL.ReceiveSingleMessageAsync();
                }

                PublishProgressUpdate("Processing refund response");

                PluginLogger.Log(LoggingLevel.Debug, "Raw response: " + response);

                TransactionResponse refundResponse = ResponseHandler.CreateResponse(response, refundRequest.AmountBreakdown.CurrencyCode);

                DataValidation.ValidateReturnValues(refundResponse, refundRequest);

                TransactionResponseValidationService.ValidateTransactionResponse(refundResponse, MelveDex.Domain.EFT.TransactionType.Refund, this, PluginLogger.GetLogHandle());

                return refundResponse;
            }
            catch (EngineException)
            {
                throw;
            }
            catch (Exception ex)
            {
                PluginLogger.Log(LoggingLevel.Critical, "Error in refund: " + ex.Message);

                throw new EFTException(EFTException.EFTErrorCode.InternalErrorInEFT, "Could not complete the refund", ex);
            }
            finally
            {
                await eam.CloseConnection();
            }
        }

        /// <summary>
        /// Same sequence as the other transactions, but it never assigns
        /// RequestHandler.UseUniquePOSId. The request is therefore built with whatever value the
        /// last operation set, or the flag's initial value if none has run.
        /// </summary>
        public async Task<TransactionResponse> VoidAsync(VoidRequest voidRequest)
        {
            PluginLogger.Log(LoggingLevel.Standard, "VoidAsync()");

            try
            {
                PluginLogger.Log(LoggingLevel.Debug, "VoidAsync: " + voidRequest.ToString());

                await eam.ConnectAsync();

                string voidRequestMessage = RequestHandler.CreateRequest(voidRequest);

                PublishProgressUpdate("Waiting for response");

                await eam.DAL.SendAsync(voidRequestMessage);

                string response = string.Empty;

                while (!ResponseHandler.IsValidResponse(response))
                {
                    response = await eam.DAL.ReceiveSingleMessageAsync();
                }

                PublishProgressUpdate("Processing void response");

                PluginLogger.Log(LoggingLevel.Debug, "Raw response: " + response);

                TransactionResponse voidResponse = ResponseHandler.CreateResponse(response, voidRequest.AmountBreakdown.CurrencyCode);

                DataValidation.ValidateReturnValues(voidResponse, voidRequest);

                TransactionResponseValidationService.ValidateTransactionResponse(voidResponse, MelveDex.Domain.EFT.TransactionType.Void, this, PluginLogger.GetLogHandle());

                return voidResponse;
            }
            catch (EngineException)
            {
                throw;
            }
            catch (Exception ex)
            {
                PluginLogger.Log(LoggingLevel.Critical, "Error in coid: " + ex.Message);

                throw new EFTException(EFTException.EFTErrorCode.InternalErrorInEFT, "Could not void the transaction", ex);
            }
            finally
            {
                await eam.CloseConnection();
            }
        }

        /// <summary>
        /// Builds the request with CreatePreAuthRequest from an ordinary PurchaseRequest, then
        /// checks the reply against that request and the PreAuth type.
        /// </summary>
        public async Task<TransactionResponse> PreAuthAsync(PurchaseRequest purchaseRequest)
        {
            PluginLogger.Log(LoggingLevel.Standard, "PreAuth()");

            try
            {
                PluginLogger.Log(LoggingLevel.Debug, "PreAuthRequest: " + purchaseRequest.ToString());

                await eam.ConnectAsync();

                try
                {
                    RequestHandler.UseUniquePOSId = eam.GetSettingsService().GetValueBool(SettingType.TransactionIdUsePosUniqueId);
                }
                catch (Exception e)
                {
                    PluginLogger.Log(LoggingLevel.Normal, "Could not retrieve value for SettingType UseUniquePOSID: Message = " + e.Message);
                }

                string preAuthRequestMessage = RequestHandler.CreatePreAuthRequest(purchaseRequest);

                PublishProgressUpdate("Waiting for response");

                await eam.DAL.SendAsync(preAuthRequestMessage);

                string response = string.Empty;

                while (!ResponseHandler.IsValidResponse(response))
                {
                    response = await eam.DAL.ReceiveSingleMessageAsync();
                }

                PublishProgressUpdate("Processing pre-authorization response");

                PluginLogger.Log(LoggingLevel.Debug, "Raw response: " + response);

                TransactionResponse purchaseResponse = ResponseHandler.CreateResponse(response, purchaseRequest.AmountBreakdown.CurrencyCode);

                DataValidation.ValidateReturnValues(purchaseResponse, purchaseRequest);

                TransactionResponseValidationService.ValidateTransactionResponse(purchaseResponse, MelveDex.Domain.EFT.TransactionType.PreAuth, this, PluginLogger.GetLogHandle());

                return purchaseResponse;
            }
            catch (EngineException)
            {
                throw;
            }
            catch (Exception ex)
            {
                PluginLogger.Log(LoggingLevel.Critical, "Error in PreAuth: " + ex.Message);

                throw new EFTException(EFTException.EFTErrorCode.InternalErrorInEFT, "Could not complete the pre-auth", ex);
            }
            finally
            {
                await eam.CloseConnection();
            }
        }

        /// <summary>
        /// Completes an earlier pre-authorization through CreateFinalizePreAuthRequest. The reply
        /// is checked against the finalize request and the FinalizePreAuth type.
        /// </summary>
        public async Task<TransactionResponse> FinalizePreAuthAsync(FinalizePreAuthRequest finalizePreAuthRequest)
        {
            PluginLogger.Log(LoggingLevel.Standard, "FinalizePreAuthAsync()");

            try
            {
                PluginLogger.Log(LoggingLevel.Debug, "FinalizePreRequest: " + finalizePreAuthRequest.ToString());

                await eam.ConnectAsync();

                try
                {
                    RequestHandler.UseUniquePOSId = eam.GetSettingsService().GetValueBool(SettingType.TransactionIdUsePosUniqueId);
                }
                catch (Exception e)
                {
                    PluginLogger.Log(LoggingLevel.Normal, "Could not retrieve value for SettingType UseUniquePOSID: Message = " + e.Message);
                }

                string fianlizePreAuthRequestMessage = RequestHandler.CreateFinalizePreAuthRequest(finalizePreAuthRequest);

                PublishProgressUpdate("Waiting for response");

                await eam.DAL.SendAsync(fianlizePreAuthRequestMessage);

                string response = string.Empty;

                while (!ResponseHandler.IsValidResponse(response))
                {
                    response = await eam.DAL.ReceiveSingleMessageAsync();
                }

                PublishProgressUpdate("Processing finalize pre-authorization response");

                PluginLogger.Log(LoggingLevel.Debug, "Raw response: " + response);

                TransactionResponse purchaseResponse = ResponseHandler.CreateResponse(response, finalizePreAuthRequest.AmountBreakdown.CurrencyCode);

                DataValidation.ValidateReturnValues(purchaseResponse, finalizePreAuthRequest);

                TransactionResponseValidationService.ValidateTransactionResponse(purchaseResponse, MelveDex.Domain.EFT.TransactionType.FinalizePreAuth, this, PluginLogger.GetLogHandle());

                return purchaseResponse;
            }
            catch (EngineException)
            {
                throw;
            }
            catch (Exception ex)
            {
                PluginLogger.Log(LoggingLevel.Critical, "Error in FinalizePreAuth: " + ex.Message);

                throw new EFTException(EFTException.EFTErrorCode.InternalErrorInEFT, "Could not finalize the pre-auth", ex);
            }
            finally
            {
                await eam.CloseConnection();
            }
        }

        /// <summary>
        /// The method is not async, so the EFTException is thrown at call time instead of being
        /// stored in a returned task. Awaiting callers still catch it, but code that only keeps the
        /// task sees the throw when calling.
        /// </summary>
        public Task<TransactionResponse> UpdatePreAuthAsync(PurchaseRequest purchaseRequest)
        {
            PluginLogger.Log(LoggingLevel.Standard, "UpdatePreAuthAsync()");

            throw new EFTException(EFTException.EFTErrorCode.UnsupportedOperationError, "Update pre-authorization is not supported by LanleNia");
        }

        /// <summary>
        /// Throws at call time for the same reason as UpdatePreAuthAsync.
        /// </summary>
        public Task<TransactionResponse> CancelPreAuthAsync(VoidRequest voidRequest)
        {
            PluginLogger.Log(LoggingLevel.Standard, "CancelPreAuthAsync()");

            throw new EFTException(EFTException.EFTErrorCode.UnsupportedOperationError, "Cancel pre-authorization is not supported by LanleNia");
        }

        /// <summary>
        /// Fetches the terminal's last transaction. With no request to compare against, it parses
        /// without a currency code, skips DataValidation, and validates against the transaction
        /// type the reply itself reports.
        /// </summary>
        public async Task<TransactionResponse> GetLastTransactionAsync()
        {
            PluginLogger.Log(LoggingLevel.Standard, "GetLastTransactionAsync()");

            try
            {
                // Progress is published before connecting, whereas the transaction calls publish
                // only after building their request.
                PublishProgressUpdate("Getting last transaction");

                await eam.ConnectAsync();

                string getTransactionRequestMessage = RequestHandler.CreateGetTransactionRequest();

                await eam.DAL.SendAsync(getTransactionRequestMessage);

                string response = string.Empty;

                while (!ResponseHandler.IsValidResponse(response))
                {
                    response = await eam.DAL.ReceiveSingleMessageAsync();
                }

                PluginLogger.Log(LoggingLevel.Debug, "Raw response: " + response);

                TransactionResponse getTransactionResponse = ResponseHandler.CreateResponse(response);

                TransactionResponseValidationService.ValidateTransactionResponse(getTransactionResponse, getTransactionResponse.TransactionType, this, PluginLogger.GetLogHandle());

                return getTransactionResponse;
            }
            catch (EngineException)
            {
                throw;
            }
            catch (Exception ex)
            {
                PluginLogger.Log(LoggingLevel.Critical, "Error in GetLastTransaction: " + ex.Message);

                throw new EFTException(EFTException.EFTErrorCode.InternalErrorInEFT, "Could not get last transaction", ex);
            }
            finally
            {
                await eam.CloseConnection();
            }
        }

        /// <summary>
        /// Sends the same kind of request as GetLastTransactionAsync, but returns the first valid
        /// message as raw text, neither parsed nor validated.
        /// </summary>
        public async Task<string> GetLastRawTransactionDataAsync()
        {
            PluginLogger.Log(LoggingLevel.Standard, "Get last raw transaction exception: {0}");

            try
            {
                PublishProgressUpdate("Getting last transaction");

                await eam.ConnectAsync();

                string getTransactionRequestMessage = RequestHandler.CreateGetTransactionRequest();

                await eam.DAL.SendAsync(getTransactionRequestMessage);

                string response = string.Empty;

                while (!ResponseHandler.IsValidResponse(response))
                {
                    response = await eam.DAL.ReceiveSingleMessageAsync();
                }

                return response;
            }
            catch (EngineException)
            {
                throw;
            }
            catch (Exception ex)
            {
                PluginLogger.Log(LoggingLevel.Critical, "Error in GetLastRawTransactionData: " + ex.Message);

                throw new EFTException(EFTException.EFTErrorCode.InternalErrorInEFT, "Could not get last raw transaction data", ex);
            }
            finally
            {
                await eam.CloseConnection();
            }
        }

        /// <summary>
        /// Logs every message before raising the event, and the null-conditional call does nothing
        /// when no handler is attached. Every call sits inside an operation's try block, so a
        /// handler's exception aborts that operation.
        /// </summary>
        private void PublishProgressUpdate(string message)
        {
            PluginLogger.Log(LoggingLevel.Standard, $"{nameof(PublishProgressUpdate)}(): Message={message}");

            ProgressUpdate?.Invoke(message);
        }

        /// <summary>
        /// Throws at call time; of the two reports, only the Z report is carried out.
        /// </summary>
        public Task<ReportResponse> XReportAsync()
        {
            PluginLogger.Log(LoggingLevel.Standard, "GetXReportAsync()");

            throw new EFTException(EFTException.EFTErrorCode.UnsupportedOperationError, "XReport method is not supported by LanleNia");
        }

        /// <summary>
        /// Sends a settlement request and parses the reply into a ReportResponse. Unlike the
        /// transaction calls, the result is only logged, not passed to a validation service.
        /// </summary>
        public async Task<ReportResponse> ZReportAsync()
        {
            PluginLogger.Log(LoggingLevel.Standard, "GetZReportAsync()");

            try
            {
                PublishProgressUpdate("Processing Z report");

                await eam.ConnectAsync();

                string settlementRequestMessage = RequestHandler.CreateSettlementRequest();

                await eam.DAL.SendAsync(settlementRequestMessage);

                string response = string.Empty;

                while (!ResponseHandler.IsValidResponse(response))
                {
                    response = await eam.DAL.ReceiveSingleMessageAsync();
                }

                PluginLogger.Log(LoggingLevel.Debug, "Raw response: " + response);

                ReportResponse responseZReport = ResponseHandler.CreateReportResponse(response);

                PluginLogger.Log(LoggingLevel.Debug, "MelveDex response: " + responseZReport.ToString());

                return responseZReport;
            }
            catch (EngineException)
            {
                throw;
            }
            catch (Exception ex)
            {
                PluginLogger.Log(LoggingLevel.Critical, "Error in Z Report: " + ex.Message);

                throw new EFTException(EFTException.EFTErrorCode.InternalErrorInEFT, "Could not complete Z-report", ex);
            }
            finally
            {
                await eam.CloseConnection();
            }
        }
    }
}
