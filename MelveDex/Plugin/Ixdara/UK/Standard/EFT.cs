/*
 * Connects the point-of-sale host to a card terminal reached through the external accessory
 * manager, and exposes it through the domain's payment, report, session and verification
 * interfaces. Purchases and refunds send one request and then hand over to PollStatus. PollStatus
 * reads terminal statuses, answers routine prompts itself and gathers receipts. It returns early
 * when the terminal needs a signature, voice referral or printing decision; the host answers
 * through VerifyAsync, which sends a continue action and resumes polling. Receipts and reports are
 * fetched by GetReceiptOrReport. SessionType and TransactionId carry state between these calls.
 */
using System;
using System.Threading.Tasks;
using MelveDex.Core;
using MelveDex.Domain;
using MelveDex.Domain.EFT;
using MelveDex.Domain.ExternalAccessoryManagement;
using MelveDex.Plugin.Ixdara.UK.Standard.Communication;
using MelveDex.Plugin.Ixdara.UK.Standard.Communication.Constants;

namespace MelveDex.Plugin.Ixdara.UK.Standard
{
    public class EFT : IPED, IReport, ISession, ISignatureVerification, IVoiceAuthentication, IVerification
    {
        /// <summary>
        /// Every exchange with the terminal goes through this instance's dal, and settings are read
        /// through its settings service.
        /// </summary>
        private readonly EAManagement eam;
        private readonly PrinterService printerService;
        /// <summary>
        /// Written as an out argument of ResponseHandler.ProcessReceipt inside GetReceiptOrReport.
        /// GetLastTransactionAsync reads it and clears it in its finally block.
        /// </summary>
        private string TransactionId;
        /// <summary>
        /// Set by PurchaseAsync and RefundAsync before polling, and reset to None by
        /// FinishSessionAsync. PollStatus passes it to response processing and validation, so a
        /// verification that resumes a purchase is still finished as a purchase.
        /// </summary>
        private TransactionType SessionType;

        /// <summary>
        /// The capability flags tell the host what to collect itself and what the terminal handles.
        /// Cashback and tips are entered on the terminal, refunds are standalone only, voids are
        /// handled as refunds, and receipts come back inside the transaction response.
        /// </summary>
        public bool IsCashbackFromPOS => false;

        public bool IsCashbackOnTerminal => true;

        public bool IsTipFromPOS => false;

        public bool IsTipOnTerminal => true;

        public bool IsSurchargeFromPOS => false;

        public bool IsTaxFromPOS => false;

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

        public bool IsVoidHandledAsRefund => true;

        public bool IsForceFlagPossible => false;

        public bool IsInstallmentFromPOS => false;

        public bool IsInstallmentFromPED => false;

        /// <summary>
        /// Raised by PublishProgressUpdate with the terminal's progress messages while statuses are
        /// polled.
        /// </summary>
        public event EFTProgressUpdate ProgressUpdate;
        public EFT(IEAManagement eaManagement)
        {
            // The class uses members of the concrete EAManagement, such as dal, settingsService
            // and keyValueStoreService. Any other implementation, and null (for which the is-test
            // is false), raises EAException.
            if (eaManagement is EAManagement)
            {
                // get external accessory management instance
                this.eam = eaManagement as EAManagement;

                // create printer service
                this.printerService = new PrinterService(this.eam);
            }
            else
            {
                throw new Domain.ExternalAccessoryManagement.EAException(Domain.ExternalAccessoryManagement.EAException.EAErrorCode.GeneralError, "Unknown EA management");
            }
        }

        /// <summary>
        /// Pairs the device and then opens a fresh connection, in that order. Any exception is
        /// logged and reported as SessionResponse.Failure rather than thrown.
        /// </summary>
        public async Task<SessionResponse> StartSessionAsync(string transactionId)
        {
            PluginLogger.Log(LoggingLevel.Information, $"{nameof(StartSessionAsync)}()");

            try
            {
                await eam.PairDeviceAsync();
                await eam.NewConnect();

                return SessionResponse.Success;
            }
            catch (EngineException ex)
            {
                PluginLogger.Log(LoggingLevel.Error, $"StartSession Error: {ex.Message}");
                return SessionResponse.Failure;
            }
            catch (Exception ex)
            {
                PluginLogger.Log(LoggingLevel.Error, $"StartSession Error: {ex.Message}");
                return SessionResponse.Failure;
            }
        }

        /// <summary>
        /// Closes the connection and clears SessionType. Errors are logged and reported as
        /// SessionResponse.Error, not Failure, so a host checking only for Failure will not see
        /// them.
        /// </summary>
        public async Task<SessionResponse> FinishSessionAsync()
        {
            PluginLogger.Log(LoggingLevel.Information, $"{nameof(FinishSessionAsync)}()");

            try
            {
                await eam.Close();
                SessionType = TransactionType.None;

                return await Task.Run(() => SessionResponse.Success);
            }
            catch (EngineException ex)
            {
                PluginLogger.Log(LoggingLevel.Error, $"FinishSession Error: {ex.Message}");
                return await Task.Run(() => SessionResponse.Error);
            }
            catch (Exception ex)
            {
                PluginLogger.Log(LoggingLevel.Error, $"FinishSession Error: {ex.Message}");
                return await Task.Run(() => SessionResponse.Error);
            }
        }

        /// <summary>
        /// Pings the terminal, records Purchase as the session type, and sends a request built with
        /// the CustomerReceiptLimit setting. It then returns whatever PollStatus yields: either the
        /// final result or a verification request the host must answer through VerifyAsync.
        /// </summary>
        public async Task<TransactionResponse> PurchaseAsync(PurchaseRequest purchaseRequest)
        {
            PluginLogger.Log(LoggingLevel.Information, $"{nameof(PurchaseAsync)}()");
            PluginLogger.Log(LoggingLevel.Request, purchaseRequest.ToString());

            try
            {
                await eam.Ping();
                SessionType = TransactionType.Purchase;

                string request = RequestHandler.CreatePurchaseRequest(
                    purchaseRequest,
                    eam.GetSettingsService().GetValueInt(Domain.ExternalAccessoryManagement.SettingType.CustomerReceiptLimit));

                await eam.dal.Send(request);
                return await PollStatus();
            }
            catch (EngineException ex)
            {
                // Some EngineExceptions are recognised by ResponseHandler.IsInactive; for these
                // the connection status is marked Inactive so listeners are notified. Every
                // EngineException is then rethrown unchanged.
                if (ResponseHandler.IsInactive(ex))
                {
                    eam.UpdateConnectionStatusAndNotifyIfChanged(ConnectionStatus.Inactive);
                }
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure is logged and wrapped as a GeneralError EFTException that
                // keeps the original as its inner exception.
                PluginLogger.Log(LoggingLevel.Error, $"Purchase Error: {ex.Message}");
                throw new EFTException(EFTException.EFTErrorCode.GeneralError, "Could not complete the purchase", ex);
            }
        }

        /// <summary>
        /// Works like PurchaseAsync, but records Refund as the session type so that the final
        /// response is processed and validated as a refund.
        /// </summary>
        public async Task<TransactionResponse> RefundAsync(RefundRequest refundRequest)
        {
            PluginLogger.Log(LoggingLevel.Information, $"{nameof(RefundAsync)}()");
            PluginLogger.Log(LoggingLevel.Request, refundRequest.ToString());

            try
            {
                await eam.Ping();
                SessionType = TransactionType.Refund;

                string request = RequestHandler.CreateRefundRequest(
                    refundRequest,
                    eam.GetSettingsService().GetValueInt(Domain.ExternalAccessoryManagement.SettingType.CustomerReceiptLimit));

                await eam.dal.Send(request);
                return await PollStatus();
            }

            catch (EngineException ex)
            {
                if (ResponseHandler.IsInactive(ex))
                {
                    eam.UpdateConnectionStatusAndNotifyIfChanged(ConnectionStatus.Inactive);
                }
                throw;
            }
            catch (Exception ex)
            {
                PluginLogger.Log(LoggingLevel.Error, $"Refund Error: {ex.Message}");
                throw new EFTException(EFTException.EFTErrorCode.GeneralError, "Could not complete the refund", ex);
            }
        }

        /// <summary>
        /// Always throws RequestedFunctionNotSupported. The class advertises IsVoidHandledAsRefund,
        /// so reversals go through RefundAsync.
        /// </summary>
        public Task<TransactionResponse> VoidAsync(VoidRequest voidRequest)
        {
            PluginLogger.Log(LoggingLevel.Information, $"{nameof(VoidAsync)}()");
            PluginLogger.Log(LoggingLevel.Warning, "Void is not supported in this plugin");
            throw new EFTException(EFTException.EFTErrorCode.RequestedFunctionNotSupported, "Void is not supported by Ixdara UK, contact Ixdara for further information");
        }

        /// <summary>
        /// Requests the last transaction and checks the reply for an error. It then fetches the
        /// customer receipt and the merchant receipt, pausing ReceiptWaitingTimeMs between the two
        /// fetches, and builds the response from them.
        /// </summary>
        public async Task<TransactionResponse> GetLastTransactionAsync()
        {
            PluginLogger.Log(LoggingLevel.Information, $"{nameof(GetLastTransactionAsync)}()");
            try
            {
                await eam.Ping();
                await eam.dal.Send(RequestHandler.CreateGetLastTransactionRequest());

                string response = await eam.dal.Receive();
                ResponseHandler.CheckResponseForError(response);

                // The cast holds because GetReceiptOrReport only stores a Receipt when it sees a
                // receipt status. Parsing that receipt also writes the TransactionId field used
                // below.
                var customerReceipt = (Receipt)await GetReceiptOrReport(ReceiptType.Customer);
                // needed to give ECR time to cache the last transaction data without
                // reseting the communication
                await Task.Delay(eam.settingsService.GetValueInt(Domain.ExternalAccessoryManagement.SettingType.ReceiptWaitingTimeMs));
                // Parsing the merchant receipt writes TransactionId again, so the id from the
                // later receipt wins.
                var merchantReceipt = (Receipt)await GetReceiptOrReport(ReceiptType.Merchant);

                // TransactionType.None is passed because no session type applies here. Validation
                // then uses the type parsed from the terminal's reply.
                TransactionResponse lastTransactionResponse = ResponseHandler.ProcessTransactionResponse(response, TransactionId, merchantReceipt, customerReceipt, TransactionType.None);
                TransactionResponseValidationService.ValidateTransactionResponse(lastTransactionResponse, lastTransactionResponse.TransactionType, this, PluginLogger.GetLogHandle());
                return lastTransactionResponse;
            }
            catch (EngineException ex)
            {
                if (ResponseHandler.IsInactive(ex))
                {
                    eam.UpdateConnectionStatusAndNotifyIfChanged(ConnectionStatus.Inactive);
                }
                throw;
            }
            catch (Exception ex)
            {
                PluginLogger.Log(LoggingLevel.Error, $"GetLastTransactionRaw Error: {ex.Message}");
                throw new EFTException(EFTException.EFTErrorCode.GeneralError, "Could not get last transaction", ex);
            }
            finally
            {
                // Runs on success and on failure alike. This stops a stale id from reaching a
                // later lookup, and the connection is closed in either case.
                TransactionId = string.Empty;
                await eam.Close();
            }
        }

        /// <summary>
        /// Sends the same request as GetLastTransactionAsync, but returns the terminal's reply
        /// unparsed once it passes the error check. No receipts are fetched, and the connection is
        /// closed in every case.
        /// </summary>
        public async Task<string> GetLastRawTransactionDataAsync()
        {
            PluginLogger.Log(LoggingLevel.Information, $"{nameof(GetLastRawTransactionDataAsync)}()");

            try
            {
                await eam.Ping();
                await eam.dal.Send(RequestHandler.CreateGetLastTransactionRequest());

                string response = await eam.dal.Receive();
                ResponseHandler.CheckResponseForError(response);

                return response;
            }
            catch (EngineException ex)
            {
                if (ResponseHandler.IsInactive(ex))
                {
                    eam.UpdateConnectionStatusAndNotifyIfChanged(ConnectionStatus.Inactive);
                }
                throw;
            }
            catch (Exception ex)
            {
                PluginLogger.Log(LoggingLevel.Error, $"GetTransactionRaw Error: {ex.Message}");
                throw new EFTException(EFTException.EFTErrorCode.GeneralError, "Could not get last raw transaction data", ex);
            }
            finally
            {
                await eam.Close();
            }
        }

        /// <summary>
        /// Pings the terminal and fetches the X report. GetReceiptOrReport yields null when polling
        /// stops at Ready before any report arrives, which can happen only with
        /// HostWillHandleReceipts set; in that case an empty ReportResponse is returned.
        /// </summary>
        public async Task<ReportResponse> XReportAsync()
        {
            PluginLogger.Log(LoggingLevel.Information, "GetXReportAsync()");

            try
            {
                await eam.Ping();
                var receipt = (ReportResponse)await GetReceiptOrReport(ReceiptType.Xreport);

                return receipt ?? new ReportResponse();
            }
            catch (EngineException)
            {
                // EngineExceptions pass through unchanged here, without the connection-status
                // update that the transaction methods perform.
                throw;
            }
            catch (Exception ex)
            {
                PluginLogger.Log(LoggingLevel.Error, $"XReport Error: {ex.Message}");
                throw new EFTException(EFTException.EFTErrorCode.GeneralError, "Could not complete X-report");
            }
            finally
            {
                await eam.Close();
            }
        }

        /// <summary>
        /// Clears the terminal's offline transactions first and checks that reply. It waits
        /// ReceiptWaitingTimeMs and only then fetches the Z report.
        /// </summary>
        public async Task<ReportResponse> ZReportAsync()
        {
            PluginLogger.Log(LoggingLevel.Information, "GetZReportAsync()");

            try
            {
                await eam.Ping();
                // send the request to clear the offline transactions
                await eam.dal.Send(RequestHandler.CreateClearOfflineTransactionsRequest());
                // An error reply throws here, so no Z report is requested once the clearing step
                // fails.
                ResponseHandler.CheckResponseForError(await eam.dal.Receive());

                // needed to give ECR time to cache the last transaction data without
                // reseting the communication
                await Task.Delay(eam.settingsService.GetValueInt(Domain.ExternalAccessoryManagement.SettingType.ReceiptWaitingTimeMs));

                // finally print the Z-report
                var receipt = (ReportResponse)await GetReceiptOrReport(ReceiptType.Zreport);

                // As in XReportAsync, a null result becomes an empty ReportResponse.
                return receipt ?? new ReportResponse();
            }
            catch (EngineException)
            {
                throw;
            }
            catch (Exception ex)
            {
                PluginLogger.Log(LoggingLevel.Error, $"ZReport Error: {ex.Message}");
                throw new EFTException(EFTException.EFTErrorCode.GeneralError, "Could not complete Z-report");
            }
            finally
            {
                await eam.Close();
            }
        }

        /// <summary>
        /// Resumes a transaction that stopped at VerifySignature. It connects again, sends an
        /// authorised or rejected continue action, and polls. The result can be the final response
        /// or yet another verification request.
        /// </summary>
        public async Task<TransactionResponse> VerifySignatureAsync(bool signatureConfirmation)
        {
            PluginLogger.Log(LoggingLevel.Information, $"{nameof(VerifySignatureAsync)}()");

            try
            {
                await eam.Connect();
                ActionIds actionId = signatureConfirmation ? ActionIds.SignatureBankAuthorised : ActionIds.SignatureBankRejected;
                await eam.dal.Send(RequestHandler.CreateContinueTransactionRequest(actionId));

                return await PollStatus();
            }
            catch (EngineException ex)
            {
                if (ResponseHandler.IsInactive(ex))
                {
                    eam.UpdateConnectionStatusAndNotifyIfChanged(ConnectionStatus.Inactive);
                }
                throw;
            }
            catch (Exception ex)
            {
                PluginLogger.Log(LoggingLevel.Error, $"Signature verification Error: {ex.Message}");
                throw new EFTException(EFTException.EFTErrorCode.GeneralError, "Could not verify the signature");
            }
        }

        /// <summary>
        /// An empty or null number rejects the referral on the terminal. A number of 2 to 9
        /// characters, all letters or digits, authorises it. Any other number is not sent at all: a
        /// new voice verification response is returned so the host can ask again. For example,
        /// "A1234" is sent, while "1" and "AB-12" are refused locally.
        /// </summary>
        public async Task<TransactionResponse> ConfirmVoiceAuthenticationAsync(string authorisationNumber)
        {
            PluginLogger.Log(LoggingLevel.Information, $"{nameof(ConfirmVoiceAuthenticationAsync)}()");

            try
            {
                await eam.Connect();
                if (string.IsNullOrEmpty(authorisationNumber))
                {
                    await eam.dal.Send(RequestHandler.CreateContinueTransactionRequest(ActionIds.VoiceReferralRejected, authorisationNumber));
                    return await PollStatus();
                }

                if (authorisationNumber.Length < 2 || authorisationNumber.Length > 9)
                {
                    return ResponseHandler.CreateVoiceVerificationResponse(string.Empty, authorisationNumber, eam.keyValueStoreService);
                }

                // char.IsLetterOrDigit accepts Unicode letters and digits as well as ASCII ones.
                foreach (char character in authorisationNumber)
                {
                    if (!char.IsLetterOrDigit(character))
                    {
                        return ResponseHandler.CreateVoiceVerificationResponse(string.Empty, authorisationNumber, eam.keyValueStoreService);
                    }
                }

                await eam.dal.Send(RequestHandler.CreateContinueTransactionRequest(ActionIds.VoiceReferralAuthorised, authorisationNumber));
                return await PollStatus();
            }
            catch (EngineException ex)
            {
                if (ResponseHandler.IsInactive(ex))
                {
                    eam.UpdateConnectionStatusAndNotifyIfChanged(ConnectionStatus.Inactive);
                }
                throw;
            }
            catch (Exception ex)
            {
                PluginLogger.Log(LoggingLevel.Error, $"Voice verification Error: {ex.Message}");
                throw new EFTException(EFTException.EFTErrorCode.GeneralError, "Could not complete voice authentication");
            }
        }
        /// <summary>
        /// For AccountCustomerReceiptRequired, it tells the terminal whether the receipt was
        /// printed. Every other type, here OutOfPaperConfirmation, sends Reprint and ignores
        /// printConfirm. Polling then resumes in both cases.
        /// </summary>
        private async Task<TransactionResponse> VerifyReceiptPrintingAsync(bool printConfirm, VerificationType verificationType)
        {
            PluginLogger.Log(LoggingLevel.Information, $"{nameof(VerifyReceiptPrintingAsync)}()");

            try
            {
                await eam.Connect();

                if (verificationType == VerificationType.AccountCustomerReceiptRequired)
                {
                    ActionIds actionId = printConfirm ? ActionIds.ReceiptPrinted : ActionIds.ReceiptNotPrinted;
                    await eam.dal.Send(RequestHandler.CreateContinueTransactionRequest(actionId));
                    return await PollStatus();
                }

                await eam.dal.Send(RequestHandler.CreateContinueTransactionRequest(ActionIds.Reprint));
                return await PollStatus();
            }
            catch (EngineException ex)
            {
                if (ResponseHandler.IsInactive(ex))
                {
                    eam.UpdateConnectionStatusAndNotifyIfChanged(ConnectionStatus.Inactive);
                }
                throw;
            }
            catch (Exception ex)
            {
                PluginLogger.Log(LoggingLevel.Error, $"Verify Receipt Printing Error: {ex.Message}");
                throw new EFTException(EFTException.EFTErrorCode.GeneralError, "Could not complete the verification");
            }
        }

        /// <summary>
        /// Handles the verifications in list order, each one resuming the transaction. Each result
        /// replaces the previous one and only the last is returned; an empty list returns null. An
        /// unsupported type stops the loop at that item, and the exception is handled by the
        /// catches below.
        /// </summary>
        public async Task<TransactionResponse> VerifyAsync(System.Collections.Generic.List<Verification> verifications, TransactionIdentification ids)
        {
            PluginLogger.Log(LoggingLevel.Information, $"{nameof(VerifyAsync)}()");

            TransactionResponse transactionResponse = null;
            try
            {
                foreach (Verification verification in verifications)
                {
                    if (verification.VerificationType == VerificationType.SignatureConfirmation)
                    {
                        transactionResponse = await VerifySignatureAsync(VerificationService.ParseBoolean(verification.Value));
                    }
                    else if (verification.VerificationType == VerificationType.VoiceReferralConfirmation)
                    {
                        // Value is passed as its string form. A null Value throws here and ends up
                        // wrapped as a GeneralError.
                        transactionResponse = await ConfirmVoiceAuthenticationAsync(verification.Value.ToString());
                    }
                    else if (verification.VerificationType == VerificationType.AccountCustomerReceiptRequired)
                    {
                        transactionResponse = await VerifyReceiptPrintingAsync(VerificationService.ParseBoolean(verification.Value),
                                                                              VerificationType.AccountCustomerReceiptRequired);
                    }
                    else if (verification.VerificationType == VerificationType.OutOfPaperConfirmation)
                    {
                        transactionResponse = await VerifyReceiptPrintingAsync(VerificationService.ParseBoolean(verification.Value),
                                                                              VerificationType.OutOfPaperConfirmation);
                    }
                    else
                    {
                        throw new EFTException(EFTException.EFTErrorCode.RequestedFunctionNotSupported, $"VerificationType: {verification.VerificationType} is not supported in Ixdara UK");
                    }
                }

                return transactionResponse;
            }
            catch (EngineException ex)
            {
                if (ResponseHandler.IsInactive(ex))
                {
                    eam.UpdateConnectionStatusAndNotifyIfChanged(ConnectionStatus.Inactive);
                }
                throw;
            }
            catch (Exception ex)
            {
                PluginLogger.Log(LoggingLevel.Error, $"Verification Error: {ex.Message}");
                throw new EFTException(EFTException.EFTErrorCode.GeneralError, "Could not complete the verification");
            }
        }

        /// <summary>
        /// Maps the requested type to the status that ends polling: Merchant to MerchantReceipt,
        /// Customer to CustomerReceipt, and every other type to ReportReceipt. It then connects,
        /// sends the receipt request, and polls until that status arrives. Any receipt or report
        /// seen on the way is parsed, and the last one parsed is returned as a Receipt, a report
        /// object, or null.
        /// </summary>
        private async Task<object> GetReceiptOrReport(ReceiptType type)
        {
            object receipt = null;
            StatusCodes code = StatusCodes.Unknown;
            StatusCodes stop = StatusCodes.Unknown;

            switch (type)
            {
                case ReceiptType.Merchant:
                    stop = StatusCodes.MerchantReceipt;
                    break;
                case ReceiptType.Customer:
                    stop = StatusCodes.CustomerReceipt;
                    break;
                default:
                    stop = StatusCodes.ReportReceipt;
                    break;
            }

            await eam.Connect();
            await eam.dal.Send(RequestHandler.CreateGetReceiptRequest(type));

            while (code != stop)
            {
                string response = await eam.dal.GetStatus();
                code = ResponseHandler.ParseStatusCode(response, out string progressMessage);
                PublishProgressUpdate(progressMessage);

                if (code == StatusCodes.MerchantReceipt || code == StatusCodes.CustomerReceipt)
                {
                    // The out argument writes the TransactionId field directly, which is how
                    // GetLastTransactionAsync learns the id.
                    receipt = ResponseHandler.ProcessReceipt(type, response, eam.settingsService.GetValueInt(Domain.ExternalAccessoryManagement.SettingType.LineWidth), out TransactionId);
                }

                if (code == StatusCodes.ReportReceipt)
                {
                    receipt = ResponseHandler.ProcessReportResponse(type, response, eam.settingsService.GetValueInt(Domain.ExternalAccessoryManagement.SettingType.LineWidth));
                }

                // With HostWillHandleReceipts set, a Ready status ends the loop even before the
                // awaited status, and receipt may still be null.
                if (code == StatusCodes.Ready && eam.settingsService.GetValueBool(Domain.ExternalAccessoryManagement.SettingType.HostWillHandleReceipts))
                {
                    break;// no receipts at Ready, must use HostWillHandleReceipt=True
                }
            }

            // Reads the reply to the receipt request after polling ends; the returned value is not
            // used.
            await eam.dal.Receive();
            return receipt;
        }

        /// <summary>
        /// The first status read only checks for CustomerReceiptRequired, and its progress message
        /// is not published. The loop then polls until Ready. It answers continue and
        /// server-reconnect prompts itself, keeps the receipts, and returns early for paper,
        /// receipt, signature and voice decisions. Once Ready arrives, Receive supplies the result,
        /// which is combined with the receipts, the transaction id and SessionType and then
        /// validated.
        /// </summary>
        private async Task<TransactionResponse> PollStatus()
        {
            PluginLogger.Log(LoggingLevel.Information, "PollStatus");
            string response = await eam.dal.GetStatus();
            string serverResponse = string.Empty;
            string previousStatus = string.Empty;
            string progressMessage = string.Empty;
            StatusCodes statusCode = StatusCodes.Unknown;
            // Empty receipts stand in when the terminal sends none before Ready.
            Receipt customerReceipt = new Receipt(ReceiptType.Customer);
            Receipt merchantReceipt = new Receipt(ReceiptType.Merchant);
            string transactionId = "";

            var code = ResponseHandler.ParseStatusCode(response, out progressMessage);

            if (code == StatusCodes.CustomerReceiptRequired && eam.settingsService.GetValueBool(Domain.ExternalAccessoryManagement.SettingType.HostWillHandleReceipts))
            {
                return ResponseHandler.CreateVerifyReceiptResponse();
            }

            do
            {
                serverResponse = await eam.dal.GetStatus();
                statusCode = ResponseHandler.ParseStatusCode(serverResponse, out progressMessage);

                // Progress is published only when the raw status text changes. The same status
                // polled three times in a row gives one update.
                if (!serverResponse.Equals(previousStatus))
                {
                    previousStatus = serverResponse;
                    PublishProgressUpdate(progressMessage);
                }

                switch (statusCode)
                {
                    case StatusCodes.ContinueRequired:
                        await eam.dal.Send(RequestHandler.CreateContinueTransactionRequest(ActionIds.ContinueTransaction));
                        break;

                    case StatusCodes.ServerConnectionFailed:
                        await eam.dal.Send(RequestHandler.CreateContinueTransactionRequest(ActionIds.ReconnectToServer));
                        break;

                    case StatusCodes.CustomerReceipt:
                        customerReceipt = ResponseHandler.ProcessReceipt(ReceiptType.Customer, serverResponse, eam.settingsService.GetValueInt(Domain.ExternalAccessoryManagement.SettingType.LineWidth), out transactionId);
                        break;

                    case StatusCodes.MerchantReceipt:
                        merchantReceipt = ResponseHandler.ProcessReceipt(ReceiptType.Merchant, serverResponse, eam.settingsService.GetValueInt(Domain.ExternalAccessoryManagement.SettingType.LineWidth), out transactionId);
                        break;

                    case StatusCodes.OutOfPaperConfirmationRequired:
                        return ResponseHandler.CreateVerifyPrinterRefillResponse();

                    case StatusCodes.CustomerReceiptRequired:
                        return ResponseHandler.CreateVerifyReceiptResponse();

                    case StatusCodes.VerifySignature:
                        // Carries the merchant receipt parsed so far, which is still the empty one
                        // if none has arrived.
                        return ResponseHandler.CreateSignatureVerificationResponse(merchantReceipt);

                    case StatusCodes.VoiceReferral:
                        return ResponseHandler.CreateVoiceVerificationResponse(serverResponse, string.Empty, eam.keyValueStoreService);

                    case StatusCodes.AuthReceived:
                        // The reply read here is discarded, and polling continues until Ready.
                        await eam.dal.Receive();
                        break;
                }
            }
            while (statusCode != StatusCodes.Ready);

            var finalResponse = ResponseHandler.ProcessTransactionResponse(await eam.dal.Receive(), transactionId, merchantReceipt, customerReceipt, SessionType);
            TransactionResponseValidationService.ValidateTransactionResponse(finalResponse, SessionType, this, PluginLogger.GetLogHandle());
            return finalResponse;
        }

        /// <summary>
        /// Null or empty messages are dropped, and nothing is raised when no handler is attached.
        /// </summary>
        private void PublishProgressUpdate(string message)
        {
            if (!String.IsNullOrEmpty(message))
            {
                ProgressUpdate?.Invoke(message);
            }
        }
    }
}
