/*
 * Connects the POS engine's payment interfaces to a UnionPay terminal. Each operation builds a
 * terminal request, hands it with a fresh 2048-byte buffer to DAL.bankall on a thread-pool task,
 * and turns the filled buffer into a domain response. Purchase, refund and void send QR-endorsed
 * tenders to private QR variants, which parse in QR mode and append "QR" to the response's
 * AdditionalId; GetTransactionAsync later reads that marker to pick QR parsing again. Parsed
 * responses get their TransactionType set and go through TransactionResponseValidationService with
 * this instance and the log handle of the one shared PluginLogger. EngineException is rethrown
 * unchanged, and any other exception is logged and wrapped in a GenericError EFTException.
 */
using System;
using System.Threading.Tasks;
using MelveDex.Core;
using MelveDex.Domain;
using MelveDex.Domain.EFT;
using TransactionResponse = MelveDex.Domain.EFT.TransactionResponse;

namespace MelveDex.Plugin.UnionPay
{
    /// <summary>
    /// Payment plugin implementing six engine interfaces. The only state it keeps is the injected
    /// EAManagement, and each operation sends a request, reads the reply into a buffer local to
    /// that call, and parses it.
    /// </summary>
    public class EFT : IEFT, IPayFeatureFlag, IPED, IReport, IQR, IGetTransaction
    {
        #region Private fields

        private readonly EAManagement eam;

        #endregion

        #region Constructor

        public EFT(EAManagement eam)
        {
            this.eam = eam;
        }

        #endregion


        #region EFT implementation


        #region Feature flags

        /// <summary>
        /// Fixed capability answers. Cashback, tips, surcharge, tax, manual entry, MOTO, tokens,
        /// product blocking, vouchers, forced flags and installments are reported as off.
        /// </summary>
        public bool IsCashbackFromPOS => false;

        public bool IsCashbackOnTerminal => false;

        public bool IsTipFromPOS => false;

        public bool IsTipOnTerminal => false;
        
        public bool IsSurchargeFromPOS => false;
        
        public bool IsTaxFromPOS => false;

        public bool IsManualEntryFromPOS => false;

        public bool IsMOTOFromPOS => false;

        public bool IsTokenInResponse => false;

        public bool IsTokenEFT => false;

        /// <summary>
        /// Refunds are reported as possible both against an earlier transaction and on their own,
        /// matching RefundAsync, which sends whatever RefundRequest it is given.
        /// </summary>
        public bool IsReferencedRefund => true;

        public bool IsStandaloneRefund => true;

        public bool IsProductLevelBlocking => false;

        /// <summary>
        /// Voiding any transaction is allowed. VoidAsync sends its own void request rather than
        /// routing it through a refund, which is why IsVoidHandledAsRefund below is false.
        /// </summary>
        public bool IsVoidAny => true;

        public bool IsVoucher => false;

        /// <summary>
        /// Receipt data comes back inside the parsed terminal response, so callers do not fetch
        /// receipts separately.
        /// </summary>
        public bool IsReceiptInResponse => true;

        public bool IsVoidHandledAsRefund => false;

        public bool IsForceFlagPossible => false;

        public bool IsInstallmentFromPOS => false;

        public bool IsInstallmentFromPED => false;
        
        #endregion


        #region Progress update not supported in UnionPay

#pragma warning disable 67
        /// <summary>
        /// Both accessors are empty, so handlers added here are dropped and nothing is ever raised.
        /// Callers get no progress while a terminal call is running.
        /// </summary>
        public event EFTProgressUpdate ProgressUpdate
        {
            add
            {
            }
            remove
            {
            }
        }
#pragma warning restore 67

        #endregion


        #region Operations

        /// <summary>
        /// Dispatches on tender type. A QR-endorsed purchase must carry a non-empty QRCode and is
        /// handled by QRPurchaseAsync. Anything else goes through the card path: build request,
        /// exchange with the terminal, parse with isQR false, tag as Purchase, validate.
        /// </summary>
        public async Task<TransactionResponse> PurchaseAsync(PurchaseRequest purchaseRequest)
        {
            PluginLogger.Log(LoggingLevel.Information, nameof(PurchaseAsync) + "()");
            
            try
            {   
                // The QR code check runs before any terminal traffic, so a request with a null or
                // empty QRCode never reaches the device.
                if (purchaseRequest.TenderType == TenderType.QREndorsed)
                {
                    if (string.IsNullOrEmpty(purchaseRequest.QRCode))
                    {
                        PluginLogger.Log(LoggingLevel.Error, "QR code is missing in the purchase request");
                        throw new EFTArgumentException(EFTException.EFTErrorCode.InvalidParameter, ParamName.QRCode, "QR code is missing in the request");
                    }
                    // Awaiting inside this try means failures inside QRPurchaseAsync's task also
                    // pass through this method's catch blocks.
                    return await QRPurchaseAsync(purchaseRequest);
                }

                // The terminal exchange is synchronous, so it runs inside Task.Run to keep it off
                // the caller's thread. The whole lambda, including parsing and validation,
                // executes there.
                return await Task.Run(() =>
                {
                    // Map purchase request data to the C-struct used by the terminal communication layer
                    var terminalRequest = RequestHandler.CreatePurchaseRequest(purchaseRequest);
               
                    // Construct a new byte array for the response
                    var dataReceived = new byte[2048];

                    // Send request and receive response from terminal
                    DAL.bankall(terminalRequest, dataReceived);

                    // Map response from terminal and create the TransactionResponse to return
                    var response = ResponseHandler.ProcessResponse(dataReceived, purchaseRequest, false);

                    // The parser does not set the type, so it is set here before validation and
                    // before the response is returned to the engine.
                    response.TransactionType = TransactionType.Purchase;
                    // Validate response fields
                    TransactionResponseValidationService.ValidateTransactionResponse(response, TransactionType.Purchase, this, PluginLogger.GetLogHandle());

                    return response;
                });
            }
            catch (EngineException e)
            {
                PluginLogger.Log(LoggingLevel.Error, $"Error in purhcase: {e.Message}");
                // A bare throw keeps the original stack trace, so engine errors reach the caller
                // with their own error codes. All other exceptions are replaced by a GenericError
                // EFTException that keeps the original as its inner exception.
                throw;
            }
            catch (Exception e)
            {
                PluginLogger.Log(LoggingLevel.Error, $"Error in purhcase: {e.Message}");
                throw new EFTException(EFTException.EFTErrorCode.GenericError, "Could not complete the purchase", e);
            }
        }


        /// <summary>
        /// Same flow as PurchaseAsync, but QR refunds are handed to QRRefundAsync without the QR
        /// code presence check that purchases get. Card refunds are parsed with isQR false and
        /// tagged Refund.
        /// </summary>
        public async Task<TransactionResponse> RefundAsync(RefundRequest refundRequest)
        {
            PluginLogger.Log(LoggingLevel.Information, nameof(RefundAsync) + "()");
            
            try
            {
                if (refundRequest.TenderType == TenderType.QREndorsed)
                {
                    return await QRRefundAsync(refundRequest);
                } 
                
                return await Task.Run(() =>
                {
                    // Map refund request data to the C-struct used by the terminal communication layer
                    var terminalRequest = RequestHandler.CreateRefundRequest(refundRequest);
                    
                    // Construct a new byte array for the response
                    var dataReceived = new byte[2048];

                    // Send request and receive response from terminal
                    DAL.bankall(terminalRequest, dataReceived);
                
                    // Map response from terminal and create the TransactionResponse to return
                    var response = ResponseHandler.ProcessResponse(dataReceived, refundRequest, false);
                    
                    response.TransactionType = TransactionType.Refund;

                    // Validate response fields
                    TransactionResponseValidationService.ValidateTransactionResponse(response, TransactionType.Refund, this, PluginLogger.GetLogHandle());

                    return response;
                });
            }
            catch (EngineException e)
            {
                PluginLogger.Log(LoggingLevel.Error, $"Error in refund: {e.Message}");
                throw;
            }
            catch (Exception e)
            {
                PluginLogger.Log(LoggingLevel.Error, $"Error in refund: {e.Message}");
                throw new EFTException(EFTException.EFTErrorCode.GenericError, "Could not complete the refund", e);
            }
        }


        /// <summary>
        /// Same flow as RefundAsync for voids. QR-endorsed voids go to QRVoidAsync, and all others
        /// are built with CreateVoidRequest, parsed in card mode and tagged Void.
        /// </summary>
        public async Task<TransactionResponse> VoidAsync(VoidRequest voidRequest)
        {
            PluginLogger.Log(LoggingLevel.Information, nameof(VoidAsync) + "()");
            
            try
            {
                if (voidRequest.TenderType == TenderType.QREndorsed)
                {
                    return await QRVoidAsync(voidRequest);
                } 

                return await Task.Run(() =>
                {
                    // Map void request data to the C-struct used by the terminal communication layer
                    var terminalRequest = RequestHandler.CreateVoidRequest(voidRequest);

                    // Construct a new byte array for the response
                    var dataReceived = new byte[2048];

                    // Send request and receive response from terminal
                    DAL.bankall(terminalRequest, dataReceived);
                
                    // Map response from terminal and create the TransactionResponse to return
                    var response = ResponseHandler.ProcessResponse(dataReceived, voidRequest, false);
                    
                    response.TransactionType = TransactionType.Void;

                    // Validate response fields
                    TransactionResponseValidationService.ValidateTransactionResponse(response, TransactionType.Void, this, PluginLogger.GetLogHandle());

                    return response;
                });  
            }
            catch (EngineException e)
            {
                PluginLogger.Log(LoggingLevel.Error, $"Error in void: {e.Message}");
                throw;
            }
            catch (Exception e)
            {
                PluginLogger.Log(LoggingLevel.Error, $"Error in void: {e.Message}");
                throw new EFTException(EFTException.EFTErrorCode.GenericError, "Could not void the transaction", e);
            }
        }
        
        
        // Initiate a re-print of the last receipt. Function will be used to retrieve last transaction data. The
        // function will return with the last receipt printed. TransactionResponse contains the
        // last receipt printed
        public async Task<TransactionResponse> GetLastTransactionAsync()
        {                        
            // Sends a reprint request and parses the reply as a card transaction. No caller
            // request exists here, so a synthetic PurchaseRequest is built only to give
            // ProcessResponse the inputs it takes.
            PluginLogger.Log(LoggingLevel.Information, $"{nameof(GetLastTransactionAsync)}()");
            
            try
            {
                return await Task.Run(() =>
                {
                    var terminalRequest = RequestHandler.CreateReprintRequest();

                    // Construct a new byte array for the response
                    var dataReceived = new byte[2048];

                    // Send request and receive response from terminal
                    DAL.bankall(terminalRequest, dataReceived);

                    // Map response from terminal and create the TransactionResponse to return
                    var purchaseRequest = new PurchaseRequest();
                    // These fields give the parser CNY as the currency and an empty transaction
                    // ID, since the real values are only known to the terminal.
                    purchaseRequest.AmountBreakdown = new AmountBreakdown();
                    purchaseRequest.AmountBreakdown.CurrencyCode = CurrencyCode.CNY;
                    purchaseRequest.TransactionId = string.Empty;
                    
                    var response = ResponseHandler.ProcessResponse(dataReceived, purchaseRequest, false);
                    // Tagged as Purchase whatever kind of transaction the terminal last ran.
                    // Validation then reads the type from the response, so it checks purchase
                    // rules too.
                    response.TransactionType = TransactionType.Purchase;
                    
                    // Validate it has the correct transaction ID etc...
                    TransactionResponseValidationService.ValidateTransactionResponse(response, response.TransactionType, this, PluginLogger.GetLogHandle());

                    return response;
                });
            }
            catch (EngineException e)
            {
                PluginLogger.Log(LoggingLevel.Error, $"Error in {nameof(GetLastTransactionAsync)}: {e.Message}");
                throw;
            }
            catch (Exception e)
            {
                PluginLogger.Log(LoggingLevel.Error, $"Error in {nameof(GetLastTransactionAsync)}: {e.Message}");
                throw new EFTException(EFTException.EFTErrorCode.GenericError, "Could not get last transaction", e);
            }
        }
        
        
        // Request a specific transaction from the terminal. TransactionResponse contains the data of the
        // requested transaction
        public async Task<TransactionResponse> GetTransactionAsync(TransactionIdentification transactionIdentification)
        {
            // Looks up one transaction by ID. A null or empty TransactionId is rejected before
            // anything is sent. The reply is parsed with the same synthetic purchase request as
            // GetLastTransactionAsync, in QR mode when the AdditionalId carries the "QR" marker.
            PluginLogger.Log(LoggingLevel.Information, $"{nameof(GetTransactionAsync)}()");

            try
            {
                return await Task.Run(() =>
                {
                    // This check runs inside the task, so the exception surfaces when the task is
                    // awaited above and passes through the catch blocks below.
                    if (string.IsNullOrEmpty(transactionIdentification.TransactionId))
                    {
                        PluginLogger.Log(LoggingLevel.Error, "TransactionId is null or empty");
                        throw new EFTArgumentException(EFTException.EFTErrorCode.InvalidParameter, ParamName.TransactionId,
                            "Transaciton ID is null or empty. Please send in a Transaction ID when calling GetTransaction()");
                    }
                    
                    var terminalRequest = RequestHandler.CreateGetTransactionRequest(transactionIdentification);

                    // Construct a new byte array for the response
                    var dataReceived = new byte[2048];

                    // Send request and receive response from terminal
                    DAL.bankall(terminalRequest, dataReceived);
                    
                    // Map response from terminal and create the TransactionResponse to return
                    var purchaseRequest = new PurchaseRequest();
                    purchaseRequest.AmountBreakdown = new AmountBreakdown();
                    purchaseRequest.AmountBreakdown.CurrencyCode = CurrencyCode.CNY;
                    purchaseRequest.TransactionId = string.Empty;

                    // Reads the suffix added by the QR methods. For example, "A1QR" selects QR
                    // parsing. A null AdditionalId makes the null-conditional yield null, and "==
                    // true" turns that into false, so it takes the card path.
                    bool isQR = transactionIdentification.AdditionalId?.Contains("QR") == true;
                    
                    var response = ResponseHandler.ProcessResponse(dataReceived, purchaseRequest, isQR);

                    // Marked GetTransaction rather than the original transaction's type, so
                    // validation applies the lookup rules.
                    response.TransactionType = TransactionType.GetTransaction;
                    
                    // Add QR tender type to response to trigger validation of required fields
                    if (transactionIdentification.AdditionalId?.Contains("QR") == true)
                    {
                        response.TenderType = TenderType.QREndorsed;
                    }

                    // Validate it has the correct transaction ID etc...
                    TransactionResponseValidationService.ValidateTransactionResponse(response, response.TransactionType, this, PluginLogger.GetLogHandle());

                    return response;
                });
            }
            catch (EngineException e)
            {
                PluginLogger.Log(LoggingLevel.Error, $"Error in GetTransaction: {e.Message}");
                throw;
            }
            catch (Exception e)
            {
                PluginLogger.Log(LoggingLevel.Error, $"Error in GetTransaction: {e.Message}");
                throw new EFTException(EFTException.EFTErrorCode.GenericError, "Could not get the transaction", e);
            }
        }


        // Request a specific transaction from the terminal and return the raw response data from the terminal
        public async Task<string> GetRawTransactionAsync(TransactionIdentification transactionIdentification)
        {   
            // Returns the terminal's reply as text instead of a parsed response. There is no
            // TransactionId check, no ProcessResponse step and no validation, and engine
            // exceptions are rethrown without being logged.
            PluginLogger.Log(LoggingLevel.Information, $"{nameof(GetRawTransactionAsync)}()");
            
            try
            {
                return await Task.Run(() =>
                {
                    var terminalRequest = RequestHandler.CreateGetTransactionRequest(transactionIdentification);

                    // Construct a new byte array for the response
                    var dataReceived = new byte[2048];

                    // Send request and receive response from terminal
                    DAL.bankall(terminalRequest, dataReceived);

                    // UnionResponse wraps the received buffer. Its FullResponse string is written
                    // to the debug log and returned unchanged.
                    var response = new UnionResponse(dataReceived);
                    
                    PluginLogger.Log(LoggingLevel.Debug, "Raw reprint response: " + response.FullResponse);
                    
                    return response.FullResponse;
                });
            }
            catch (EngineException)
            {
                throw;
            }
            catch (Exception e)
            {
                PluginLogger.Log(LoggingLevel.Error, $"Error in {nameof(GetLastRawTransactionDataAsync)}: {e.Message}");
                throw new EFTException(EFTException.EFTErrorCode.GenericError, "Could not get the raw transaction data", e);
            }
        }


        // Initiate a re-print of the last receipt. Function will be used to retrieve last transaction data.
        // The function will return the raw response of the last receipt printed
        public async Task<string> GetLastRawTransactionDataAsync()
        {                        
            // Raw-text version of GetLastTransactionAsync. It sends the same reprint request and
            // returns FullResponse without parsing or validating it.
            PluginLogger.Log(LoggingLevel.Information, $"{nameof(GetLastRawTransactionDataAsync)}()");
            
            try
            {
                return await Task.Run(() =>
                {
                    var terminalRequest = RequestHandler.CreateReprintRequest();

                    // Construct a new byte array for the response
                    var dataReceived = new byte[2048];

                    // Send request and receive response from terminal
                    DAL.bankall(terminalRequest, dataReceived);

                    var response = new UnionResponse(dataReceived);
                    
                    PluginLogger.Log(LoggingLevel.Debug, "Raw reprint response: " + response.FullResponse);
                    
                    return response.FullResponse;
                });
            }
            catch (EngineException)
            {
                throw;
            }
            catch (Exception e)
            {
                PluginLogger.Log(LoggingLevel.Error, $"Error in {nameof(GetLastRawTransactionDataAsync)}: {e.Message}");
                throw new EFTException(EFTException.EFTErrorCode.GenericError, "Could not get last raw transaction data", e);
            }
        }


        /// <summary>
        /// The method is not async, so the exception is thrown at the call itself rather than
        /// stored in a returned task. No terminal request is sent.
        /// </summary>
        public Task<ReportResponse> XReportAsync() 
        {
            throw new EFTException(EFTException.EFTErrorCode.NotAvailableForTenderType, "X-report is not supported " +
            "in UnionPay, only Z-report is supported.");
        }

        /// <summary>
        /// Runs two terminal exchanges in order, the card Z-report and then the QR Z-report, each
        /// into its own buffer. It then checks both buffers together and appends the QR report's
        /// receipt lines to the card report, which is the object returned.
        /// </summary>
        public Task<ReportResponse> ZReportAsync()
        {
            PluginLogger.Log(LoggingLevel.Information, "GetZReportAsync()");
            
            try
            {   
                return Task.Run(() =>
                {
                    var terminalRequest = RequestHandler.CreateZReportRequest();
                    
                    var dataReceived = new byte[2048];
                    DAL.bankall(terminalRequest, dataReceived);
                    // GetZReport takes no arguments and is called straight after the card
                    // exchange, before the QR request is sent. The second call follows the QR
                    // exchange.
                    var terminalValidationResponse = ReceiptHandler.GetZReport();
                    
                    // Send report for QR
                    var terminalQRRequest = RequestHandler.CreateQRZReportRequest();
                    var dataQRReceived = new byte[2048];
                    DAL.bankall(terminalQRRequest, dataQRReceived);
                    var response = ReceiptHandler.GetZReport();
                    
                    // Validate response
                    ResponseHandler.ValidateZReportResponse(dataReceived, dataQRReceived);
                    
                    // Add QR report data if successful
                    terminalValidationResponse.Receipt.Lines.AddRange(response.Receipt.Lines);
                    
                    // Logs the merged report after the QR lines have been added.
                    PluginLogger.Log(LoggingLevel.Debug, "Response: " + terminalValidationResponse);
                    return terminalValidationResponse;
                });
            }
            catch (EngineException e)
            {
                PluginLogger.Log(LoggingLevel.Error, $"Error in Z-report: {e.Message}");
                throw;
            }
            catch (Exception e)
            {
                PluginLogger.Log(LoggingLevel.Error, $"Error in Z-report: {e.Message}");
                throw new EFTException(EFTException.EFTErrorCode.GenericError, "Could not complete Z-report", e);
            }
        }

        #endregion


        #endregion

        #region QR Private methods

        /// <summary>
        /// QR counterpart of the card purchase. It uses CreateQRPurchaseRequest, parses with isQR
        /// true and marks the response so later lookups can recognise it as QR. It returns Task.Run
        /// without awaiting, and PurchaseAsync awaits it inside its own try.
        /// </summary>
        private Task<TransactionResponse> QRPurchaseAsync(PurchaseRequest purchaseRequest)
        {
            PluginLogger.Log(LoggingLevel.Information, $"{nameof(QRPurchaseAsync)}()");
            
            try
            {   
                return Task.Run(() =>
                {
                    var terminalRequest = RequestHandler.CreateQRPurchaseRequest(purchaseRequest);
                    var dataReceived = new byte[2048];
                    DAL.bankall(terminalRequest, dataReceived);
                    var response = ResponseHandler.ProcessResponse(dataReceived, purchaseRequest, true);
                    response.TransactionType = TransactionType.Purchase;

                    // A null AdditionalId is turned into an empty string first, so the suffix
                    // below can always be appended. For example, null becomes "QR" and "A1"
                    // becomes "A1QR".
                    if (response.Ids.AdditionalId == null)
                    {
                        response.Ids.AdditionalId = String.Empty;
                    }
                    // GetTransactionAsync checks for this "QR" text to decide whether to parse a
                    // later lookup as QR.
                    response.Ids.AdditionalId = response.Ids.AdditionalId + "QR";

                    // Validate response fields
                    TransactionResponseValidationService.ValidateTransactionResponse(response, TransactionType.Purchase, this, PluginLogger.GetLogHandle());

                    return response;
                });
            }
            catch (EngineException e)
            {
                PluginLogger.Log(LoggingLevel.Error, $"Error in QRPurchase: {e.Message}");
                throw;
            }
            catch (Exception e)
            {
                PluginLogger.Log(LoggingLevel.Error, $"Error in QRPurchase: {e.Message}");
                throw new EFTException(EFTException.EFTErrorCode.GenericError, 
                    "Could not complete the QR purchase", e);
            }
        }
        
        /// <summary>
        /// QR refund. It uses CreateQRRefundRequest, parses in QR mode, tags the response as Refund
        /// and adds the same "QR" suffix to AdditionalId as QRPurchaseAsync.
        /// </summary>
        private Task<TransactionResponse> QRRefundAsync(RefundRequest refundRequest)
        {
            PluginLogger.Log(LoggingLevel.Information, $"{nameof(QRRefundAsync)}()");
            
            try
            {
                return Task.Run(() =>
                {
                    var terminalRequest = RequestHandler.CreateQRRefundRequest(refundRequest);
                    var dataReceived = new byte[2048];
                    DAL.bankall(terminalRequest, dataReceived);
                    var response = ResponseHandler.ProcessResponse(dataReceived, refundRequest, true);
                    response.TransactionType = TransactionType.Refund;
                    
                    // Null guard so the suffix is added to an empty string rather than to null.
                    if (response.Ids.AdditionalId == null)
                    {
                        response.Ids.AdditionalId = String.Empty;
                    }
                    response.Ids.AdditionalId = response.Ids.AdditionalId + "QR";
                    
                    // Validate response fields
                    TransactionResponseValidationService.ValidateTransactionResponse(response, TransactionType.Refund, this, PluginLogger.GetLogHandle());

                    return response;
                });
            }
            catch (EngineException e)
            {
                PluginLogger.Log(LoggingLevel.Error, $"Error in QRRefund: {e.Message}");
                throw;
            }
            catch (Exception e)
            {
                PluginLogger.Log(LoggingLevel.Error, $"Error in QRRefund: {e.Message}");
                throw new EFTException(EFTException.EFTErrorCode.GenericError, "Could not complete the QR refund", e);
            }
        }
        
        /// <summary>
        /// QR void. It uses CreateQRVoidRequest, parses in QR mode, tags the response as Void and
        /// appends the "QR" marker before validation.
        /// </summary>
        private Task<TransactionResponse> QRVoidAsync(VoidRequest voidRequest)
        {
            PluginLogger.Log(LoggingLevel.Information, $"{nameof(QRVoidAsync)}()");
            
            try
            {
                return Task.Run(() =>
                {
                    var terminalRequest = RequestHandler.CreateQRVoidRequest(voidRequest);
                    var dataReceived = new byte[2048];
                    DAL.bankall(terminalRequest, dataReceived);
                    var response = ResponseHandler.ProcessResponse(dataReceived, voidRequest, true);
                    response.TransactionType = TransactionType.Void;
                    
                    // Null guard before appending the marker, as in the other QR methods.
                    if (response.Ids.AdditionalId == null)
                    {
                        response.Ids.AdditionalId = String.Empty;
                    }
                    response.Ids.AdditionalId = response.Ids.AdditionalId + "QR";
                    
                    // Validate response fields
                    TransactionResponseValidationService.ValidateTransactionResponse(response, TransactionType.Void, this, PluginLogger.GetLogHandle());

                    return response;
                });
            }
            catch (EngineException e)
            {
                PluginLogger.Log(LoggingLevel.Error, $"Error in QRVoid: {e.Message}");
                throw;
            }
            catch (Exception e)
            {
                PluginLogger.Log(LoggingLevel.Error, $"Error in QRVoid: {e.Message}");
                throw new EFTException(EFTException.EFTErrorCode.GenericError, "Could not void the QR transaction", e);
            }
        }
        #endregion
    }

    /// <summary>
    /// Static front for one shared Logger. All static calls go to the single private instance, so a
    /// log service set once is used by every Log call and by every holder of the handle.
    /// </summary>
    internal class PluginLogger
    {
        // ReSharper disable once InconsistentNaming
        private static readonly PluginLogger pluginLogger = new PluginLogger();

        private readonly Logger logger;

        public PluginLogger()
        {
            logger = new Logger();
        }

        /// <summary>
        /// Sets the log service on the shared Logger. Because GetLogHandle returns that same
        /// object, validation code holding the handle uses the service set here as well.
        /// </summary>
        public static void SetLogService(ILogService logService)
        {
            pluginLogger.logger.SetLogService(logService);
        }

        public static void Log(LoggingLevel loggingLevel, string message)
        {
            pluginLogger.logger.Log(loggingLevel, message);
        }

        /// <summary>
        /// Returns the shared Logger itself, not a copy. The EFT methods pass it to
        /// TransactionResponseValidationService so validation logs go to the same place as the
        /// plugin's own messages.
        /// </summary>
        public static Logger GetLogHandle()
        {
            return pluginLogger.logger;
        }
    }
}
