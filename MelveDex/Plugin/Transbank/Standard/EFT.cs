using MelveDex.Core;
using MelveDex.Domain;
using MelveDex.Domain.EFT;
using System;
using System.Threading.Tasks;

#pragma warning disable RCS1046,RCS1141,RCS1158,RCS1161,RCS1175,RCS1203,IDE0060,IDE0066
namespace MelveDex.Plugin.Transbank.Standard
{
    /// <summary>
    /// Plugin for Transbank EFTs
    /// </summary>
    public class EFT : IEFT, IPayFeatureFlag, IPED
    {
        /// <summary>
        /// Single accessory-management instance supplied at construction; every operation reaches
        /// the terminal through its DAL, so it must not be null.
        /// </summary>
        private EAManagement eam;

        /// <summary>
        /// Capability flags read by the host to decide what the POS collects and sends; changing
        /// one changes host behaviour, not the terminal protocol.
        /// </summary>
        public bool IsCashbackFromPOS => false;
        public bool IsCashbackOnTerminal => false;
        public bool IsTipFromPOS => true;
        public bool IsTipOnTerminal => false;
        public bool IsSurchargeFromPOS => false;
        public bool IsTaxFromPOS => false;
        public bool IsManualEntryFromPOS => false;
        public bool IsMOTOFromPOS => false;
        public bool IsTokenInResponse => false;
        public bool IsTokenEFT => false;
        /// <summary>
        /// Refunds must reference an earlier transaction, since standalone refunds are reported as
        /// unsupported.
        /// </summary>
        public bool IsReferencedRefund => true;
        public bool IsStandaloneRefund => false;
        public bool IsVoidAny => false;
        public bool IsProductLevelBlocking => false;
        public bool IsVoucher => false;
        public bool IsReceiptInResponse => true;
        /// <summary>
        /// The host is told voids are carried out as refunds, and VoidAsync still sends through the
        /// same SendAndReceive path.
        /// </summary>
        public bool IsVoidHandledAsRefund => true;
        public bool IsForceFlagPossible => false;
        /// <summary>
        /// When true, Installment is entered on POS
        /// </summary>
        public bool IsInstallmentFromPOS => false;

        /// <summary>
        /// When true, Installment is entered on PED
        /// </summary>
        public bool IsInstallmentFromPED => true;
        
        /// <summary>
        /// Initializes EFT instance with dependencies.
        /// </summary>
        /// <param name="eam">External accessory management instance</param>
        public EFT(EAManagement eam)
        {
            this.eam = eam;
        }

        /// <summary>
        /// Processes a purchase transaction asynchronously via the external Transbank device.
        /// </summary>
        /// <param name="purchaseRequest">Purchase request containing amount and transaction details</param>
        /// <returns>Transaction response with result and status information</returns>
        /// <exception cref="EngineException">Thrown for Engine-specific errors (re-thrown)</exception>
        /// <exception cref="EFTException">Thrown when purchase operation fails</exception>
        public async Task<TransactionResponse> PurchaseAsync(PurchaseRequest purchaseRequest)
        {
            PluginLogger.Log(LoggingLevel.VERBOSE, "PurchaseAsync()");
            PluginLogger.Log(LoggingLevel.TRACE, $"PurchaseRequest: {purchaseRequest}");

            try
            {
                // The terminal exchange is synchronous, so it runs on a pool thread to keep the
                // caller responsive; exceptions surface through the awaited task.
                return await Task.Run(() =>
                {
                    // Validation runs before anything is sent, so an invalid request never reaches
                    // the terminal.
                    RequestValidation.ValidateRequest(purchaseRequest, eam.DAL);

                    TransbankResponse transbankResponse = eam.DAL.SendAndReceive(purchaseRequest);

                    // Only a non-empty terminal message is relayed; null or empty messages raise
                    // no progress event.
                    if (!string.IsNullOrEmpty(transbankResponse.SPDHData.MensajeRespuesta))
                       {
                           PublishProgressUpdate(transbankResponse.SPDHData.MensajeRespuesta);
                       }

                    // Response mapping runs after the progress update, so listeners see the
                    // terminal text even if mapping or validation then throws.
                    var response = ResponseHandler.ProcessTransactionResponse(transbankResponse, purchaseRequest);

                    // Validation uses this instance's feature flags, so flag changes also change
                    // which responses are accepted.
                    TransactionResponseValidationService.ValidateTransactionResponse(response, TransactionType.PURCHASE, this, PluginLogger.GetLogHandle());

                    return response;
                });
            }
            catch (EngineException)
            {
                throw;
            }
            catch (Exception e)
            {
                PluginLogger.Log(LoggingLevel.ERROR, $"Error in purchase: {e}");
                throw new EFTException(EFTException.EFTErrorCode.EFT_UNKNOWN_ERROR, "Could not complete the purchase", e);
            }
        }

        /// <summary>
        /// Processes a refund transaction asynchronously via the external Transbank device.
        /// </summary>
        /// <param name="refundRequest">Refund request containing amount and original transaction details</param>
        /// <returns>Transaction response with result and status information</returns>
        /// <exception cref="EngineException">Thrown for Engine-specific errors (re-thrown)</exception>
        /// <exception cref="EFTException">Thrown when refund operation fails</exception>
        public async Task<TransactionResponse> RefundAsync(RefundRequest refundRequest)
        {
            PluginLogger.Log(LoggingLevel.VERBOSE, "RefundAsync()");
            PluginLogger.Log(LoggingLevel.TRACE, $"RefundRequest: {refundRequest}");

            try
            {
                return await Task.Run(() =>
                {
                    // Same sequence as purchase: validate, send, relay message, map, then validate
                    // as a refund.
                    RequestValidation.ValidateRequest(refundRequest, eam.DAL);

                    TransbankResponse transbankResponse = eam.DAL.SendAndReceive(refundRequest);

                    if (!string.IsNullOrEmpty(transbankResponse.SPDHData.MensajeRespuesta))
                       {
                           PublishProgressUpdate(transbankResponse.SPDHData.MensajeRespuesta);
                       }
                       
                    var response = ResponseHandler.ProcessTransactionResponse(transbankResponse, refundRequest);

                    TransactionResponseValidationService.ValidateTransactionResponse(response, TransactionType.REFUND, this, PluginLogger.GetLogHandle());

                    return response;
                });
            }
            catch (EngineException)
            {
                throw;
            }
            catch (Exception e)
            {
                PluginLogger.Log(LoggingLevel.ERROR, $"Error in refund: {e}");
                throw new EFTException(EFTException.EFTErrorCode.EFT_UNKNOWN_ERROR, "Could not complete the refund", e);
            }
        }

        /// <summary>
        /// Processes a void transaction asynchronously via the external Transbank device.
        /// </summary>
        /// <param name="voidRequest">Void request containing transaction identifier to void</param>
        /// <returns>Transaction response with result and status information</returns>
        /// <exception cref="EngineException">Thrown for Engine-specific errors (re-thrown)</exception>
        /// <exception cref="EFTException">Thrown when void operation fails</exception>
        public async Task<TransactionResponse> VoidAsync(VoidRequest voidRequest)
        {
            PluginLogger.Log(LoggingLevel.VERBOSE, "VoidAsync()");
            PluginLogger.Log(LoggingLevel.TRACE, $"VoidRequest: {voidRequest}");

            try
            {
                return await Task.Run(() =>
                {
                    // Same sequence as purchase, with the response validated against the void
                    // transaction type.
                    RequestValidation.ValidateRequest(voidRequest, eam.DAL);

                    TransbankResponse transbankResponse = eam.DAL.SendAndReceive(voidRequest);

                    if (!string.IsNullOrEmpty(transbankResponse.SPDHData.MensajeRespuesta))
                       {
                           PublishProgressUpdate(transbankResponse.SPDHData.MensajeRespuesta);
                       }
                    
                    var response = ResponseHandler.ProcessTransactionResponse(transbankResponse, voidRequest);

                    TransactionResponseValidationService.ValidateTransactionResponse(response, TransactionType.VOID, this, PluginLogger.GetLogHandle());

                    return response;
                });
            }
            catch (EngineException)
            {
                throw;
            }
            catch (Exception e)
            {
                PluginLogger.Log(LoggingLevel.ERROR, $"Error in void: {e}");
                throw new EFTException(EFTException.EFTErrorCode.EFT_UNKNOWN_ERROR, "Could not void the transaction", e);
            }
        }

        /// <summary>
        /// Retrieves the last transaction result from the Transbank device.
        /// </summary>
        /// <returns>Transaction response containing the last transaction result</returns>
        /// <exception cref="EngineException">Thrown for Engine-specific errors (re-thrown)</exception>
        /// <exception cref="EFTException">Thrown when retrieving last transaction fails</exception>
        public async Task<TransactionResponse> GetLastTransactionAsync()
        {
            PluginLogger.Log(LoggingLevel.VERBOSE, "GetLastTransactionAsync()");

            try
            {
                return await Task.Run(() =>
                {
                    // No request is sent here; the last stored response is reprocessed and
                    // validated as a last-transaction lookup, and no progress message is
                    // published.
                    var lastResponse = eam.DAL.GetLastResponse();
                    var response = ResponseHandler.ProcessLastTransactionResponse(lastResponse);

                    TransactionResponseValidationService.ValidateTransactionResponse(response, TransactionType.LAST, this, PluginLogger.GetLogHandle());

                    return response;
                });
            }
            catch (EngineException)
            {
                throw;
            }
            catch (Exception e)
            {
                PluginLogger.Log(LoggingLevel.ERROR, $"Error in GetLastTransaction: {e}");
                throw new EFTException(EFTException.EFTErrorCode.EFT_UNKNOWN_ERROR, "Could not get last transaction", e);
            }
        }

        /// <summary>
        /// Retrieves the raw data from the last transaction sent to the Transbank device.
        /// </summary>
        /// <returns>Raw transaction data as a string</returns>
        /// <exception cref="EngineException">Thrown for Engine-specific errors (re-thrown)</exception>
        /// <exception cref="EFTException">Thrown when retrieving raw transaction data fails</exception>
        public async Task<string> GetLastRawTransactionDataAsync()
        {
            PluginLogger.Log(LoggingLevel.VERBOSE, "GetLastRawTransactionDataAsync()");

            try
            {
                return await Task.Run(() =>
                {
                    // Returns the text form of the last stored response without mapping or
                    // validation.
                    return eam.DAL.GetLastResponse().ToString();
                });
            }
            catch (EngineException)
            {
                throw;
            }
            catch (Exception e)
            {
                PluginLogger.Log(LoggingLevel.ERROR, $"Error in GetLastRawTransactionData: {e}");
                throw new EFTException(EFTException.EFTErrorCode.EFT_UNKNOWN_ERROR, "Could not get last raw transaction data", e);
            }
        }

        private void PublishProgressUpdate(string message)
        {
            PluginLogger.Log(LoggingLevel.VERBOSE, $"{nameof(PublishProgressUpdate)}(): Message={message}");
            // With no subscriber the event is null, so the message is only logged.
            ProgressUpdate?.Invoke(message);
        }

        public event EFTProgressUpdate ProgressUpdate;
    }
}
