/*
 * Adapts an Ixdara payment terminal to the MelveDex EFT interfaces by forwarding each operation to
 * the terminal access layer held in eam.dal. The session calls connect, open the lane when needed
 * and bracket a terminal transaction. Purchase, refund and void store the request, its original
 * ids and its type in fields that VerifyAsync and the last-transaction queries reuse later, so a
 * verification always acts on whichever request came last. Most operations let EngineException
 * through unchanged and wrap any other exception, after logging it, in an EFTException with code
 * UnknownError.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelveDex.Core;
using MelveDex.Domain;
using MelveDex.Domain.EFT;
using MelveDex.Domain.ExternalAccessoryManagement;
using Ixdara.Israel.Standard.COM.Objects;
using static MelveDex.Domain.EngineException;
using static MelveDex.Domain.EFT.Device;

namespace MelveDex.Plugin.Ixdara.Israel.Standard
{
    public class EFT : IEFT, IPED, ISession, ICancel, ISignature, ICardData, IReport, IVerification
    {
        private readonly EAManagement eam;
        /// <summary>
        /// Holds the most recent purchase, refund or void request. VerifyAsync sends it for
        /// authorization, and UpdateTransactionRequest changes its TenderType in place. It stays
        /// null until one of those three methods runs.
        /// </summary>
        private BaseRequest lastRequest;
        /// <summary>
        /// Holds the original transaction ids copied from that same request, which are passed with
        /// it to the authorize call.
        /// </summary>
        private TransactionIdentification LastOriginalIds;
        /// <summary>
        /// Holds the type of the last request. Before any request it has the enum's default value,
        /// and GetLastTransactionAsync queries the terminal with it.
        /// </summary>
        private TransactionType lastTransactinType;
        
        /// <summary>
        /// PublishProgressUpdate raises this with a short text message at the start of each stage.
        /// </summary>
        public event EFTProgressUpdate ProgressUpdate;

        /// <summary>
        /// These are fixed capability answers. Standalone refunds, voiding any transaction,
        /// receipts inside the response and installments chosen at the POS are reported as
        /// supported; every other option is reported as not supported.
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
        public bool IsReferencedRefund => false;
        public bool IsStandaloneRefund => true;
        public bool IsProductLevelBlocking => false;
        public bool IsVoidAny => true;
        public bool IsVoucher => false;
        public bool IsReceiptInResponse => true;
        public bool IsVoidHandledAsRefund => false;
        public bool IsForceFlagPossible => false;
        public bool IsInstallmentFromPOS => true;
        public bool IsInstallmentFromPED => false;


        public EFT(EAManagement eam)
        {

            this.eam = eam;
        }
        /// <summary>
        /// The order matters: connect, check the link, read the status, open the lane only when
        /// IS_LANE_OPEN reads "0", then start a terminal transaction. Any other lane value, such as
        /// "1", skips OpenLane.
        /// </summary>
        public async Task<SessionResponse> StartSessionAsync(string transactionId)
        {
            PluginLogger.Log(LoggingLevel.Info, nameof(StartSessionAsync) + "()");
            try
            {
                PublishProgressUpdate("Starting session");
                await this.eam.dal.Connect();
                // Only an exception from Ping stops the sequence here; its boolean result is not
                // examined, unlike in ZReportAsync.
                await this.eam.Ping();
                var status = (await this.eam.dal.GetStatus());
                if ((status?.IS_LANE_OPEN).Equals("0"))
                {
                    await this.eam.dal.OpenLane();
                }
                await this.eam.dal.StartTransaction();
                return SessionResponse.OK;
            }
            catch (EngineException ex)
            {
                // The result is chosen by text in the exception message. An EngineException whose
                // message holds "TheSessionIsAlreadyOpen" maps to AlreadyOpened, and every other
                // EngineException maps to UnknownError without being logged.
                if (ex.Message.Contains("TheSessionIsAlreadyOpen"))
                {
                    return SessionResponse.AlreadyOpened;
                }
                else
                {
                    return SessionResponse.UnknownError;
                }
            }
            catch (Exception ex)
            {
                PluginLogger.Log(LoggingLevel.Error, "Error in StartSession: " + ex);
                return SessionResponse.UnknownError;
            }
        }

        /// <summary>
        /// Ends the terminal transaction that StartSessionAsync began and leaves the lane as it is.
        /// </summary>
        public async Task<SessionResponse> FinishSessionAsync()
        {
            PluginLogger.Log(LoggingLevel.Info, nameof(FinishSessionAsync) + "()");
            try
            {
                PublishProgressUpdate("Finishing session");
                await this.eam.Ping();
                await this.eam.dal.FinishTransaction();
                return SessionResponse.OK;
            }
            catch (EngineException ex)
            {
                // Uses the same message matching as StartSessionAsync: "NoOpenSession" maps to
                // NotOpen, and any other engine failure maps to ErrorClosing.
                if (ex.Message.Contains("NoOpenSession"))
                {
                    return SessionResponse.NotOpen;
                }
                else
                {
                    return SessionResponse.ErrorClosing;
                }
            }
            catch (Exception ex)
            {
                PluginLogger.Log(LoggingLevel.Error, "Error in FinishSession: " + ex);
                return SessionResponse.ErrorClosing;
            }
        }

        public async Task<TransactionResponse> PurchaseAsync(PurchaseRequest purchaseRequest)
        {
            PluginLogger.Log(LoggingLevel.Info, nameof(PurchaseAsync) + "()");
            PluginLogger.Log(LoggingLevel.Debug, "PurchaseRequest: " + purchaseRequest.ToString());
            try
            {
                PublishProgressUpdate("Processing purchase request");
                // These three fields are set before the terminal call, so even when the call
                // fails, a later VerifyAsync or GetLastTransactionAsync works on this purchase.
                lastRequest = purchaseRequest;    
                LastOriginalIds = purchaseRequest.OriginalIds;
                lastTransactinType = TransactionType.Purchase;

                // The terminal call receives the request, its original ids and the transaction
                // type, and the shared validation service is given the response before it is
                // returned.
                var response = await this.eam.dal.ProcessDiscovery(purchaseRequest, LastOriginalIds, lastTransactinType);
                PublishProgressUpdate("Processing purchase response");
                TransactionResponseValidationService.ValidateTransactionResponse(response, TransactionType.Purchase, this, PluginLogger.GetLogHandle());
                return response;
            }
            catch (EngineException)
            {
                // EngineException passes to the caller untouched. The next handler turns anything
                // else into EFTException UnknownError and keeps the original as the inner
                // exception.
                throw;
            }
            catch (Exception ex)
            {
                PluginLogger.Log(LoggingLevel.Error, "Error in purchase: " + ex);
                throw new EFTException(EFTException.EFTErrorCode.UnknownError, "Could not complete the purchase", ex);
            }
        }

        /// <summary>
        /// Follows the same steps as PurchaseAsync and stores the refund as the last request, so
        /// VerifyAsync can complete it.
        /// </summary>
        public async Task<TransactionResponse> RefundAsync(RefundRequest refundRequest)
        {
            PluginLogger.Log(LoggingLevel.Info, nameof(RefundAsync) + "()");
            PluginLogger.Log(LoggingLevel.Debug, "RefundRequest: " + refundRequest.ToString());
            try
            {
                PublishProgressUpdate("Processing refund request");
                lastRequest = refundRequest;
                LastOriginalIds = refundRequest.OriginalIds;
                lastTransactinType = TransactionType.Refund;
                
                var response = await this.eam.dal.ProcessDiscovery(refundRequest, LastOriginalIds, lastTransactinType);
                PublishProgressUpdate("Processing refund response");
                TransactionResponseValidationService.ValidateTransactionResponse(response, TransactionType.Refund, this, PluginLogger.GetLogHandle());
                return response;
            }
            catch (EngineException)
            {
                throw;
            }
            catch (Exception ex)
            {
                PluginLogger.Log(LoggingLevel.Error, "Error in refund: " + ex);
                throw new EFTException(EFTException.EFTErrorCode.UnknownError, "Could not complete the refund", ex);
            }
        }

        /// <summary>
        /// Follows the same flow as PurchaseAsync with type Void; the void's original ids are kept
        /// in LastOriginalIds for a later authorize call.
        /// </summary>
        public async Task<TransactionResponse> VoidAsync(VoidRequest voidRequest)
        {
            PluginLogger.Log(LoggingLevel.Info, nameof(VoidAsync) + "()");
            PluginLogger.Log(LoggingLevel.Debug, "VoidRequest: " + voidRequest.ToString());
            try
            {
                PublishProgressUpdate("Processing void request");
                this.lastRequest = voidRequest;
                LastOriginalIds = voidRequest.OriginalIds;
                lastTransactinType = TransactionType.Void;

                var response = await this.eam.dal.ProcessDiscovery(voidRequest, LastOriginalIds, lastTransactinType);
                PublishProgressUpdate("Processing void response");
                TransactionResponseValidationService.ValidateTransactionResponse(response, TransactionType.Void, this, PluginLogger.GetLogHandle());
                return response;
            }
            catch (EngineException)
            {
                throw;
            }
            catch (Exception ex)
            {
                PluginLogger.Log(LoggingLevel.Error, "Error in void: " + ex);
                throw new EFTException(EFTException.EFTErrorCode.UnknownError, "Could not void the transaction", ex);
            }
        }

        /// <summary>
        /// Asks the terminal for the last transaction of the stored type. Validation uses the type
        /// reported in the response, not the stored type.
        /// </summary>
        public async Task<TransactionResponse> GetLastTransactionAsync()
        {
            PluginLogger.Log(LoggingLevel.Info, nameof(GetLastTransactionAsync) + "()");
            try
            {
                PublishProgressUpdate("Getting last transaction");
                await this.eam.Ping();
                var transactionResponse = await this.eam.dal.ProcessGetTransaction(lastTransactinType);
                TransactionResponseValidationService.ValidateTransactionResponse(transactionResponse, transactionResponse.TransactionType, this, PluginLogger.GetLogHandle());
                return transactionResponse;
            }
            catch (EngineException)
            {
                throw;
            }
            catch (Exception ex)
            {
                PluginLogger.Log(LoggingLevel.Error, "Error in GetLastTransaction: " + ex);
                throw new EFTException(EFTException.EFTErrorCode.UnknownError, "Could not get last transaction", ex);
            }
        }

        /// <summary>
        /// Fetches the same data as GetLastTransactionAsync but returns its ToString text without
        /// validating it.
        /// </summary>
        public async Task<string> GetLastRawTransactionDataAsync()
        {
            PluginLogger.Log(LoggingLevel.Info, nameof(GetLastRawTransactionDataAsync) + "()");
            try
            {
                PublishProgressUpdate("Getting last transaction");
                await this.eam.Ping();
                var transactionResponse = await this.eam.dal.ProcessGetTransaction(lastTransactinType);
                PluginLogger.Log(LoggingLevel.Debug, "TransactionResponse: " + transactionResponse.ToString());

                return transactionResponse.ToString();
            }
            catch (EngineException)
            {
                throw;
            }
            catch (Exception ex)
            {
                PluginLogger.Log(LoggingLevel.Error, "Error in GetLastRawTransaction: " + ex);
                throw new EFTException(EFTException.EFTErrorCode.UnknownError, "Could not get last raw transaction data", ex);
            }
        }

        /// <summary>
        /// Sends the cancel straight to the terminal layer with no Ping first.
        /// </summary>
        public async Task CancelAsync()
        {
            PluginLogger.Log(LoggingLevel.Info, nameof(CancelAsync) + "()");

            try
            {
                PublishProgressUpdate("Canceling");
                await eam.dal.Cancel();
            }
            catch (EngineException)
            {
                throw;
            }
            catch (Exception ex)
            {
                PluginLogger.Log(LoggingLevel.Error, "Error in Cancel: " + ex);
                throw new EFTException(EFTException.EFTErrorCode.UnknownError, "Could not cancel the transaction", ex);
            }
        }

        
        /// <summary>
        /// Passes the display text to the terminal and returns the captured signature as it comes;
        /// no progress update is raised.
        /// </summary>
        public async Task<Signature> SignatureCapture(string displayText)
        {
            PluginLogger.Log(LoggingLevel.Info, "Signature capture activated");
            try
            {
                return await this.eam.dal.SignatureCapture(displayText);
            }
            catch (EngineException)
            {
                throw;
            }
            catch (Exception ex)
            {
                PluginLogger.Log(LoggingLevel.Error, "Error in SignatureCapture: " + ex);
                throw new EFTException(EFTException.EFTErrorCode.UnknownError, "Could not capture signature", ex);
            }
        }

        /// <summary>
        /// Returns the key/value data that the terminal's discovery reports for the presented card.
        /// </summary>
        public async Task<Dictionary<string, string>> GetCardData()
        {
            PluginLogger.Log(LoggingLevel.Info, nameof(GetCardData) + "()");
            try
            {
                return await this.eam.dal.Discover();
            }
            catch (EngineException)
            {
                throw;
            }
            catch (Exception ex)
            {
                PluginLogger.Log(LoggingLevel.Error, "Error in GetCardData: " + ex);
                throw new EFTException(EFTException.EFTErrorCode.UnknownError, "Could not get card data", ex);
            }
        }

        /// <summary>
        /// The notification is only written to the debug log, and the result wraps the GetCardData
        /// dictionary in CardReadDetails.
        /// </summary>
        public async Task<CardReadDetails> GetCardDetails(Notification notification)
        {
            PluginLogger.Log(LoggingLevel.Info, nameof(GetCardDetails) + "()");
            PluginLogger.Log(LoggingLevel.Debug, string.Format("Notification: {0}", notification));
            try
            {
                var cardData = await GetCardData();
                return new CardReadDetails { KeyValuePairs = cardData };
            }
            catch (EngineException)
            {
                throw;
            }
            catch(Exception ex)
            {
                PluginLogger.Log(LoggingLevel.Error, "Error in GetCardDetails: " + ex);
                throw new EFTException(EFTException.EFTErrorCode.UnknownError, "Could not get card details", ex);
            }
        }

        /// <summary>
        /// Closes the day. It fails fast with EAException CannotStart when Ping returns false,
        /// closes the lane if IS_LANE_OPEN reads "1", runs end of day for the POS number from the
        /// EcrTerminalInterfaceWhickPos setting, and then reads the status again.
        /// </summary>
        public async Task<ReportResponse> ZReportAsync()
        {
            PluginLogger.Log(LoggingLevel.Info, "GetZReportAsync()");
            try
            {
                PublishProgressUpdate("Processing Z report");
                var pingResponse = await eam.Ping();
                if (!pingResponse)
                {
                    PluginLogger.Log(LoggingLevel.Error, "Error in ZReport. Could not communicate with the terminal");
                    throw new EAException(EAException.EAErrorCode.CannotStart, "Could not communicate with the terminal");
                }
                var status = await this.eam.dal.GetStatus();
                
                if ((status?.IS_LANE_OPEN).Equals("1"))
                {
                    await eam.dal.CloseLane();
                }
                var endOfDayReport = await eam.dal.EndofDayTransaction(this.eam.settingsService.GetValueInt(SettingType.EcrTerminalInterfaceWhickPos));
                status = await this.eam.dal.GetStatus();

                // The report is returned only when SHVA_STATUS equals the name of
                // ShvaStatus.UpdateCompletedSuccessfully, because an enum's ToString gives its
                // member name. Any other status is logged and raises CloseShiftFailed.
                if (status.SHVA_STATUS.Equals(ShvaStatus.UpdateCompletedSuccessfully.ToString()))
                {
                    return endOfDayReport;
                }
                PluginLogger.Log(LoggingLevel.Error, "SHVA STATUS: " + status.SHVA_STATUS);
                throw new EFTException(EFTException.EFTErrorCode.CloseShiftFailed, "Could not complete Z-report");
            }
            catch (EngineException)
            {
                throw;
            }
            catch (Exception ex)
            {
                PluginLogger.Log(LoggingLevel.Error, "Error in ZReport: " + ex);
                throw new EFTException(EFTException.EFTErrorCode.UnknownError, "Could not complete Z-report", ex);
            }
        }

        /// <summary>
        /// This method is not async, so the exception is thrown when the method is called rather
        /// than being carried in a returned task.
        /// </summary>
        public Task<ReportResponse> XReportAsync()
        {
            PluginLogger.Log(LoggingLevel.Info, "GetXReportAsync()");
            throw new EFTException(EFTException.EFTErrorCode.CommandNotSupported, "X report is not supported in Ixdara Israel");
        }

        /// <summary>
        /// Completes the stored request in one of three ways. First, UpdateTransactionRequest
        /// applies every verification to lastRequest. Then the first LocalTransactionType entry
        /// holding Regular, IsraCredit or Immediate authorizes at once with no installments, while
        /// Credit or Installments returns an installment response instead. A list with no such
        /// entry, for example one holding only an installment count and amounts, reaches the final
        /// authorize call with the collected details.
        /// </summary>
        public async Task<TransactionResponse> VerifyAsync(List<Verification> verifications, TransactionIdentification ids)
        {
            PluginLogger.Log(LoggingLevel.Info, nameof(VerifyAsync) + "()");
            
            try
            {
                // This runs before the loop so that lastRequest already carries the chosen
                // TenderType when it is sent. With no stored request, this step fails and reaches
                // the caller as EFTException UnknownError.
                Installments installments = UpdateTransactionRequest(verifications);
             
                foreach (var verification in verifications)
                {

                    if (verification.VerificationType == VerificationType.LocalTransactionType)
                    {
                        int value = VerificationService.ParseInt(verification.Value);
                        if( value == IxdaraCreditTerm.Regular || value == IxdaraCreditTerm.IsraCredit || value == IxdaraCreditTerm.Immediate)
                        {
                            PluginLogger.Log(LoggingLevel.Debug, "Regular transaction, no further information needed");
                            
                            TransactionResponse response = await eam.dal.ProcessAuthorize(lastRequest, LastOriginalIds, null, lastTransactinType);
                            TransactionResponseValidationService.ValidateTransactionResponse(response, lastTransactinType, this, PluginLogger.GetLogHandle());
                            return response;
                        }
                        else if(value == IxdaraCreditTerm.Credit || value == IxdaraCreditTerm.Installments)
                        {
                            PluginLogger.Log(LoggingLevel.Debug, "Installment transaction, further information needed ");
                            // The response is built from the stored request, this verification and
                            // the key value store. It is returned without an authorize call or
                            // validation.
                            return ResponseHandler.ProcessInstallmentResponse(lastRequest, verification, eam.dal.keyValueStoreService);
                        }
                    }
                }


                // This is reached only when no LocalTransactionType entry held a known term. The
                // installments object carries whichever count and amounts the list supplied.
                TransactionResponse authorizeResponse = await eam.dal.ProcessAuthorize(lastRequest, LastOriginalIds, installments, lastTransactinType);
                TransactionResponseValidationService.ValidateTransactionResponse(authorizeResponse, lastTransactinType, this, PluginLogger.GetLogHandle());
                return authorizeResponse;
            }
            catch (EngineException)
            {
                throw;
            }
            catch (Exception ex)
            {
                PluginLogger.Log(LoggingLevel.Error, "Error in Verify Async: " + ex.Message);
                throw new EFTException(EFTException.EFTErrorCode.UnknownError, "Could not complete the verification");
            }

        }

        /// <summary>
        /// Logs the message first, then raises ProgressUpdate only when a subscriber is attached.
        /// </summary>
        private void PublishProgressUpdate(string message)
        {
            PluginLogger.Log(LoggingLevel.Info, nameof(PublishProgressUpdate) + $"(): Message={message}");
            ProgressUpdate?.Invoke(message);
        }
        /// <summary>
        /// Each call returns a new GiftCard that shares this instance's EAManagement.
        /// </summary>
        public IGiftCardService GetGiftCardService()
        {
            return new GiftCard(eam);
        }
        /// <summary>
        /// Walks the list in order, so a later entry overrides an earlier one. LocalTransactionType
        /// sets TenderType to Cash, CreditPrivateLabels or Transfer for Regular, IsraCredit or
        /// Immediate, and leaves it unchanged for other values; NumberOfInstallments forces
        /// Installments. For example, Regular followed by NumberOfInstallments ends with TenderType
        /// Installments. Amount entries fill only FirstAmount and OtherAmount, and any field with
        /// no matching entry keeps the default of a new Installments.
        /// </summary>
        private Installments UpdateTransactionRequest(List<Verification> verifications)
        {
            PluginLogger.Log(LoggingLevel.Info, "Update request");
            Installments installmentDetails = new Installments();
            foreach (var verification in verifications)
            {
                if (verification.VerificationType == VerificationType.LocalTransactionType)
                {
                    int value = VerificationService.ParseInt(verification.Value);
                    if (value == IxdaraCreditTerm.Regular)
                        lastRequest.TenderType = TenderType.Cash;
                    else if (value == IxdaraCreditTerm.IsraCredit)
                        lastRequest.TenderType = TenderType.CreditPrivateLabels;
                    else if (value == IxdaraCreditTerm.Immediate)
                        lastRequest.TenderType = TenderType.Transfer;
                }
                else if (verification.VerificationType == VerificationType.NumberOfInstallments)
                {
                    installmentDetails.NumberOfInstallments = VerificationService.ParseInt(verification.Value);
                    lastRequest.TenderType = TenderType.Installments;
                }
                else if (verification.VerificationType == VerificationType.AmountFirstInstallment)
                {
                    installmentDetails.FirstAmount = VerificationService.ParseDecimal(verification.Value);
                }
                else if (verification.VerificationType == VerificationType.AmountAccumulatingInstallments)
                {
                    installmentDetails.OtherAmount = VerificationService.ParseDecimal(verification.Value);
                }
            }
            PluginLogger.Log(LoggingLevel.Debug, "Updated Request: " + lastRequest.ToString());
            PluginLogger.Log(LoggingLevel.Debug, "Installments: " + installmentDetails.ToString());
            return installmentDetails;
        }
    }
}
