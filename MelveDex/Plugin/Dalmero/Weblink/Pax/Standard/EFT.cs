/*
 * Carries out payments, reports and transaction lookups on the terminal's REST service, using the
 * settings, key-value store and DAL of its EAManagement. Purchase, refund and void share one
 * sequence. Each sends a transaction request and stores the returned transaction id under
 * TransactionId. It then resends a get request for that id until the status check reports done,
 * and parses and validates the result. The last-transaction methods read that stored id. Reports
 * send one request without polling. Errors other than EngineException are logged and rethrown as
 * EFTException with OtherError.
 */
#region
using MelveDex.Domain;
using MelveDex.Domain.ExternalAccessoryManagement;
using MelveDex.Domain.EFT;
using MelveDex.Plugin.Dalmero.Weblink.Pax.Standard.Com;
using MelveDex.Core;
using System;
using System.Threading.Tasks;
using RestSharp;
#endregion

namespace MelveDex.Plugin.Dalmero.Weblink.Pax.Standard
{
    public class EFT : IEFT, IPayFeatureFlag, IPED, IReport
    {
        /// <summary>
        /// Supplies the settings, the key-value store holding the auth token and last transaction
        /// id, and the DAL. Every method here goes through it.
        /// </summary>
        private readonly EAManagement eam;

        /// <summary>
        /// Never raised directly in this class. It is handed to ResponseHandler.ProcessStatusCode
        /// with each response, which may report progress through it.
        /// </summary>
        public event EFTProgressUpdate ProgressUpdate;

        /// <summary>
        /// Feature flags read by the host. Cashback and tip are accepted both from the POS and on
        /// the terminal, refunds are standalone, and receipts come back in the response. Every
        /// other capability listed here is reported as unsupported.
        /// </summary>
        public bool IsCashbackFromPOS => true;
        public bool IsCashbackOnTerminal => true;
        public bool IsTipFromPOS => true;
        public bool IsTipOnTerminal => true;
        public bool IsSurchargeFromPOS => false;
        public bool IsTaxFromPOS => false;
        public bool IsManualEntryFromPOS => false;
        public bool IsMOTOFromPOS => false;
        public bool IsTokenInResponse => false;
        public bool IsTokenEFT => false;
        public bool IsReferencedRefund => false;
        public bool IsStandaloneRefund => true;
        public bool IsVoidAny => false;
        public bool IsProductLevelBlocking => false;
        public bool IsVoucher => false;
        public bool IsReceiptInResponse => true;
        public bool IsVoidHandledAsRefund => false;
        public bool IsForceFlagPossible => false;
        public bool IsInstallmentFromPOS => false;
        public bool IsInstallmentFromPED => false;

        /// <summary>
        /// Initializes a payment object with a given EAManager instance
        /// </summary>
        /// <param name="eam">EAManager object from which you can derive the important information to create the payment requests</param>
        public EFT(EAManagement eam)
        {
            this.eam = eam;
        }

        /// <summary>
        /// Asynchronously perform a Purchase transaction.
        ///
        /// </summary>
        /// <param name="purchaseRequest">PurchaseRequest which the POS got from the partner</param>
        /// <returns>TransactionResponse</returns>
        public async Task<TransactionResponse> PurchaseAsync(PurchaseRequest purchaseRequest)
        {
            PluginLogger.Log(LoggingLevel.Verbose, "PurchaseAsync()");
            PluginLogger.Log(LoggingLevel.Warning, "PurchaseRequest: " + purchaseRequest.ToString());;

            try
            {
                ISettingsService settingsService = this.eam.GetSettingsService();
                // The same store instance is used for building requests and for saving the
                // transaction id below.
                KeyValueStoreService kvstore = eam.keyValueStoreService;

                IRestRequest request = RequestHandler.CreateTransactionRequest(purchaseRequest, settingsService, kvstore);
                IRestResponse response = await eam.dal.Send(settingsService, request);

                // The status check on the first reply runs only for what it does inside
                // ResponseHandler; its bool result is ignored, and the flow goes on to read a
                // transaction id from the body.
                ResponseHandler.ProcessStatusCode(response, ProgressUpdate);

                string transactionId = ResponseHandler.ProcessTransactionResponse(response);
                // Storing the id here lets GetLastTransactionAsync and
                // GetLastRawTransactionDataAsync look this transaction up later, even if a later
                // step throws. It replaces the id of any earlier transaction.
                eam.keyValueStoreService.AddOrUpdateString(SettingType.TransactionId.ToString(), transactionId);


                // The get request for the new id is built once and reused for every poll.
                IRestRequest getRequest = RequestHandler.CreateGetTransactionRequest(transactionId, settingsService, kvstore);
                IRestResponse getResponse = await eam.dal.Send(settingsService, getRequest);

                // ProcessStatusCode returns false while the transaction is not finished. The same
                // get request is then sent again at once, and the loop ends only when it returns
                // true or throws. For example, two pending replies followed by a final one mean
                // three get requests in total.
                while(!ResponseHandler.ProcessStatusCode(getResponse, ProgressUpdate)){
                    getResponse = await eam.dal.Send(settingsService, getRequest);
                }
                
                // The final reply is parsed together with the original request, then checked as a
                // Purchase by TransactionResponseValidationService before it is returned.
                TransactionResponse purchaseResponse = ResponseHandler.ProcessTransactionResponse(getResponse, purchaseRequest);
               
                TransactionResponseValidationService.ValidateTransactionResponse(purchaseResponse, TransactionType.Purchase, this, PluginLogger.GetLogHandle());

                return purchaseResponse;
            }
            //Allow EngineExceptions to pass through
            catch (EngineException)
            {
                // EngineExceptions reach the host unchanged, without the wrapping below.
                throw;
            }
            catch (Exception e)
            {
                PluginLogger.Log(LoggingLevel.Error, "Error in purchase: " + e.Message);
                // Any other exception is logged and wrapped in an EFTException with OtherError,
                // with the original kept as inner exception.
                throw new EFTException(EFTException.EFTErrorCode.OtherError, "Could not complete the purchase", e);
            }
        }

        /// <summary>
        /// Asynchronously performs a Refund transaction.
        ///
        /// </summary>
        /// <param name="refundRequest">RefundRequest which the POS got from the partner</param>
        /// <returns>TransactionResponse</returns>
        public async Task<TransactionResponse> RefundAsync(RefundRequest refundRequest)
        {
            PluginLogger.Log(LoggingLevel.Verbose, "RefundAsync()");
            PluginLogger.Log(LoggingLevel.Warning, "RefundRequest: " + refundRequest.ToString());;

            try
            {
                ISettingsService settingsService = this.eam.GetSettingsService();
                KeyValueStoreService kvstore = eam.keyValueStoreService;

                // Refund follows the purchase sequence step by step; only the request passed in
                // and the validated transaction type differ.
                IRestRequest request = RequestHandler.CreateTransactionRequest(refundRequest, settingsService, kvstore);
                IRestResponse response = await eam.dal.Send(settingsService, request);

                ResponseHandler.ProcessStatusCode(response, ProgressUpdate);

                string transactionId = ResponseHandler.ProcessTransactionResponse(response);
                eam.keyValueStoreService.AddOrUpdateString(SettingType.TransactionId.ToString(), transactionId);

                IRestRequest getRequest = RequestHandler.CreateGetTransactionRequest(transactionId, settingsService, kvstore);
                IRestResponse getResponse = await eam.dal.Send(settingsService, getRequest);


                // Polls exactly as in PurchaseAsync until the status check returns true.
                while(!ResponseHandler.ProcessStatusCode(getResponse, ProgressUpdate)){
                    getResponse = await eam.dal.Send(settingsService, getRequest);
                }

                
                TransactionResponse refundResponse = ResponseHandler.ProcessTransactionResponse(getResponse, refundRequest);

                TransactionResponseValidationService.ValidateTransactionResponse(refundResponse, TransactionType.Refund, this, PluginLogger.GetLogHandle());

                return refundResponse;

            }
            //Allow EngineExceptions to pass through
            catch (EngineException)
            {
                throw;
            }
            catch (Exception e)
            {
                PluginLogger.Log(LoggingLevel.Error, "Error in refund: " + e.Message);
                throw new EFTException(EFTException.EFTErrorCode.OtherError, "Could not complete the refund", e);
            }
        }

        /// <summary>
        ///     Asynchronously perform a Void transaction.
        /// </summary>
        /// <param name="voidRequest">VoidRequest which the POS got from the partner</param>
        /// <returns>TransactionResponse</returns>
        public async Task<TransactionResponse> VoidAsync(VoidRequest voidRequest)
        {
            PluginLogger.Log(LoggingLevel.Verbose, "VoidAsync()");
            PluginLogger.Log(LoggingLevel.Warning, "VoidRequest: " + voidRequest.ToString());
            
            try
            {
                ISettingsService settingsService = this.eam.GetSettingsService();
                KeyValueStoreService kvstore = eam.keyValueStoreService;

                // Void uses the same sequence as purchase and refund, and its id also replaces the
                // stored TransactionId.
                IRestRequest request = RequestHandler.CreateTransactionRequest(voidRequest, settingsService, kvstore);
                IRestResponse response = await eam.dal.Send(eam.GetSettingsService(), request);


                ResponseHandler.ProcessStatusCode(response, ProgressUpdate);

                string transactionId = ResponseHandler.ProcessTransactionResponse(response);
                eam.keyValueStoreService.AddOrUpdateString(SettingType.TransactionId.ToString(), transactionId);


                IRestRequest getRequest = RequestHandler.CreateGetTransactionRequest(transactionId, settingsService, kvstore);
                IRestResponse getResponse = await eam.dal.Send(settingsService, getRequest);


                while(!ResponseHandler.ProcessStatusCode(getResponse, ProgressUpdate)){
                    getResponse = await eam.dal.Send(settingsService, getRequest);
                }


                TransactionResponse voidResponse = ResponseHandler.ProcessTransactionResponse(getResponse, voidRequest);
                // The parsed result is validated as a Void transaction type.
                TransactionResponseValidationService.ValidateTransactionResponse(voidResponse, TransactionType.Void, this, PluginLogger.GetLogHandle());

                return voidResponse;
            }
            //Allow EngineExceptions to pass through
            catch (EngineException)
            {
                throw;
            }
            catch (Exception e)
            {
                PluginLogger.Log(LoggingLevel.Error, "Error in void: " + e.Message);
                throw new EFTException(EFTException.EFTErrorCode.OtherError, "Could not void the transaction", e);
            }
        }

        /// <summary>
        /// Gets the last stored transaction from the terminal
        /// </summary>
        /// <returns>TransactionResponse</returns>
        public async Task<TransactionResponse> GetLastTransactionAsync()
        {
            PluginLogger.Log(LoggingLevel.Verbose, "GetLastTransactionAsync()");
            try
            {
                ISettingsService settingsService = this.eam.GetSettingsService();
                KeyValueStoreService kvstore = eam.keyValueStoreService;

                // Looks up the id stored by the last purchase, refund or void. If none was stored,
                // the lookup is made with an empty id.
                IRestRequest request = RequestHandler.CreateGetTransactionRequest(eam.keyValueStoreService.GetString(SettingType.TransactionId.ToString(), ""), settingsService, kvstore);
                IRestResponse response = await eam.dal.Send(settingsService, request);
                // No polling here: the single reply is used as it is after the status check.
                ResponseHandler.ProcessStatusCode(response, ProgressUpdate);

                // A new BaseRequest is passed because no original request is available here.
                // Validation then uses the transaction type read from the response itself.
                TransactionResponse getTransactionResponse = ResponseHandler.ProcessTransactionResponse(response, new BaseRequest());
                TransactionResponseValidationService.ValidateTransactionResponse(getTransactionResponse, 
                                                                                 getTransactionResponse.TransactionType, 
                                                                                 this, 
                                                                                 PluginLogger.GetLogHandle());

                return getTransactionResponse;
            }
            //Allow EngineExceptions to pass through
            catch (EngineException)
            {
                throw;
            }
            catch (Exception e)
            {
                PluginLogger.Log(LoggingLevel.Error, "Error in GetLastTransaction: " + e.Message);
                throw new EFTException(EFTException.EFTErrorCode.OtherError, "Could not get last transaction", e);
            }
        }

        /// <summary>
        /// Returns the raw JSON string response too the command
        /// </summary>
        /// <returns>Raw body response</returns>
        public async Task<string> GetLastRawTransactionDataAsync()
        {
            PluginLogger.Log(LoggingLevel.Verbose, "GetLastRawTransactionDataAsync()");;
            try
            {
                ISettingsService settingsService = this.eam.GetSettingsService();

                KeyValueStoreService kvstore = eam.keyValueStoreService;

                IRestRequest request = RequestHandler.CreateGetTransactionRequest(eam.keyValueStoreService.GetString(SettingType.TransactionId.ToString(), ""), settingsService, kvstore);
                IRestResponse response = await eam.dal.Send(settingsService, request);

                ResponseHandler.ProcessStatusCode(response, ProgressUpdate);

                // Returns the unparsed body of the same lookup GetLastTransactionAsync makes,
                // without parsing or validation.
                return response.Content;
            }
            //Allow EngineExceptions to pass through
            catch (EngineException)
            {
                throw;
            }
            catch (Exception e)
            {
                PluginLogger.Log(LoggingLevel.Error, "Error in GetLastTransactionRaw: " + e.Message);
                throw new EFTException(EFTException.EFTErrorCode.OtherError, "Could not get last raw transaction data", e);
            }
        }

        /// <summary>
        /// Perform a XReport
        /// </summary>
        /// <returns>ReportResponse</returns>
        public async Task<ReportResponse> XReportAsync()
        {
            PluginLogger.Log(LoggingLevel.Verbose, "GetXReportAsync()");;
            try
            {
                ISettingsService settingsService = this.eam.GetSettingsService();

                KeyValueStoreService kvstore = eam.keyValueStoreService;

                // An X report asks for the CashierReport receipt type; ZReportAsync differs only
                // in asking for EndOfShift.
                IRestRequest request = RequestHandler.CreateReportRequest(ReceiptType.CashierReport, settingsService, kvstore);
                IRestResponse response = await eam.dal.Send(settingsService, request);

                ResponseHandler.ProcessStatusCode(response, ProgressUpdate);

                // One request, no polling: the reply is parsed into a ReportResponse and its text
                // form is logged before it is returned.
                ReportResponse xReportResponse = ResponseHandler.ProcessReportResponse(response);
                PluginLogger.Log(LoggingLevel.Warning, "Report: " + xReportResponse.ToString());

                return xReportResponse;
            }
            //Allow EngineExceptions to pass through
            catch (EngineException)
            {
                throw;
            }
            catch (Exception e)
            {
                PluginLogger.Log(LoggingLevel.Error, "Error in XReport: " + e.Message);
                throw new EFTException(EFTException.EFTErrorCode.OtherError, "Could not complete X-report", e);
            }
        }

        /// <summary>
        /// Perform a ZReport
        /// </summary>
        /// <returns>ReportResponse</returns>
        public async Task<ReportResponse> ZReportAsync()
        {

            PluginLogger.Log(LoggingLevel.Verbose, "GetZReportAsync()");;
            try
            {
                ISettingsService settingsService = this.eam.GetSettingsService();

                KeyValueStoreService kvstore = eam.keyValueStoreService;

                // EndOfShift selects the Z report; the rest matches XReportAsync.
                IRestRequest request = RequestHandler.CreateReportRequest(ReceiptType.EndOfShift, settingsService, kvstore);
                IRestResponse response = await eam.dal.Send(settingsService, request);

                ResponseHandler.ProcessStatusCode(response, ProgressUpdate);

                ReportResponse zReportResponse = ResponseHandler.ProcessReportResponse(response);
                PluginLogger.Log(LoggingLevel.Warning, "Report: " + zReportResponse.ToString());

                return zReportResponse;
            }
            //Allow EngineExceptions to pass through
            catch (EngineException)
            {
                throw;
            }
            catch (Exception e)
            {
                PluginLogger.Log(LoggingLevel.Error, "Error in ZReport: " + e.Message);
                throw new EFTException(EFTException.EFTErrorCode.OtherError, "Could not complete Z-report", e);
            }
        }
    }
}
