/*
 * Carries out the payment operations the host asks of this plugin: purchase, refund, void,
 * transaction lookups, and session start and finish. Each transaction method runs the same path:
 * publish a progress message, read the merchant credentials (and usually the unique-id flag) from
 * the settings service, build a request string with RequestHandler, send it and await the reply
 * through eam.DAL, then parse it with ResponseHandler and check it with
 * TransactionResponseValidationService. Sessions bracket this work: StartSessionAsync connects
 * through eam and FinishSessionAsync closes the DAL. In a transaction method, an EngineException
 * passes through unchanged, and any other exception is logged and rethrown as an EFTException with
 * InternalError.
 */
using System;
using System.Threading.Tasks;

using MelveDex.Domain;
using MelveDex.Domain.EFT;
using MelveDex.Core;

namespace MelveDex.Plugin.LanleNia.PAX.Standard
{
    public class EFT : IEFT, IPED, IGetTransaction, ISession
    {
        /// <summary>
        /// Accessory manager that supplies the settings service, the DAL used for every send and
        /// receive, and ConnectAsync for sessions; it is set once in the constructor and never
        /// replaced.
        /// </summary>
        private readonly EAManagement eam;

        #region Features

        /// <summary>
        /// Capability flags the host reads to decide what to offer. Cashback, surcharge, tax,
        /// manual entry, MOTO and installments are never driven from the POS, while tips are
        /// reported as taken on the terminal.
        /// </summary>
        public bool IsCashbackFromPOS { get => false; }
        public bool IsCashbackOnTerminal { get => false; }

        public bool IsTipFromPOS { get => false; }
        public bool IsTipOnTerminal { get => true; }

        public bool IsSurchargeFromPOS { get => false; }

        public bool IsTaxFromPOS { get => false; }

        public bool IsManualEntryFromPOS { get => false; }

        public bool IsMOTOFromPOS { get => false; }
        public bool IsTokenInResponse { get => false; }

        public bool IsTokenEFT { get => false; }

        /// <summary>
        /// Both refund kinds are reported as supported and go through RefundAsync. Voids are
        /// reported as not handled as refunds, so they go through VoidAsync.
        /// </summary>
        public bool IsReferencedRefund { get => true; }

        public bool IsStandaloneRefund { get => true; }

        public bool IsProductLevelBlocking { get => false; }

        public bool IsVoidAny { get => true; }

        public bool IsVoucher { get => false; }

        public bool IsReceiptInResponse { get => false; }

        public bool IsVoidHandledAsRefund { get => false; }

        public bool IsForceFlagPossible { get => false; }

        public bool IsInstallmentFromPOS { get => false; }

        public bool IsInstallmentFromPED { get => false; }
        #endregion

        /// <summary>
        /// Raised with a short status text before each request and, for purchase, refund and void,
        /// again after the reply arrives.
        /// </summary>
        public event EFTProgressUpdate ProgressUpdate;

        /// <summary>
        /// eam is stored without a check. A null value surfaces only when a method first uses it
        /// inside its try, where it becomes an EFTException, or FailedStart or FailedFinish for the
        /// session calls.
        /// </summary>
        public EFT(EAManagement eam)
        {
            this.eam = eam;
        }

        /// <summary>
        /// Sends one purchase and returns the parsed reply after it has been checked against
        /// TransactionType.Purchase. The request object is only logged and handed to
        /// RequestHandler, which turns it into the wire format.
        /// </summary>
        public async Task<TransactionResponse> PurchaseAsync(PurchaseRequest purchaseRequest)
        {
            PluginLogger.Log(LoggingLevel.Debug, $"PurchaseAsync()");
            // This runs before the try, so a null request fails here with a NullReferenceException
            // rather than being wrapped in an EFTException.
            PluginLogger.Log(LoggingLevel.Verbose, $"PurchaseRequest: {purchaseRequest.ToString()}");

            try
            {
                PublishProgressUpdate("Processing purchase request");

                // UseUniquePOSId is a static on RequestHandler, so it is refreshed from settings
                // right before each request is built; a changed setting takes effect on the next
                // transaction.
                RequestHandler.UseUniquePOSId = eam.GetSettingsService().GetValueBool(Domain.ExternalAccessoryManagement.SettingType.LanleNiaPAXUseUniqueIdForTransactions);

                // The merchant id and secret key are also read fresh on every call and passed to
                // the builder; the await holds until the DAL returns the device's reply as a
                // string.
                string purchaseResponse = await eam.DAL.SendAndReceive(RequestHandler.CreatePurchaseRequest(purchaseRequest,
                    eam.GetSettingsService().GetValueString(Domain.ExternalAccessoryManagement.SettingType.LanleNiaPAXMerchantId),
                    eam.GetSettingsService().GetValueString(Domain.ExternalAccessoryManagement.SettingType.LanleNiaPAXMerchantSecretKey)));

                PublishProgressUpdate("Processing purchase response");

                // Process the response
                TransactionResponse transactionResponse = ResponseHandler.ProcessTransactionResponse(purchaseResponse);

                // Validate the transaction response
                TransactionResponseValidationService.ValidateTransactionResponse(transactionResponse, TransactionType.Purchase, this, PluginLogger.GetLogHandle());
                return transactionResponse;
            }
            catch (EngineException)
            {
                // EngineException and any type derived from it are rethrown as they are, so their
                // own error codes reach the host. This catch must stay above the general one.
                throw;
            }
            catch (Exception e)
            {
                PluginLogger.Log(LoggingLevel.Error, $"Error in purchase: {e.Message}");
                // Any other exception is logged, then wrapped with InternalError, with the
                // original kept as the inner exception.
                throw new EFTException(EFTException.EFTErrorCode.InternalError, "Could not complete the purchase", e);
            }
        }

        /// <summary>
        /// Same flow as PurchaseAsync, using CreateRefundRequest and validating against
        /// TransactionType.Refund.
        /// </summary>
        public async Task<TransactionResponse> RefundAsync(RefundRequest refundRequest)
        {
            PluginLogger.Log(LoggingLevel.Debug, $"RefundAsync()");
            PluginLogger.Log(LoggingLevel.Verbose, $"RefundRequest: {refundRequest.ToString()}");

            try
            {
                PublishProgressUpdate("Processing refund request");

                RequestHandler.UseUniquePOSId = eam.GetSettingsService().GetValueBool(Domain.ExternalAccessoryManagement.SettingType.LanleNiaPAXUseUniqueIdForTransactions);

                string refundResponse = await eam.DAL.SendAndReceive(RequestHandler.CreateRefundRequest(refundRequest,
                    eam.GetSettingsService().GetValueString(Domain.ExternalAccessoryManagement.SettingType.LanleNiaPAXMerchantId),
                    eam.GetSettingsService().GetValueString(Domain.ExternalAccessoryManagement.SettingType.LanleNiaPAXMerchantSecretKey)));

                PublishProgressUpdate("Processing refund response");

                // Process the response
                TransactionResponse transactionResponse = ResponseHandler.ProcessTransactionResponse(refundResponse);

                // Validate the transaction response
                TransactionResponseValidationService.ValidateTransactionResponse(transactionResponse, TransactionType.Refund, this, PluginLogger.GetLogHandle());
                return transactionResponse;
            }
            catch (EngineException)
            {
                throw;
            }
            catch (Exception e)
            {
                PluginLogger.Log(LoggingLevel.Error, $"Error in refund: {e.Message}");
                throw new EFTException(EFTException.EFTErrorCode.InternalError, "Could not complete the refund", e);
            }
        }

        /// <summary>
        /// Same flow again, with CreateVoidRequest and TransactionType.Void.
        /// </summary>
        public async Task<TransactionResponse> VoidAsync(VoidRequest voidRequest)
        {
            PluginLogger.Log(LoggingLevel.Debug, $"VoidAsync()");
            PluginLogger.Log(LoggingLevel.Verbose, $"VoidRequest: {voidRequest.ToString()}");

            try
            {
                PublishProgressUpdate("Processing void request");

                RequestHandler.UseUniquePOSId = eam.GetSettingsService().GetValueBool(Domain.ExternalAccessoryManagement.SettingType.LanleNiaPAXUseUniqueIdForTransactions);

                string voidResponse = await eam.DAL.SendAndReceive(RequestHandler.CreateVoidRequest(voidRequest,
                    eam.GetSettingsService().GetValueString(Domain.ExternalAccessoryManagement.SettingType.LanleNiaPAXMerchantId),
                    eam.GetSettingsService().GetValueString(Domain.ExternalAccessoryManagement.SettingType.LanleNiaPAXMerchantSecretKey)));

                PublishProgressUpdate("Processing void response");

                // Process the response
                TransactionResponse transactionResponse = ResponseHandler.ProcessTransactionResponse(voidResponse);

                // Validate the transaction response
                TransactionResponseValidationService.ValidateTransactionResponse(transactionResponse, TransactionType.Void, this, PluginLogger.GetLogHandle());
                return transactionResponse;
            }
            catch (EngineException)
            {
                throw;
            }
            catch (Exception e)
            {
                PluginLogger.Log(LoggingLevel.Error, $"Error in void: {e.Message}");
                throw new EFTException(EFTException.EFTErrorCode.InternalError, "Could not void the transaction", e);
            }
        }

        /// <summary>
        /// Looks up one earlier transaction. Its type is not known until the reply is parsed, so
        /// the response is validated against the TransactionType it reports itself. No second
        /// progress message is published after the reply.
        /// </summary>
        public async Task<TransactionResponse> GetTransactionAsync(TransactionIdentification transactionIdentification)
        {
            PluginLogger.Log(LoggingLevel.Debug, $"GetLastTransactionAsync()");
            PluginLogger.Log(LoggingLevel.Verbose, $"Transaction Id's: {transactionIdentification.ToString()}");

            try
            {
                PublishProgressUpdate("Getting transaction");

                RequestHandler.UseUniquePOSId = eam.GetSettingsService().GetValueBool(Domain.ExternalAccessoryManagement.SettingType.LanleNiaPAXUseUniqueIdForTransactions);

                string response = await eam.DAL.SendAndReceive(RequestHandler.CreateGetTransactionRequest(transactionIdentification,
                    eam.GetSettingsService().GetValueString(Domain.ExternalAccessoryManagement.SettingType.LanleNiaPAXMerchantId),
                    eam.GetSettingsService().GetValueString(Domain.ExternalAccessoryManagement.SettingType.LanleNiaPAXMerchantSecretKey)));

                TransactionResponse transactionResponse = ResponseHandler.ProcessTransactionResponse(response);
                
                TransactionResponseValidationService.ValidateTransactionResponse(transactionResponse,
                    transactionResponse.TransactionType, this, PluginLogger.GetLogHandle());

                return transactionResponse;
            }
            catch (EngineException)
            {
                throw;
            }
            catch (Exception e)
            {
                // The identification is logged again on failure, so the error line can be matched
                // to the ids that were asked for.
                PluginLogger.Log(LoggingLevel.Error, $"Error in GetLastTransactoin: {e.Message}\n{transactionIdentification.ToString()}");
                throw new EFTException(EFTException.EFTErrorCode.InternalError, "Could not get the transaction", e);
            }
        }

        /// <summary>
        /// Runs the same lookup as GetTransactionAsync but returns transactionResponse.ToString().
        /// The text is the parsed and validated response as TransactionResponse formats it, not the
        /// reply string held in response.
        /// </summary>
        public async Task<string> GetRawTransactionAsync(TransactionIdentification transactionIdentification)
        {
            PluginLogger.Log(LoggingLevel.Debug, $"GetLastRawTransactionDataAsync()");
            PluginLogger.Log(LoggingLevel.Verbose, $"Transaction Id's: {transactionIdentification.ToString()}");

            try
            {
                PublishProgressUpdate("Getting transaction");

                RequestHandler.UseUniquePOSId = eam.GetSettingsService().GetValueBool(Domain.ExternalAccessoryManagement.SettingType.LanleNiaPAXUseUniqueIdForTransactions);

                string response = await eam.DAL.SendAndReceive(RequestHandler.CreateGetTransactionRequest(transactionIdentification,
                    eam.GetSettingsService().GetValueString(Domain.ExternalAccessoryManagement.SettingType.LanleNiaPAXMerchantId),
                    eam.GetSettingsService().GetValueString(Domain.ExternalAccessoryManagement.SettingType.LanleNiaPAXMerchantSecretKey)));

                TransactionResponse transactionResponse = ResponseHandler.ProcessTransactionResponse(response);

                TransactionResponseValidationService.ValidateTransactionResponse(transactionResponse,
                    transactionResponse.TransactionType, this, PluginLogger.GetLogHandle());

                return transactionResponse.ToString();
            }
            catch (EngineException)
            {
                throw;
            }
            catch (Exception e)
            {
                PluginLogger.Log(LoggingLevel.Error, $"Error in GetLastTransactoin: {e.Message}");
                throw new EFTException(EFTException.EFTErrorCode.InternalError, "Could not get the raw transaction data", e);
            }
        }

        /// <summary>
        /// Asks for the most recent transaction, passing only the merchant credentials. It does not
        /// set RequestHandler.UseUniquePOSId, so whatever value the last transaction call stored
        /// stays in place.
        /// </summary>
        public async Task<TransactionResponse> GetLastTransactionAsync()
        {
            PluginLogger.Log(LoggingLevel.Debug, $"GetLastTransactionAsync()");

            try
            {
                PublishProgressUpdate("Getting last transaction");

                string response = await eam.DAL.SendAndReceive(RequestHandler.CreateGetLastTransactionRequest(
                    eam.GetSettingsService().GetValueString(Domain.ExternalAccessoryManagement.SettingType.LanleNiaPAXMerchantId),
                    eam.GetSettingsService().GetValueString(Domain.ExternalAccessoryManagement.SettingType.LanleNiaPAXMerchantSecretKey)));

                TransactionResponse transactionResponse = ResponseHandler.ProcessTransactionResponse(response);

                // Validate the transaction response
                TransactionResponseValidationService.ValidateTransactionResponse(transactionResponse,
                    transactionResponse.TransactionType, this, PluginLogger.GetLogHandle());

                return transactionResponse;
            }
            catch (EngineException)
            {
                throw;
            }
            catch (Exception e)
            {
                PluginLogger.Log(LoggingLevel.Error, $"Error in GetLastTransactoin: {e.Message}");
                throw new EFTException(EFTException.EFTErrorCode.InternalError, "Could not get last transaction", e);
            }
        }

        /// <summary>
        /// Same request and checks as GetLastTransactionAsync, returning the string form of the
        /// parsed response.
        /// </summary>
        public async Task<string> GetLastRawTransactionDataAsync()
        {
            PluginLogger.Log(LoggingLevel.Debug, $"GetLastRawTransactionDataAsync()");

            try
            {
                PublishProgressUpdate("Getting last transaction");

                string response = await eam.DAL.SendAndReceive(RequestHandler.CreateGetLastTransactionRequest(
                    eam.GetSettingsService().GetValueString(Domain.ExternalAccessoryManagement.SettingType.LanleNiaPAXMerchantId),
                    eam.GetSettingsService().GetValueString(Domain.ExternalAccessoryManagement.SettingType.LanleNiaPAXMerchantSecretKey)));

                TransactionResponse transactionResponse = ResponseHandler.ProcessTransactionResponse(response);

                TransactionResponseValidationService.ValidateTransactionResponse(transactionResponse,
                    transactionResponse.TransactionType, this, PluginLogger.GetLogHandle());

                return transactionResponse.ToString();
            }
            catch (EngineException)
            {
                throw;
            }
            catch (Exception e)
            {
                PluginLogger.Log(LoggingLevel.Error, $"Error in GetLastTransactoin: {e.Message}");
                throw new EFTException(EFTException.EFTErrorCode.InternalError, "Could not get last raw transaction data", e);
            }
        }

        /// <summary>
        /// Opens the connection through eam ahead of any transaction. Every exception,
        /// EngineException included, is logged in full and turned into FailedStart instead of being
        /// thrown.
        /// </summary>
        public async Task<SessionResponse> StartSessionAsync(string transactionId)
        {
            PluginLogger.Log(LoggingLevel.Debug, $"StartSessionAsync()");

            try
            {
                PublishProgressUpdate("Starting session");
                await eam.ConnectAsync();

                return SessionResponse.Success;
            }
            catch (Exception e)
            {
                PluginLogger.Log(LoggingLevel.Error, $"Error in StartSession: {e}");
                return SessionResponse.FailedStart;
            }
        }

        /// <summary>
        /// Closes the DAL connection. Failures become FailedFinish rather than exceptions, so
        /// callers must check the returned value.
        /// </summary>
        public async Task<SessionResponse> FinishSessionAsync()
        {
            PluginLogger.Log(LoggingLevel.Debug, $"FinishSessionAsync()");

            try
            {
                PublishProgressUpdate("Finishing session");
                await eam.DAL.CloseAsync();

                return SessionResponse.Success;
            }
            catch (Exception e)
            {
                PluginLogger.Log(LoggingLevel.Error, $"Error in FinishSession: {e}");
                return SessionResponse.FailedFinish;
            }
        }

        /// <summary>
        /// Logs the message, then invokes ProgressUpdate synchronously. The null-conditional call
        /// means no subscribers is not an error. A handler that throws lands in the caller's try
        /// and is handled like any other failure.
        /// </summary>
        private void PublishProgressUpdate(string message)
        {
            PluginLogger.Log(LoggingLevel.Debug, $"{"PublishProgressUpdate()"}: Message={message}");
            ProgressUpdate?.Invoke(message);
        }
    }
}
