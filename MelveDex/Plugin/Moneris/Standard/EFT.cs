using MelveDex.Core;
using MelveDex.Domain;
using MelveDex.Domain.EFT;
using MelveDex.Domain.ExternalAccessoryManagement;
using MelveDex.Plugin.Moneris.Standard.Model.Response;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;

namespace MelveDex.Plugin.Moneris.Standard
{
    /// <summary>
    /// Implementation of IEFT - Methods to process EFT transactions over Moneris EFT device
    /// </summary>
    internal class EFT : IEFT, IPayFeatureFlag, IPED, IPreAuth, ICardData, IReport
    {
        private readonly EAManagement eaManagement;

        #region IPayFeatureFlag functionality
        /// <summary>
        /// These flags tell the engine that cashback and tips are entered on the terminal rather
        /// than sent from the POS. Requests built for this plugin must not depend on POS-supplied
        /// cashback or tip amounts.
        /// </summary>
        public bool IsCashbackFromPOS => false;

        public bool IsCashbackOnTerminal => true;

        public bool IsTipFromPOS => false;

        public bool IsTipOnTerminal => true;

        public bool IsSurchargeFromPOS => false;

        public bool IsTaxFromPOS => false;

        public bool IsManualEntryFromPOS => true;

        public bool IsMOTOFromPOS => false;

        public bool IsTokenInResponse => false;

        public bool IsTokenEFT => false;

        public bool IsReferencedRefund => true;

        public bool IsStandaloneRefund => true;

        public bool IsProductLevelBlocking => false;

        public bool IsVoidAny => true;

        public bool IsVoucher => false;

        /// <summary>
        /// Receipts come back with the result, which is why every mapped transaction response
        /// includes receipts fetched from the terminal.
        /// </summary>
        public bool IsReceiptInResponse => true;

        public bool IsVoidHandledAsRefund => false;

        public bool IsForceFlagPossible => false;

        public bool IsInstallmentFromPOS => false;

        public bool IsInstallmentFromPED => false;
        #endregion

        public event EFTProgressUpdate ProgressUpdate;

        public EFT(IEAManagement eaManagement)
        {
            // Only the concrete EAManagement exposes the request constructor, data access and
            // response constructor used here, so any other IEAManagement implementation is
            // rejected at construction.
            if (eaManagement is EAManagement)
                this.eaManagement = eaManagement as EAManagement;
            else
                throw new EAException(EAException.EAErrorCode.NO_INTERFACE, "Unknown EA management");
        }

        /// <summary>
        /// Process a EFT purchase request.
        /// Returns TransactionResponse
        /// </summary>
        /// <exception cref="EFTException">Thrown for exceptions building and processing request/response</exception>
        public async Task<TransactionResponse> PurchaseAsync(PurchaseRequest purchaseRequest)
        {
            PluginLogger.Log(LoggingLevel.PROCESS_INFO, "PurchaseAsync()");
            try
            {
                // Log cleartext request
                PluginLogger.Log(LoggingLevel.RAW_DATA, "Purchase Request: " + purchaseRequest);

                // Publish progress update
                this.PublishProgressUpdate("Processing purchase request");

                // Validate request data
                DataValidation.VerifyRequestData(purchaseRequest);

                // Build request
                string request = eaManagement.requestConstructor.CreatePurchaseRequest(eaManagement.settingsService, purchaseRequest, "purchase");                

                // Submit request & get response
                string response = await eaManagement.dal.ProcessRequestAsync(eaManagement.settingsService, request);

                // Process response object to return
                var transactionResponse = await ProcessEFTResponse(response, purchaseRequest);

                // Validate transaction response
                TransactionResponseValidationService.ValidateTransactionResponse(transactionResponse, TransactionType.PURCHASE, this, PluginLogger.GetLogHandle());

                return transactionResponse;

            }
            catch (EngineException ex)
            {
                PluginLogger.Log(LoggingLevel.ERROR, $"{nameof(PurchaseAsync)} exception: {ex.Message}");
                throw;
            }
            catch (Exception ex)
            {
                PluginLogger.Log(LoggingLevel.ERROR, $"{nameof(PurchaseAsync)} exception: {ex.Message}");
                throw new EFTException(EFTException.EFTErrorCode.UNEXPECTED_RESULT, "Could not complete the purchase", ex);
            }
        }

        /// <summary>
        /// Process a EFT refund request.
        /// Returns TransactionResponse
        /// </summary>
        /// <exception cref="EFTException">Thrown for exceptions building and processing request/response</exception>
        public async Task<TransactionResponse> RefundAsync(RefundRequest refundRequest)
        {
            PluginLogger.Log(LoggingLevel.PROCESS_INFO, "RefundAsync()");
            try
            {
                // Log cleartext request
                PluginLogger.Log(LoggingLevel.RAW_DATA, "Refund Request: " + refundRequest);

                // Publish progress update
                this.PublishProgressUpdate("Processing refund request");

                // Validate request data
                DataValidation.VerifyRequestData(refundRequest);

                // Build request
                string request = eaManagement.requestConstructor.CreateRefundRequest(eaManagement.settingsService, refundRequest);

                // Submit request & get response
                string response = await eaManagement.dal.ProcessRequestAsync(eaManagement.settingsService, request);

                // Process response object to return
                var transactionResponse = await ProcessEFTResponse(response, refundRequest);                

                // Validate transaction response
                TransactionResponseValidationService.ValidateTransactionResponse(transactionResponse, TransactionType.REFUND, this, PluginLogger.GetLogHandle());

                return transactionResponse;
            }
            catch (EngineException ex)
            {
                PluginLogger.Log(LoggingLevel.ERROR, $"{nameof(RefundAsync)} exception: {ex.Message}");
                throw;
            }
            catch (Exception ex)
            {
                PluginLogger.Log(LoggingLevel.ERROR, $"{nameof(RefundAsync)} exception: {ex.Message}");
                throw new EFTException(EFTException.EFTErrorCode.UNEXPECTED_RESULT, "Could not complete the refund", ex);
            }
        }

        /// <summary>
        /// Process a EFT void request.
        /// Returns TransactionResponse
        /// </summary>
        /// <exception cref="EFTException">Thrown for exceptions building and processing request/response</exception>
        public async Task<TransactionResponse> VoidAsync(VoidRequest voidRequest)
        {
            PluginLogger.Log(LoggingLevel.PROCESS_INFO, "VoidAsync()");
            try
            {
                // Log cleartext request
                PluginLogger.Log(LoggingLevel.RAW_DATA, "Void Request: " + voidRequest);
                
                // Publish progress update
                this.PublishProgressUpdate("Processing void request");

                // Validate request data
                DataValidation.VerifyRequestData(voidRequest);

                // Build request
                string request = eaManagement.requestConstructor.CreateVoidRequest(eaManagement.settingsService, voidRequest);

                // Submit request & get response
                string response = await eaManagement.dal.ProcessRequestAsync(eaManagement.settingsService, request);
                
                // Process response object to return
                var transactionResponse = await ProcessEFTResponse(response, voidRequest);
                
                // Validate transaction response
                TransactionResponseValidationService.ValidateTransactionResponse(transactionResponse, TransactionType.VOID, this, PluginLogger.GetLogHandle());

                return transactionResponse;
            }
            catch (EngineException ex)
            {
                PluginLogger.Log(LoggingLevel.ERROR, $"{nameof(VoidAsync)} exception: {ex.Message}");
                throw;
            }
            catch (Exception ex)
            {
                PluginLogger.Log(LoggingLevel.ERROR, $"{nameof(VoidAsync)} exception: {ex.Message}");
                throw new EFTException(EFTException.EFTErrorCode.UNEXPECTED_RESULT, "Could not void the transaction", ex);
            }
        }

        /// <summary>
        /// Process a EFT pre-auth request.
        /// Returns TransactionResponse
        /// </summary>
        /// <exception cref="EFTException">Thrown for exceptions building and processing request/response</exception>
        public async Task<TransactionResponse> PreAuthAsync(PurchaseRequest purchaseRequest)
        {
            PluginLogger.Log(LoggingLevel.PROCESS_INFO, "PreAuth()");
            try
            {
                // Log cleartext request
                PluginLogger.Log(LoggingLevel.RAW_DATA, "Pre-Auth Request: " + purchaseRequest);

                // Publish progress update
                this.PublishProgressUpdate("Processing pre-authorization request");

                // Validate request data
                DataValidation.VerifyRequestData(purchaseRequest);

                // Build request
                string request = eaManagement.requestConstructor.CreatePurchaseRequest(eaManagement.settingsService, purchaseRequest, "preauth");

                // Submit request & get response
                string response = await eaManagement.dal.ProcessRequestAsync(eaManagement.settingsService, request);

                // Process response object to return
                var transactionResponse = await ProcessEFTResponse(response, purchaseRequest);

                // Validate transaction response
                TransactionResponseValidationService.ValidateTransactionResponse(transactionResponse, TransactionType.PRE_AUTHORIZATION, this, PluginLogger.GetLogHandle());

                return transactionResponse;
            }
            catch (EngineException ex)
            {
                PluginLogger.Log(LoggingLevel.ERROR, $"{nameof(PreAuthAsync)} exception: {ex.Message}");
                throw;
            }
            catch (Exception ex)
            {
                PluginLogger.Log(LoggingLevel.ERROR, $"{nameof(PreAuthAsync)} exception: {ex.Message}");
                throw new EFTException(EFTException.EFTErrorCode.UNEXPECTED_RESULT, "Could not complete the pre-auth", ex);
            }
        }

        /// <summary>
        /// Process a EFT finalize pre-auth request.
        /// Returns TransactionResponse
        /// </summary>
        /// <exception cref="EFTException">Thrown for exceptions building and processing request/response</exception>
        public async Task<TransactionResponse> FinalizePreAuthAsync(FinalizePreAuthRequest finalizePreAuthRequest)
        {
            PluginLogger.Log(LoggingLevel.PROCESS_INFO, "FinalizePreAuthAsync()");
            try
            {
                // Log cleartext request
                PluginLogger.Log(LoggingLevel.RAW_DATA, "Finalize Request: " + finalizePreAuthRequest);

                // Publish progress update
                this.PublishProgressUpdate("Processing finalize pre-authorization request");

                // Validate request data
                if (!finalizePreAuthRequest.AmountBreakdown.CashbackAmount.Equals(decimal.Zero))
                {
                    DataValidation.VerifyRequestData(finalizePreAuthRequest);
                }

                // Build request
                string request = eaManagement.requestConstructor.CreateFinalizePreAuthRequest(eaManagement.settingsService, finalizePreAuthRequest, "completion");                

                // Submit request & get response
                string response = await eaManagement.dal.ProcessRequestAsync(eaManagement.settingsService, request);

                // Process response object to return
                var transactionResponse = await ProcessEFTResponse(response, finalizePreAuthRequest);

                // Validate transaction response
                TransactionResponseValidationService.ValidateTransactionResponse(transactionResponse, TransactionType.PREAUTH_COMPLETION, this, PluginLogger.GetLogHandle());

                return transactionResponse;
            }
            catch (EngineException ex)
            {
                PluginLogger.Log(LoggingLevel.ERROR, $"FinalizePreAuth exception: {ex.Message}");
                throw;
            }
            catch (Exception ex)
            {
                PluginLogger.Log(LoggingLevel.ERROR, $"FinalizePreAuth exception: {ex.Message}");
                throw new EFTException(EFTException.EFTErrorCode.UNEXPECTED_RESULT, "Could not finalize the pre-auth", ex);
            }
        }

        /// <summary>
        /// Not supported by Moneris
        /// </summary>
        /// <exception cref="EFTException">Not implemented</exception>
        public Task<TransactionResponse> UpdatePreAuthAsync(PurchaseRequest purchaseRequest)
        {
            PluginLogger.Log(LoggingLevel.PROCESS_INFO, $"{nameof(UpdatePreAuthAsync)}()");
            // Exception is thrown, this method does not need to add a task support.
            throw new EFTException(EFTException.EFTErrorCode.COMMAND_NOT_SUPPORTED, "UpdatePreAuthAsync is not supported by Moneris"); 
        }

        /// <summary>
        /// Not supported by Moneris
        /// </summary>
        /// <exception cref="EFTException">Not implemented</exception>
        public Task<TransactionResponse> CancelPreAuthAsync(VoidRequest voidRequest)
        {
            // This also throws at the call rather than through the returned task.
            PluginLogger.Log(LoggingLevel.PROCESS_INFO, $"{nameof(CancelPreAuthAsync)}()");
            // Exception is thrown, this method does not need to add a task support.
            throw new EFTException(EFTException.EFTErrorCode.COMMAND_NOT_SUPPORTED, "CancelPreAuthAsync is not supported by Moneris"); 
        }

        /// <summary>
        /// Process a EFT card read request.
        /// Returns the card data as key/value pairs
        /// </summary>
        /// <exception cref="EFTException">Thrown for exceptions building and processing request/response</exception>
        public async Task<Dictionary<string, string>> GetCardData()
        {
            PluginLogger.Log(LoggingLevel.PROCESS_INFO, $"{nameof(GetCardData)}()");
            try
            {
                // Publish progress update
                this.PublishProgressUpdate("Processing card reading");

                // Build request
                string request = eaManagement.requestConstructor.CreateCardReadRequest(eaManagement.settingsService);

                // Submit request & get response
                string response = await eaManagement.dal.ProcessRequestAsync(eaManagement.settingsService, request);

                // Process response object to return
                var cardData = await ProcessCardReadResponse(response);

                return cardData;

            }
            catch (EngineException ex)
            {
                PluginLogger.Log(LoggingLevel.ERROR, $"{nameof(GetCardData)} exception: {ex.Message}");
                throw;
            }
            catch (Exception ex)
            {
                PluginLogger.Log(LoggingLevel.ERROR, $"{nameof(GetCardData)} exception: {ex.Message}");
                throw new EFTException(EFTException.EFTErrorCode.UNEXPECTED_RESULT, "Could not get card data", ex);
            }
        }

        /// <summary>
        /// Returns CardReadDetails
        /// </summary>
        /// <exception cref="EFTException">Thrown for exceptions building and processing request/response</exception>
        public async Task<CardReadDetails> GetCardDetails(Notification notification)
        {
            PluginLogger.Log(LoggingLevel.PROCESS_INFO, $"{nameof(GetCardDetails)}()");
            PluginLogger.Log(LoggingLevel.PROCESS_INFO_2, $"Notification: {notification}");

            Dictionary<string, string> cardData = await GetCardData();

            return new CardReadDetails
            {
                KeyValuePairs = cardData
            };
        }

        /// <summary>
        /// Gets the last transaction on the device, this should be done after a timeout.
        /// Builds the transaction from the merchant and customer copy receipts
        /// </summary>
        /// <returns>the last transaction with its receipts</returns>
        /// <exception cref="EFTException">Thrown for exceptions building and processing request/response</exception>
        public async Task<TransactionResponse> GetLastTransactionAsync()
        {
            PluginLogger.Log(LoggingLevel.PROCESS_INFO, $"{nameof(GetLastTransactionAsync)}()");

            try
            {
                // The merchant copy is fetched before the customer copy. Each fetch is its own
                // request-and-poll round trip to the terminal.
                Receipt merchantReceipt = await GetReceiptAsync(ReceiptType.MERCHANT);
                Receipt customerReceipt = await GetReceiptAsync(ReceiptType.CUSTOMER);

                TransactionResponse transactionRespose = new TransactionResponse
                {
                    MerchantReceipt = merchantReceipt,
                    CustomerReceipt = customerReceipt
                };

                // Validate transaction response
                TransactionResponseValidationService.ValidateTransactionResponse(transactionRespose, TransactionType.GET_LAST_TRANSACTION, this, PluginLogger.GetLogHandle());

                return transactionRespose;

            }
            catch (EngineException ex)
            {
                PluginLogger.Log(LoggingLevel.ERROR, $"{nameof(GetLastTransactionAsync)} exception: {ex.Message}");
                throw;
            }
            catch (Exception ex)
            {
                PluginLogger.Log(LoggingLevel.ERROR, $"{nameof(GetLastTransactionAsync)} exception: {ex.Message}");
                throw new EFTException(EFTException.EFTErrorCode.UNEXPECTED_RESULT, "Could not get last transaction", ex);
            }
        }

        /// <summary>
        /// Gets the raw transaction data on the device, this should be done after a timeout.
        /// Builds the transaction from the merchant and customer copy receipts
        /// </summary>
        /// <returns>the last transaction as text</returns>
        /// <exception cref="EFTException">Thrown for exceptions building and processing request/response</exception>
        public async Task<string> GetLastRawTransactionDataAsync()
        {
            PluginLogger.Log(LoggingLevel.PROCESS_INFO, $"{nameof(GetLastRawTransactionDataAsync)}()");

            try
            {
                Receipt merchantReceipt = await GetReceiptAsync(ReceiptType.MERCHANT);
                Receipt customerReceipt = await GetReceiptAsync(ReceiptType.CUSTOMER);

                TransactionResponse transactionRespose = new TransactionResponse
                {
                    MerchantReceipt = merchantReceipt,
                    CustomerReceipt = customerReceipt
                };

                // Validate transaction response
                TransactionResponseValidationService.ValidateTransactionResponse(transactionRespose, TransactionType.GET_LAST_TRANSACTION, this, PluginLogger.GetLogHandle());

                // This returns the same data as GetLastTransactionAsync, but as the response's
                // string form.
                return transactionRespose.ToString();

            }
            catch (EngineException ex)
            {
                PluginLogger.Log(LoggingLevel.ERROR, $"{nameof(GetLastRawTransactionDataAsync)} exception: {ex.Message}");
                throw;
            }
            catch (Exception ex)
            {
                PluginLogger.Log(LoggingLevel.ERROR, $"{nameof(GetLastRawTransactionDataAsync)} exception: {ex.Message}");
                throw new EFTException(EFTException.EFTErrorCode.UNEXPECTED_RESULT, "Could not get last raw transaction data", ex);
            }
        }

        /// <summary>
        /// Process a EFT X-report request.
        /// Returns ReportResponse
        /// </summary>
        /// <exception cref="EFTException">Thrown for exceptions building and processing request/response</exception>
        public async Task<ReportResponse> XReportAsync()
        {
            PluginLogger.Log(LoggingLevel.PROCESS_INFO, "GetXReportAsync()");
            try
            {
                // Publish progress update
                this.PublishProgressUpdate("Processing X report");

                // Build request
                string request = eaManagement.requestConstructor.CreateBatchRequest(eaManagement.settingsService, "openTotal");
                
                // Submit request & get response
                string response = await eaManagement.dal.ProcessRequestAsync(eaManagement.settingsService, request);

                // Process response object to return
                var reportResponse = await ProcessBatchResponse(response, "openTotal");
                
                return reportResponse;
            }
            catch (EngineException ex)
            {
                PluginLogger.Log(LoggingLevel.ERROR, $"{nameof(XReportAsync)} exception: {ex.Message}");
                throw;
            }
            catch (Exception ex)
            {
                PluginLogger.Log(LoggingLevel.ERROR, $"{nameof(XReportAsync)} exception: {ex.Message}");
                throw new EFTException(EFTException.EFTErrorCode.UNEXPECTED_RESULT, "Could not complete X-report", ex);
            }
        }

        /// <summary>
        /// Process a EFT Z-report request.
        /// Returns ReportResponse
        /// </summary>
        /// <exception cref="EFTException">Thrown for exceptions building and processing request/response</exception>
        public async Task<ReportResponse> ZReportAsync()
        {
            PluginLogger.Log(LoggingLevel.PROCESS_INFO, "GetZReportAsync()");
            try
            {
                // Publish progress update
                this.PublishProgressUpdate("Processing Z report");

                // Build request
                string request = eaManagement.requestConstructor.CreateBatchRequest(eaManagement.settingsService, "batchClose");
                
                // Submit request & get response
                string response = await eaManagement.dal.ProcessRequestAsync(eaManagement.settingsService, request);

                // Process response object to return
                var reportResponse = await ProcessBatchResponse(response, "batchClose");
                
                return reportResponse;
            }
            catch (EngineException ex)
            {
                PluginLogger.Log(LoggingLevel.ERROR, $"{nameof(ZReportAsync)} exception: {ex.Message}");
                throw;
            }
            catch (Exception ex)
            {
                PluginLogger.Log(LoggingLevel.ERROR, $"{nameof(ZReportAsync)} exception: {ex.Message}");
                throw new EFTException(EFTException.EFTErrorCode.UNEXPECTED_RESULT, "Could not complete Z-report", ex);
            }
        }

        /// <summary>
        /// Notify clients of progress update 
        /// </summary>
        private void PublishProgressUpdate(string message)
        {
            // No subscriber is required. Without one, the update is simply skipped.
            if (ProgressUpdate != null)
            {
                // Publish progress update
                ProgressUpdate(message);
            }
        }

        /// <summary>
        /// Process a get receipt request.
        /// Returns Receipt
        /// </summary>
        /// <exception cref="EFTException">Thrown for exceptions building and processing request/response</exception>
        private async Task<Receipt> GetReceiptAsync(ReceiptType type)
        {
            // Build request
            string request = eaManagement.requestConstructor.CreateGetReceiptRequest(eaManagement.settingsService, type);

            // Submit request & get response
            string response = await eaManagement.dal.ProcessRequestAsync(eaManagement.settingsService, request);

            // Process response object to return
            TransactionResponse transactionResponse = await ProcessGetReceiptResponse(response, type);

            // A null result yields an empty receipt of the requested type instead of an exception.
            // Callers therefore always get a Receipt object, though it may have no content.
            if (transactionResponse is null)
            {

                PluginLogger.Log(LoggingLevel.WARNING, "Failed to get receipt: " + type);
                return new Receipt(type);
            }

            // Return receipt
            return type == ReceiptType.MERCHANT ? transactionResponse.MerchantReceipt : transactionResponse.CustomerReceipt;
        }

        /// <summary>
        /// Processes EFT response object
        /// </summary>
        /// <exception cref="EFTException">Thrown for expected exceptions processing response</exception>
        private async Task<TransactionResponse> ProcessEFTResponse(string response, BaseRequest request)
        {
            // Received response from device
            var validateResponse = JsonConvert.DeserializeObject<ValidateResponse>(response);

            // Check Moneris mpgRequest Receipt message for validation error
            if (eaManagement.dal.ValidateReponse(validateResponse))
            {
                // Set the device connection as valid
                eaManagement.OnConnectionStatusChanged(ConnectionStatus.Ok);

                PluginLogger.Log(LoggingLevel.PROCESS_INFO_2, $"Moneris GET request: \r\n {validateResponse.Receipt.ReceiptUrl}");

                var stopWatch = new Stopwatch();
                stopWatch.Start();

                string lastTransResponse = "";
                bool requestCompleted = false;
                // Each pass issues one GET on the receipt URL with no delay between passes and no
                // upper bound. The loop ends only on a return or a throw from a terminal result,
                // so a terminal that never reports completion or error keeps this loop running.
                while (requestCompleted == false)
                {
                    // Get transaction response using mpgRequest receipt url
                    var transactionResponse = await eaManagement.dal.GetReceiptAsync(eaManagement.settingsService, validateResponse.Receipt.ReceiptUrl);
                    
                    // To remove the spam of logs during still polling for response
                    if (transactionResponse == lastTransResponse)
                    {
                        // Log raw transaction data after 10 second period
                        if (stopWatch.Elapsed.Seconds > 10)
                        {
                            stopWatch.Stop();
                            PluginLogger.Log(LoggingLevel.RAW_DATA, "Raw response: " + transactionResponse);
                            stopWatch.Reset();
                            stopWatch.Start();
                        }                        
                    }
                    else
                    {
                        // Set new transaction data
                        lastTransResponse = transactionResponse;
                        
                        // Log new transaction data
                        PluginLogger.Log(LoggingLevel.RAW_DATA, "Raw response: " + transactionResponse);

                        var monerisTransResponse = JsonConvert.DeserializeObject<MonerisTransResponse>(transactionResponse);

                        // A completed result is handled in three ways. A result that is not in
                        // error is mapped. A numeric ResponseCode in the listed set, or a numeric
                        // ErrorCode in the listed set, is also mapped. Anything else falls through
                        // to ThrowTransactionException.
                        if (Boolean.TryParse(monerisTransResponse.Receipt.Completed, out requestCompleted) && requestCompleted == true)
                        {
                            if (monerisTransResponse.Receipt.Error != "true")
                            {
                                // After a completed result, both receipts are fetched so the
                                // mapped response carries them. That fetch polls the terminal
                                // twice more before this method returns.
                                TransactionResponse checkResponse = await this.GetLastTransactionAsync();
                                return eaManagement.responseConstructor.MonerisTransResponseToTransactionResponse(monerisTransResponse, request, checkResponse);
                            }
                            else
                            {
                                // ResponseCode is tested first, so a numeric ResponseCode wins
                                // even when ErrorCode is also numeric. In that case the ErrorCode
                                // list is never consulted, and a code outside the ResponseCode
                                // list goes straight to the throw.
                                bool isResponseCode = int.TryParse(monerisTransResponse.Receipt.ResponseCode, out int responseCode);
                                bool isErrorCode = int.TryParse(monerisTransResponse.Receipt.ErrorCode, out int errorCode);

                                // Is it an approval code or a timeout?
                                if (isResponseCode)
                                {
                                    // These codes are mapped rather than thrown even though Error
                                    // is "true". The response constructor and the later validation
                                    // decide the outcome from the result together with the fetched
                                    // receipts.
                                    if (monerisTransResponse.Receipt.ResponseCode.Equals("000") ||      // Approved
                                        monerisTransResponse.Receipt.ResponseCode.Equals("990") ||      // Approved
                                        monerisTransResponse.Receipt.ResponseCode.Equals("991") ||      // Timed Out
                                        monerisTransResponse.Receipt.ResponseCode.Equals("810"))        // Request can not be completed
                                    {
                                        TransactionResponse checkResponse = await this.GetLastTransactionAsync();
                                        return eaManagement.responseConstructor.MonerisTransResponseToTransactionResponse(monerisTransResponse, request, checkResponse);
                                    }
                                }
                                // Is it a decline?
                                else if (isErrorCode)
                                {
                                    // This list carries 607, but SpecialErrorHandling does not. A
                                    // 607 is therefore mapped only when Completed is true, and
                                    // thrown when only Error is set.
                                    if (monerisTransResponse.Receipt.ErrorCode.Equals("401") || // Call VU
                                        monerisTransResponse.Receipt.ErrorCode.Equals("154") || // Duplicate Trans Invoice
                                        monerisTransResponse.Receipt.ErrorCode.Equals("607") || // Decline
                                        monerisTransResponse.Receipt.ErrorCode.Equals("608"))   // Decline
                                    {
                                        TransactionResponse checkResponse = await this.GetLastTransactionAsync();
                                        return eaManagement.responseConstructor.MonerisTransResponseToTransactionResponse(monerisTransResponse, request, checkResponse);
                                    }
                                }

                                // Process transaction exception
                                eaManagement.dal.ThrowTransactionException(monerisTransResponse.Receipt.ErrorCode);
                            }
                        }
                        else if (Boolean.TryParse(monerisTransResponse.Receipt.Error, out requestCompleted) && requestCompleted == true)
                        {
                            // Is it an error that can be checked for approval?
                            if (SpecialErrorHandling(monerisTransResponse.Receipt.ErrorCode))
                            {
                                TransactionResponse checkResponse = await this.GetLastTransactionAsync();
                                return eaManagement.responseConstructor.MonerisTransResponseToTransactionResponse(monerisTransResponse, request, checkResponse);
                            }

                            // Is the transaction timed out?
                            if (Boolean.TryParse(monerisTransResponse.Receipt.TimedOut, out bool timedOut) && timedOut == true)
                            {
                                // Set connection lost
                                PluginLogger.Log(LoggingLevel.ERROR, "Pinpad connection has timed out");
                                eaManagement.OnConnectionStatusChanged(ConnectionStatus.Broken);
                                
                                // Process transaction exception
                                eaManagement.dal.ThrowTransactionException(monerisTransResponse.Receipt.ResponseCode);

                            }                            
                            else if (string.IsNullOrEmpty(monerisTransResponse.Receipt.ErrorCode) && monerisTransResponse.Receipt.ResponseCode != null)
                            {
                                // Process transaction exception
                                eaManagement.dal.ThrowTransactionException(monerisTransResponse.Receipt.ResponseCode);

                            }
                            else
                            {
                                
                                // Process transaction exception
                                eaManagement.dal.ThrowTransactionException(monerisTransResponse.Receipt.ErrorCode);
                            }
                        }
                    }
                }
            }
            else
            {
                // A validation failure with ResponseCode 903 is the one case that marks the
                // connection Broken before the validation exception is thrown.
                if (validateResponse.Receipt.ResponseCode.Equals("903"))
                {
                    eaManagement.OnConnectionStatusChanged(ConnectionStatus.Broken);
                }

                // ErrorCode has error
                eaManagement.dal.ThrowValidationException(validateResponse.Receipt.ResponseCode, validateResponse.Receipt.Message);
            }

            // Reached only if ThrowValidationException or ThrowTransactionException returns
            // without throwing, because the loop otherwise exits only by return.
            return null;
        }

        /// <summary>
        /// Processes get receipt response object
        /// </summary>
        /// <exception cref="EFTException">Thrown for expected exceptions processing response</exception>
        private async Task<TransactionResponse> ProcessGetReceiptResponse(string response, ReceiptType type)
        {
            // Received response from device
            var validateResponse = JsonConvert.DeserializeObject<ValidateResponse>(response);

            // Check Moneris mpgRequest Receipt message for validation error
            if (eaManagement.dal.ValidateReponse(validateResponse))
            {
                // Set the device connection as valid
                eaManagement.OnConnectionStatusChanged(ConnectionStatus.Ok);

                PluginLogger.Log(LoggingLevel.PROCESS_INFO_2, $"Moneris GET request: \r\n {validateResponse.Receipt.ReceiptUrl}");

                bool requestCompleted = false;
                while (requestCompleted == false)
                {
                    // Get transaction response using mpgRequest receipt url
                    var transactionResponse = await eaManagement.dal.GetReceiptAsync(eaManagement.settingsService, validateResponse.Receipt.ReceiptUrl);
                    
                    // Parse to Moneris specific transaction response model
                    var monerisGetReceiptResponse = JsonConvert.DeserializeObject<GetReceiptResponse>(transactionResponse);

                    // Here a completed error always throws, unlike in ProcessEFTResponse, which
                    // maps some error codes instead.
                    if (Boolean.TryParse(monerisGetReceiptResponse.Receipt.Completed, out requestCompleted) && requestCompleted == true)
                    {
                        if (monerisGetReceiptResponse.Receipt.Error != "true")
                        {
                            return eaManagement.responseConstructor.MonerisGetReceiptResponseToTransactionResponse(monerisGetReceiptResponse, type);
                        }
                        else
                        {
                            // Process transaction exception
                            eaManagement.dal.ThrowTransactionException(monerisGetReceiptResponse.Receipt.ErrorCode);
                        }
                    }
                    else if (Boolean.TryParse(monerisGetReceiptResponse.Receipt.Error, out requestCompleted) && requestCompleted == true)
                    {
                        // Is it an error that can be checked for approval?
                        if (SpecialErrorHandling(monerisGetReceiptResponse.Receipt.ErrorCode))
                        {
                            return eaManagement.responseConstructor.MonerisGetReceiptResponseToTransactionResponse(monerisGetReceiptResponse, type);
                        }
                        else if (string.IsNullOrEmpty(monerisGetReceiptResponse.Receipt.ErrorCode))
                        {                            
                            // Process transaction exception
                            eaManagement.dal.ThrowTransactionException(monerisGetReceiptResponse.Receipt.ErrorCode);
                        }
                    }
                }
            }
            // A validation error is not thrown here

            return null;
        }

        /// <summary>
        /// Processes EFT card read response object
        /// </summary>
        /// <exception cref="EFTException">Thrown for expected exceptions processing response</exception>
        private async Task<Dictionary<string, string>> ProcessCardReadResponse(string response)
        {
            // Received response from device
            var validateResponse = JsonConvert.DeserializeObject<ValidateResponse>(response);

            // Check Moneris mpgRequest Receipt message for validation error
            if (eaManagement.dal.ValidateReponse(validateResponse))
            {
                PluginLogger.Log(LoggingLevel.PROCESS_INFO_2, $"Moneris GET request: \r\n {validateResponse.Receipt.ReceiptUrl}");

                bool requestCompleted = false;
                while (requestCompleted == false)
                {
                    // Get transaction response using mpgRequest receipt url
                    var transactionResponse = await eaManagement.dal.GetReceiptAsync(eaManagement.settingsService, validateResponse.Receipt.ReceiptUrl);
                    
                    // Parse to Moneris specific transaction response model
                    var monerisCardReadResponse = JsonConvert.DeserializeObject<CardReadResponse>(transactionResponse);

                    if (Boolean.TryParse(monerisCardReadResponse.Receipt.Completed, out requestCompleted) && requestCompleted == true)
                    {
                        if (monerisCardReadResponse.Receipt.Error != "true")
                        {
                            return new Dictionary<string, string>
                            {
                                // Encrypted track data
                                { "EncryptedTrack1", monerisCardReadResponse.Receipt.EncryptedTrack1 },
                                { "EncryptedTrack2", (monerisCardReadResponse.Receipt.EncryptedTrack2 == null) ? "" : monerisCardReadResponse.Receipt.EncryptedTrack2 },
                                { "EncryptedTrack3", (monerisCardReadResponse.Receipt.EncryptedTrack3 == null) ? "" : monerisCardReadResponse.Receipt.EncryptedTrack3 }
                            };
                        }
                        else
                        {
                            // Process transaction exception
                            eaManagement.dal.ThrowTransactionException(monerisCardReadResponse.Receipt.ErrorCode);
                        }
                    }
                    else if (Boolean.TryParse(monerisCardReadResponse.Receipt.Error, out requestCompleted) && requestCompleted == true)
                    {
                        // Process transaction exception
                        eaManagement.dal.ThrowTransactionException(monerisCardReadResponse.Receipt.ErrorCode);
                    }

                }
            }
            else
            {
                // ErrorCode has error
                eaManagement.dal.ThrowValidationException(validateResponse.Receipt.ResponseCode, validateResponse.Receipt.Message);
            }

            return null;
        }

        /// <summary>
        /// Processes EFT batch response object
        /// </summary>
        /// <exception cref="EFTException">Thrown for expected exceptions processing response</exception>
        private async Task<ReportResponse> ProcessBatchResponse(string response, string txnType)
        {
            // Received response from device
            var validateResponse = JsonConvert.DeserializeObject<ValidateResponse>(response);

            // Check Moneris mpgRequest Receipt message for validation error
            if (eaManagement.dal.ValidateReponse(validateResponse))
            {
                PluginLogger.Log(LoggingLevel.PROCESS_INFO_2, $"Moneris GET response: \r\n {validateResponse.Receipt.ReceiptUrl}");

                bool requestCompleted = false;
                while (requestCompleted == false)
                {
                    // Get transaction response using mpgRequest receipt url
                    var transactionResponse = await eaManagement.dal.GetReceiptAsync(eaManagement.settingsService, validateResponse.Receipt.ReceiptUrl);
                    PluginLogger.Log(LoggingLevel.PROCESS_INFO_2, "Transaction Response: " + transactionResponse);
                    
                    // Parse to Moneris specific transaction response model
                    var monerisBatchResponse = JsonConvert.DeserializeObject<BatchResponse>(transactionResponse);

                    if (Boolean.TryParse(monerisBatchResponse.Receipt.Completed, out requestCompleted) && requestCompleted == true)
                    {                        
                        // ErrorCode 307 is treated as a result to report even when Error is
                        // "true", so the report is built instead of thrown.
                        if (monerisBatchResponse.Receipt.Error != "true" || monerisBatchResponse.Receipt.ErrorCode == "307")
                        {
                            // Any txnType other than "batchClose" maps to an X read, so only the
                            // exact string "batchClose" produces a Z report receipt.
                            return eaManagement.responseConstructor.MonerisBatchResponseToReportResponse(monerisBatchResponse, (txnType == "batchClose") ? ReceiptType.BATCH_CLOSE : ReceiptType.X_READ);
                        }
                        else
                        {
                            // Process transaction exception
                            eaManagement.dal.ThrowTransactionException(monerisBatchResponse.Receipt.ErrorCode);
                        }
                    }
                    else if (Boolean.TryParse(monerisBatchResponse.Receipt.Error, out requestCompleted) && requestCompleted == true)
                    {
                        // Process transaction exception
                        eaManagement.dal.ThrowTransactionException(monerisBatchResponse.Receipt.ErrorCode);
                    }

                }
            }
            else
            {
                // ErrorCode has error
                eaManagement.dal.ThrowValidationException(validateResponse.Receipt.ResponseCode, validateResponse.Receipt.Message);
            }

            return null;
        }

        /// <summary>
        /// This shares the validate-then-poll pattern of the other processors, but throws only on a
        /// completed error and returns nothing.
        /// </summary>
        private async Task ProcessCashbackResponse(string response)
        {
            // Received response from device
            var validateResponse = JsonConvert.DeserializeObject<ValidateResponse>(response);

            // Check Moneris mpgRequest Receipt message for validation error
            if (eaManagement.dal.ValidateReponse(validateResponse))
            {
                PluginLogger.Log(LoggingLevel.PROCESS_INFO_2, $"Moneris GET response: \r\n {validateResponse.Receipt.ReceiptUrl}");

                bool requestCompleted = false;
                while (requestCompleted == false)
                {
                    // Get transaction response using mpgRequest receipt url
                    var transactionResponse = await eaManagement.dal.GetReceiptAsync(eaManagement.settingsService, validateResponse.Receipt.ReceiptUrl);
                    PluginLogger.Log(LoggingLevel.PROCESS_INFO_2, "Transaction Response: " + transactionResponse);

                    // Parse to Moneris specific transaction response model
                    var monerisCashbackResponse = JsonConvert.DeserializeObject<CashbackResponse>(transactionResponse);

                    // This only throws on a completed error. A completed result without an error
                    // neither returns nor throws, and the loop then exits because requestCompleted
                    // is true.
                    if (Boolean.TryParse(monerisCashbackResponse.Receipt.Completed, out requestCompleted) && requestCompleted == true && monerisCashbackResponse.Receipt.Error.Equals("true"))
                    {
                        // Process transaction exception
                        eaManagement.dal.ThrowTransactionException(monerisCashbackResponse.Receipt.ErrorCode);
                    }

                }
            }
        }

        private async Task ProcessSurchargeResponse(string response)
        {
            // Received response from device
            var validateResponse = JsonConvert.DeserializeObject<ValidateResponse>(response);

            // Check Moneris mpgRequest Receipt message for validation error
            if (eaManagement.dal.ValidateReponse(validateResponse))
            {
                PluginLogger.Log(LoggingLevel.PROCESS_INFO_2, $"Moneris GET response: \r\n {validateResponse.Receipt.ReceiptUrl}");

                bool requestCompleted = false;
                while (requestCompleted == false)
                {
                    // Get transaction response using mpgRequest receipt url
                    var transactionResponse = await eaManagement.dal.GetReceiptAsync(eaManagement.settingsService, validateResponse.Receipt.ReceiptUrl);
                    PluginLogger.Log(LoggingLevel.PROCESS_INFO_2, "Transaction Response: " + transactionResponse);

                    // Parse to Moneris specific transaction response model
                    var monerisSurchargeResponse = JsonConvert.DeserializeObject<SurchargeResponse>(transactionResponse);

                    // This follows the same rule as the cashback handler: it throws only on a
                    // completed error, and otherwise ends once Completed parses as true.
                    if (Boolean.TryParse(monerisSurchargeResponse.Receipt.Completed, out requestCompleted) && requestCompleted == true && monerisSurchargeResponse.Receipt.Error.Equals("true"))
                    {
                        // Process transaction exception
                        eaManagement.dal.ThrowTransactionException(monerisSurchargeResponse.Receipt.ErrorCode);
                    }

                }
            }
        }

        /// <summary>
        /// Returns whether error code is such that transaction needs to be checked for approval
        /// </summary>
        private bool SpecialErrorHandling(string errorCode)
        {
            // A null code is never special. This set is narrower than the completed-error decline
            // list in ProcessEFTResponse because it leaves out 607.
            return errorCode == null ? false : errorCode.Equals("401") || errorCode.Equals("154") || errorCode.Equals("608");
        }
    }
}
