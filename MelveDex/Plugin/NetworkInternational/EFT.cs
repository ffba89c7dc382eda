/*
 * Drives a payment terminal for the engine: each operation builds a request string with
 * RequestHandler, exchanges it over eam.DAL and turns the reply into engine objects with
 * ResponseHandler. Public operations check connection status, connect, send, and close the link in
 * a finally block. Purchase, refund, void and the verification updates then enter PollPEDStatus,
 * which requests status until a last message arrives and answers terminal prompts through
 * UpdateTransaction, which in turn polls again. The cancelRequest field links CancelAsync to that
 * loop. Engine exceptions mostly pass through unchanged, while other exceptions are logged and
 * wrapped in an EFTException with the General code.
 */
using MelveDex.Core;
using MelveDex.Domain;
using MelveDex.Domain.EFT;
using MelveDex.Domain.ExternalAccessoryManagement;
using MelveDex.Plugin.NetworkInternational.Communication.Model;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MelveDex.Plugin.NetworkInternational
{
    /// <summary>
    /// Implements the engine's EFT interfaces over a single EAManagement; instances hold the
    /// cancelRequest flag, so calls that poll on one instance share it.
    /// </summary>
    public class EFT : IEFT, IPayFeatureFlag, IPED, IReport, ISignatureVerification, IVerification, ICancel, ICardVerification, IGetTransaction, IQR
    {
        /// <summary>
        /// Supplies the connection checks, the DAL used for every send and close, the local store
        /// of the last transaction id and the settings read for the API version.
        /// </summary>
        private readonly EAManagement eam;
        /// <summary>
        /// Set by CancelAsync while a link is open, read and cleared by PollPEDStatus, and reset at
        /// the start of most operations so a stale cancel cannot abort a new one.
        /// </summary>
        private bool cancelRequest;

        /// <summary>
        /// Fixed capability answers: cashback and tip are entered on the terminal rather than sent
        /// from the POS, refunds must be referenced, any transaction can be voided and the receipt
        /// comes back in the response.
        /// </summary>
        public bool IsCashbackFromPOS { get => false; }
        public bool IsCashbackOnTerminal { get => true; }
        public bool IsTipFromPOS { get => false; }
        public bool IsTipOnTerminal { get => true; }
        public bool IsSurchargeFromPOS { get => false; }
        public bool IsTaxFromPOS { get => false; }
        public bool IsManualEntryFromPOS { get => false; }
        public bool IsMOTOFromPOS { get => false; }
        public bool IsTokenInResponse { get => false; }
        public bool IsTokenEFT { get => false; }
        public bool IsReferencedRefund { get => true; }
        public bool IsStandaloneRefund { get => false; }
        public bool IsProductLevelBlocking { get => false; }
        public bool IsVoidAny { get => true; }
        public bool IsVoucher { get => false; }
        public bool IsReceiptInResponse { get => true; }
        public bool IsVoidHandledAsRefund { get => false; }
        public bool IsForceFlagPossible { get => false; }
        public bool IsInstallmentFromPOS { get => false; }
        public bool IsInstallmentFromPED { get => false; }

        /// <summary>
        /// Raised by PublishProgressUpdate with the display text of each status polled during a
        /// transaction.
        /// </summary>
        public event EFTProgressUpdate ProgressUpdate;

        public EFT(EAManagement eam)
        {
            this.eam = eam;
            cancelRequest = false;
        }

        /// <summary>
        /// Sends the purchase, then either answers an Alipay barcode prompt or polls the terminal
        /// until it finishes; the Alipay return skips the validation step that the polling path
        /// applies.
        /// </summary>
        public async Task<TransactionResponse> PurchaseAsync(PurchaseRequest purchaseRequest)
        {
            PluginLogger.Log(LoggingLevel.Info, "PurchaseAsync()");

            await eam.GetConnectionStatusAsync();

            // Cleared after the status check so a cancel left over from an earlier call does not
            // cancel this purchase on the first pass of the polling loop.
            cancelRequest = false;

            PluginLogger.Log(LoggingLevel.Debug, "PurchaseRequest: " + purchaseRequest.ToString());
            try
            {
                await eam.ConnectAsync();
                string request = RequestHandler.CreatePurchaseRequest(purchaseRequest);
                string response = await eam.DAL.SendAndReceive(request);

                // For Alipay, the barcode is scanned by the terminal when scanPED is set,
                // otherwise the POS QR code is sent; with no scanPED and an empty QRCode the
                // purchase falls through to ordinary polling.
                if (purchaseRequest.TenderType == TenderType.AlipayPayWallet)
                {
                    if (eam.scanPED)
                    {
                        return await UpdateTransaction("alipaybarcode", "SCAN_PED");
                    }
                    else
                    {
                        if (!string.IsNullOrEmpty(purchaseRequest.QRCode))
                        {
                            return await UpdateTransaction("alipaybarcode", purchaseRequest.QRCode);
                        }
                    }
                }
                // No request object is passed, so any refundapprovalcode or originalsourceid
                // prompt during polling is answered with an empty string.
                var res = await PollPEDStatus(response);

                TransactionResponseValidationService.ValidateTransactionResponse(res, TransactionType.Purchase,this, PluginLogger.GetLogHandle());

                return res;
            } catch (EngineException)
            {
                // While connected, a cancel for the in-flight terminal transaction is sent directly,
                // as refund and void do, before the engine error is rethrown.
                if (eam.DAL.Connected)
                    await eam.DAL.SendAndReceive(RequestHandler.CreateCancelRequest());
                else
                    await CancelAsync();
                throw;
            }
            catch (Exception e)
            {
                PluginLogger.Log(LoggingLevel.Error, "Error in purchase: " + e.Message);
                // The inner exception is kept, so the cause stays visible to callers that unwrap
                // it.
                throw new EFTException(EFTException.EFTErrorCode.General, "Could not complete the purchase", e);
            } finally
            {
                // Runs on success and on both failure paths, so the link is closed even after a
                // cancel was sent from the catch block.
                await eam.DAL.CloseAsync();
            }
        }

        /// <summary>
        /// Same send-and-poll sequence as purchase, preceded by a check that the total amount is
        /// present.
        /// </summary>
        public async Task<TransactionResponse> RefundAsync(RefundRequest refundRequest)
        {
            PluginLogger.Log(LoggingLevel.Info, "RefundAsync()");
            PluginLogger.Log(LoggingLevel.Debug, "RefundRequest: " + refundRequest.ToString());
            cancelRequest = false;

            // Runs before the connection status check and before connecting, so the amount check
            // touches no link.
            AmountService.ValidateIsMissing(ParamName.Amount, refundRequest.AmountBreakdown.TotalAmount);

            await eam.GetConnectionStatusAsync();
            cancelRequest = false;

            try
            {
                await eam.ConnectAsync();

                string request = RequestHandler.CreateRefundRequest(refundRequest);
                string response = await eam.DAL.SendAndReceive(request);

                // As in purchase, no request is passed, so the original id prompts are answered
                // with an empty string.
                var res = await PollPEDStatus(response);
                TransactionResponseValidationService.ValidateTransactionResponse(res, TransactionType.Refund, this, PluginLogger.GetLogHandle());

                return res;
            }
            catch (EngineException)
            {
                // Sends the cancel on the current link without checking Connected, unlike
                // purchase, which falls back to CancelAsync when disconnected.
                await eam.DAL.SendAndReceive(RequestHandler.CreateCancelRequest());
                throw;
            }
            catch (Exception e)
            {
                PluginLogger.Log(LoggingLevel.Error, "Error in refund: " + e.Message);
                throw new EFTException(EFTException.EFTErrorCode.General, "Could not complete the refund", e);
            } finally
            {
                await eam.DAL.CloseAsync();
            }
        }

        /// <summary>
        /// Sends the void and polls; the response is validated against the Void type before
        /// returning.
        /// </summary>
        public async Task<TransactionResponse> VoidAsync(VoidRequest voidRequest)
        {
            PluginLogger.Log(LoggingLevel.Info, "VoidAsync()");
            await eam.GetConnectionStatusAsync();
            cancelRequest = false;

            PluginLogger.Log(LoggingLevel.Debug, "VoidRequest: " + voidRequest.ToString());

            try
            {
                await eam.ConnectAsync();

                string request = RequestHandler.CreateVoidRequest(voidRequest);
                string response = await eam.DAL.SendAndReceive(request);
                var res = await PollPEDStatus(response);
                TransactionResponseValidationService.ValidateTransactionResponse(res, TransactionType.Void, this, PluginLogger.GetLogHandle());
                return res;
            }
            catch (EngineException e)
            {
                // An EFTArgumentException is rethrown without sending a cancel; other engine
                // errors send a terminal cancel first.
                if (e is EFTArgumentException)
                {
                    throw;
                }
                await eam.DAL.SendAndReceive(RequestHandler.CreateCancelRequest());
                throw;
            }
            catch (Exception e)
            {
                PluginLogger.Log(LoggingLevel.Error, "Error in void: " + e.Message);
                throw new EFTException(EFTException.EFTErrorCode.General, "Could not void the transaction", e);
            } finally
            {
                await eam.DAL.CloseAsync();
            }
        }

        /// <summary>
        /// Single request and reply with no polling; the reply is parsed with the APIVersion
        /// setting read at call time.
        /// </summary>
        public async Task<ReportResponse> XReportAsync()
        {
            PluginLogger.Log(LoggingLevel.Info, "GetXReportAsync()");
            await eam.GetConnectionStatusAsync();
            try
            {
                // Cleared so a cancel flag left from an earlier call does not remain set for the
                // next polled transaction.
                cancelRequest = false;

                string request = RequestHandler.CreateXRequest();

                await eam.ConnectAsync();
                string response = await eam.DAL.SendAndReceive(request);

                PluginLogger.Log(LoggingLevel.Debug, response);

                return ResponseHandler.ProcessReportResponse(response, eam.GetSettingsService().GetValueInt(SettingType.APIVersion));
            }
            catch (EngineException e)
            {
                PluginLogger.Log(LoggingLevel.Error, "Error in XReport: " + e.Message);
                throw;
            }
            catch (Exception e)
            {
                PluginLogger.Log(LoggingLevel.Error, "Error in XReport: " + e.Message);
                throw new EFTException(EFTException.EFTErrorCode.General, "Could not complete X-report", e);
            }
            finally
            {
                await eam.DAL.CloseAsync();
            }
        }

        /// <summary>
        /// Same flow as the X report, differing only in the request built.
        /// </summary>
        public async Task<ReportResponse> ZReportAsync()
        {
            PluginLogger.Log(LoggingLevel.Info, "GetZReportAsync()");
            await eam.GetConnectionStatusAsync();
            try
            {
                cancelRequest = false;

                string request = RequestHandler.CreateZRequest();

                await eam.ConnectAsync();
                string response = await eam.DAL.SendAndReceive(request);

                PluginLogger.Log(LoggingLevel.Debug, response);

                return ResponseHandler.ProcessReportResponse(response,eam.GetSettingsService().GetValueInt(SettingType.APIVersion));

            }
            catch (EngineException e)
            {
                PluginLogger.Log(LoggingLevel.Error, "Error in ZReport: " + e.Message);
                throw;
            }
            catch (Exception e)
            {
                PluginLogger.Log(LoggingLevel.Error, "Error in ZReport: " + e.Message);
                throw new EFTException(EFTException.EFTErrorCode.General, "Could not complete Z-report", e);
            } finally
            {
                await eam.DAL.CloseAsync();
            }
        }

        /// <summary>
        /// Looks up the id stored by PollPEDStatus through LocalStore.SaveLastTransaction and
        /// fetches that transaction from the terminal.
        /// </summary>
        public async Task<TransactionResponse> GetLastTransactionAsync()
        {
            PluginLogger.Log(LoggingLevel.Info, "GetLastTransactionAsync()");
            await eam.GetConnectionStatusAsync();
            try
            {
                cancelRequest = false;

                string transactionId = eam.LocalStore.LastTransactionId;
                string request = RequestHandler.CreateGetTransactionRequest(transactionId);

                await eam.ConnectAsync();
                string response = await eam.DAL.SendAndReceive(request);

                var res = ResponseHandler.ProcessTransactionResponse(response, eam.GetSettingsService().GetValueInt(SettingType.APIVersion));
                // Validated against the type reported in the response itself, since the caller
                // does not state what kind of transaction was last.
                TransactionResponseValidationService.ValidateTransactionResponse(res, res.TransactionType, this, PluginLogger.GetLogHandle());

                return res;
            }
            catch (EngineException e)
            {
                PluginLogger.Log(LoggingLevel.Error, "Error in GetLastTransactionAsync: " + e.Message);
                throw;
            }
            catch (Exception e)
            {
                PluginLogger.Log(LoggingLevel.Error, "Error in GetLastTransactionAsync: " + e.Message);
                throw new EFTException(EFTException.EFTErrorCode.General, "Could not get last transaction", e);
            }
            finally
            {
                await eam.DAL.CloseAsync();
            }
        }

        /// <summary>
        /// Same lookup as GetLastTransactionAsync but returns the unparsed reply, which is also
        /// written to the log at Info level.
        /// </summary>
        public async Task<string> GetLastRawTransactionDataAsync()
        {
            PluginLogger.Log(LoggingLevel.Info, "GetLastRawTransactionDataAsync()");
            await eam.GetConnectionStatusAsync();
            try
            {
                cancelRequest = false;

                string transactionId = eam.LocalStore.LastTransactionId;
                string request = RequestHandler.CreateGetTransactionRequest(transactionId);

                await eam.ConnectAsync();
                string response = await eam.DAL.SendAndReceive(request);
                PluginLogger.Log(LoggingLevel.Info, "Raw response: " + response);
                return response;
            }
            catch (EngineException e)
            {
                PluginLogger.Log(LoggingLevel.Error, "Error in GetLastRawTransactionDataAsync: " + e.Message);
                throw;
            }
            catch (Exception e)
            {
                PluginLogger.Log(LoggingLevel.Error, "Error in GetLastRawTransactionDataAsync: " + e.Message);
                throw new EFTException(EFTException.EFTErrorCode.General, "Could not get last raw transaction data", e);
            }
            finally
            {
                await eam.DAL.CloseAsync();
            }
        }

        /// <summary>
        /// Also called from PollPEDStatus at the end of a transaction; its own finally closes the
        /// link before the caller's finally closes it again.
        /// </summary>
        public async Task<TransactionResponse> GetTransactionAsync(TransactionIdentification transactionIdentification)
        {
            PluginLogger.Log(LoggingLevel.Info, "GetTransactionAsync()");
            await eam.GetConnectionStatusAsync();
            try
            {
                cancelRequest = false;

                string request = RequestHandler.CreateGetTransactionRequest(transactionIdentification.TransactionId);

                await eam.ConnectAsync();
                string response = await eam.DAL.SendAndReceive(request);

                var res = ResponseHandler.ProcessTransactionResponse(response, eam.GetSettingsService().GetValueInt(SettingType.APIVersion));

                TransactionResponseValidationService.ValidateTransactionResponse(res, res.TransactionType, this, PluginLogger.GetLogHandle());

                return res;
            }
            catch (EngineException e)
            {
                PluginLogger.Log(LoggingLevel.Error, "Error in GetTransactionAsync: " + e.Message);
                throw;
            }
            catch (Exception e)
            {
                PluginLogger.Log(LoggingLevel.Error, "Error in GetTransactionAsync: " + e.Message);
                throw new EFTException(EFTException.EFTErrorCode.General, "Could not get the transaction", e);
            }
            finally
            {
                await eam.DAL.CloseAsync();
            }
        }

        /// <summary>
        /// Raw form of GetTransactionAsync; the reply string is logged and returned without parsing
        /// or validation.
        /// </summary>
        public async Task<string> GetRawTransactionAsync(TransactionIdentification transactionIdentification)
        {
            PluginLogger.Log(LoggingLevel.Info, "GetRawTransactionAsync()");
            await eam.GetConnectionStatusAsync();
            try
            {
                cancelRequest = false;

                string request = RequestHandler.CreateGetTransactionRequest(transactionIdentification.TransactionId);

                await eam.ConnectAsync();
                string response = await eam.DAL.SendAndReceive(request);
                PluginLogger.Log(LoggingLevel.Info, "Raw response: " + response);
                return response;
            }
            catch (EngineException e)
            {
                PluginLogger.Log(LoggingLevel.Error, "Error in GetRawTransactionAsync: " + e.Message);
                throw;
            }
            catch (Exception e)
            {
                PluginLogger.Log(LoggingLevel.Error, "Error in GetRawTransactionAsync: " + e.Message);
                throw new EFTException(EFTException.EFTErrorCode.General, "Could not get last raw transaction data", e);
            }
            finally
            {
                await eam.DAL.CloseAsync();
            }
        }

        /// <summary>
        /// The null-conditional invoke makes a missing subscriber harmless; the message is logged
        /// either way.
        /// </summary>
        private void PublishProgressUpdate(string message)
        {
            PluginLogger.Log(LoggingLevel.Info, string.Format("{0}: Message={1}", "PublishProgressUpdate()", message));
            ProgressUpdate?.Invoke(message);
        }

        /// <summary>
        /// Answers a terminal prompt and keeps polling from the reply, so UpdateTransaction and
        /// PollPEDStatus call each other once per answered prompt.
        /// </summary>
        private async Task<TransactionResponse> UpdateTransaction(string parameter, string parameterValue)
        {
            // The value of a magstripeconfirm update is masked in the log because it carries card
            // data.
            PluginLogger.Log(LoggingLevel.Debug, "Updating transaction with parameter: " + parameter + " and with the value: " + (parameter == "magstripeconfirm" ? "***" : parameterValue));
            var response = await eam.DAL.SendAndReceive(RequestHandler.CreateUpdateTransactionRequest(parameter, parameterValue));
            var status = ResponseHandler.ProcessStatusResponse(response);
            // If the terminal still asks for confirmtxn, a fresh status is requested and polling
            // starts from that reply instead.
            if(status.Parameter == "confirmtxn")
            {
                response = await eam.DAL.SendAndReceive(RequestHandler.CreateGetStatusRequest());
            }
            return await PollPEDStatus(response);
        }

        /// <summary>
        /// Loops on status requests until ResponseHandler marks a message as the last one,
        /// answering prompts and a pending cancel on the way, then builds the result from the last
        /// reply, a saved source id or a successful cancel reply.
        /// </summary>
        private async Task<TransactionResponse> PollPEDStatus(string response, BaseRequest request = null)
        {
            var status = ResponseHandler.ProcessStatusResponse(response);

            // Becomes true once any non-last status reports success; it then decides that the
            // result is fetched by source id instead of parsed from the last reply.
            bool useRefundApproval = false;
            string sourceId = "";
            // Holds the whole reply of a successful cancel, later parsed by ProcessCancelResponse;
            // empty means no cancel succeeded.
            string cancelItemSourceId = string.Empty;

            while (true)
            {
                bool success;
                // success is only looked at when the message is not the last; the last message
                // simply ends the loop.
                if (ResponseHandler.IsLastMessage(status, out success))
                {
                    break;
                }
                else if (success)
                {
                    // Inside this branch success is true, so the flag becomes true and sourceId
                    // takes this status's SourceId; a later success overwrites it.
                    useRefundApproval |= success;
                    sourceId = success ? status.SourceId : sourceId;
                }

                // Set from CancelAsync while this link is open, so the cancel travels on the same
                // link instead of a second connection.
                if (cancelRequest)
                {
                    //Cancel if it is pressed manually
                    response = await eam.DAL.SendAndReceive(RequestHandler.CreateCancelRequest());
                    // Only a reply that ResponseHandler accepts as a successful cancel is kept;
                    // otherwise the field is reset to empty.
                    cancelItemSourceId = ResponseHandler.IsCancelSuccessful(response) ? response : "";
                    // Cleared so a single CancelAsync call sends one cancel, and the following
                    // passes go back to status requests.
                    cancelRequest = false;
                }
                else
                {
                    response = await eam.DAL.SendAndReceive(RequestHandler.CreateGetStatusRequest());
                }

                //Handle status request now 
                status = ResponseHandler.ProcessStatusResponse(response);
                // Every polled status, including a cancel reply, is reported to ProgressUpdate
                // subscribers.
                PublishProgressUpdate(status.DisplayText);

                string originalSourceId = string.Empty;
                // A refund answers with its original EFTTransactionId, a void with its original
                // TransactionId; the null-conditional chain yields null when OriginalIds is
                // missing.
                if (request is RefundRequest)
                {
                    originalSourceId = (request as RefundRequest)?.OriginalIds?.EFTTransactionId;
                } else if (request is VoidRequest)
                {
                    originalSourceId = (request as VoidRequest)?.OriginalIds?.TransactionId;
                }

                // Each prompt below returns the result of UpdateTransaction, so the flags gathered
                // in this loop are dropped and the nested poll decides the result.
                if (status.Parameter == "refundapprovalcode")
                {
                    return await UpdateTransaction("refundapprovalcode", request == null ? "" : originalSourceId);
                }

                if (status.Parameter == "originalsourceid")
                {
                    return await UpdateTransaction("originalsourceid", request == null ? "" : originalSourceId);
                }

                // confirmtxn is answered with true and confirm with ok, with no input from the
                // POS.
                if(status.Parameter == "confirmtxn")
                {
                    return await UpdateTransaction("confirmtxn","true");
                }

                if (status.Parameter == "confirm")
                {
                    return await UpdateTransaction("confirm", "ok");
                }
            }

            // Trace: status not last with success and SourceId S, then a status request, then a
            // last message; the loop ends with the flag true, so S is stored as the last
            // transaction and fetched by GetTransactionAsync.
            if(useRefundApproval)
            {
                eam.LocalStore.SaveLastTransaction(sourceId);
                return await GetTransactionAsync(new TransactionIdentification { TransactionId = sourceId});
            }

            TransactionResponse result = null;
            // A successful cancel takes precedence over the last reply; without one, the last
            // reply, which ended the loop, is parsed as the transaction.
            if (!string.IsNullOrEmpty(cancelItemSourceId))
            {
                result = ResponseHandler.ProcessCancelResponse(cancelItemSourceId, eam.GetSettingsService().GetValueInt(SettingType.APIVersion));
            } else {
                result = ResponseHandler.ProcessTransactionResponse(response, eam.GetSettingsService().GetValueInt(SettingType.APIVersion));
            }

            return result;
        }

        /// <summary>
        /// Sends a signature update of true or false and polls on from the terminal's reply; the
        /// result is validated against its own reported type.
        /// </summary>
        public async Task<TransactionResponse> VerifySignatureAsync(bool signatureConfirmation)
        {
            PluginLogger.Log(LoggingLevel.Info, "VerifySignatureAsync() confirm: " + signatureConfirmation);
            await eam.GetConnectionStatusAsync();

            try
            {
                await eam.ConnectAsync();
                var result = await UpdateTransaction("signature", signatureConfirmation ? "true" : "false");

                TransactionResponseValidationService.ValidateTransactionResponse(result, result.TransactionType, this, PluginLogger.GetLogHandle());

                return result;
            }
            catch (EngineException e)
            {
                PluginLogger.Log(LoggingLevel.Error, "Error in VerifySignatureAsync: " + e.Message);
                throw;
            }
            catch (Exception e)
            {
                PluginLogger.Log(LoggingLevel.Error, "Error in VerifySignatureAsync: " + e.Message);
                throw new EFTException(EFTException.EFTErrorCode.General, "Could not verify the signature", e);
            } finally
            {
                await eam.DAL.CloseAsync();
            }
        }

        /// <summary>
        /// Sends the card data as a magstripeconfirm update and polls on; unlike the other
        /// operations it does not call GetConnectionStatusAsync first.
        /// </summary>
        public async Task<TransactionResponse> VerifyCardDataAsync(string cardData)
        {
            PluginLogger.Log(LoggingLevel.Info, "VerifyCardDataAsync()");
            try
            {
                await eam.ConnectAsync();
                var result = await UpdateTransaction("magstripeconfirm", cardData);

                TransactionResponseValidationService.ValidateTransactionResponse(result, result.TransactionType, this, PluginLogger.GetLogHandle());

                return result;
            }
            catch (EngineException e)
            {
                PluginLogger.Log(LoggingLevel.Error, "Error in VerifyCardDataAsync: " + e.Message);
                throw;
            }
            catch (Exception e)
            {
                PluginLogger.Log(LoggingLevel.Error, "Error in VerifyCardDataAsync: " + e.Message);
                throw new EFTException(EFTException.EFTErrorCode.General, "Could not verify the card data", e);
            } finally
            {
                await eam.DAL.CloseAsync();
            }
        }

        /// <summary>
        /// Checks over its own short link that a transaction is in progress, then applies each
        /// verification in list order, each opening and closing its own link; the result of the
        /// last one is returned, and an empty list returns null.
        /// </summary>
        public async Task<TransactionResponse> VerifyAsync(List<Verification> verifications, TransactionIdentification ids)
        {
            PluginLogger.Log(LoggingLevel.Info, "VerifyAsync()");
            await eam.ConnectAsync();
            // This status check sits outside the try block, so its exceptions reach the caller
            // without being wrapped.
            var response = await eam.DAL.SendAndReceive(RequestHandler.CreateGetStatusRequest());
            NIBaseResponse status = ResponseHandler.ProcessStatusResponse(response);
            await eam.DAL.CloseAsync();
            if (!status.InProgress)
            {
                PluginLogger.Log(LoggingLevel.Error, "No ongoing transaction");
                throw new EFTException(EFTException.EFTErrorCode.TransactionNotFound, "Transaction not found");
            }
            TransactionResponse result = null;
            try
            {
                foreach (Verification verification in verifications)
                {
                    if(verification.VerificationType == VerificationType.SignatureConfirmation)
                    {
                        result = await VerifySignatureAsync(VerificationService.ParseBoolean(verification.Value));
                    } else if (verification.VerificationType == VerificationType.CardData)
                    {
                        result = await VerifyCardDataAsync(verification.Value.ToString());
                    } else
                    {
                        // Only signature confirmation and card data are handled; any other type
                        // stops the loop at that entry.
                        throw new EFTException(EFTException.EFTErrorCode.VerificationTypeNotSupported, string.Format("VerificationType: {0} is not supported by Network International", verification.VerificationType));
                    }
                }
                return result;
            } catch (EngineException e)
            {
                PluginLogger.Log(LoggingLevel.Error, "Verification Error: " + e.Message);
                // An EFTArgumentException whose ParamName is IgnoreMsg returns an error response
                // built from the given ids instead of throwing.
                if(e is EFTArgumentException eftArgumentEx && eftArgumentEx.ParamName == ParamName.IgnoreMsg)
                {
                    return ResponseHandler.CreateErrorResponse(ids, eftArgumentEx.Message);
                }

                throw;
            } catch (Exception e)
            {
                PluginLogger.Log(LoggingLevel.Error, "Verification Error: " + e.Message);
                throw new EFTException(EFTException.EFTErrorCode.General, "Could not complete the verification");
            }
        }

        /// <summary>
        /// Works in two modes: with no open link it opens one and cancels only if the terminal
        /// reports a transaction in progress; with a link open it only sets cancelRequest for the
        /// polling loop.
        /// </summary>
        public async Task CancelAsync()
        {
            PluginLogger.Log(LoggingLevel.Info, "CancelAsync()");
            if(!eam.DAL.Connected)
            {
                await eam.GetConnectionStatusAsync();
                try
                {
                    await eam.ConnectAsync();
                    string statusResponse = await eam.DAL.SendAndReceive(RequestHandler.CreateGetStatusRequest());
                    // Asking for the status first means no cancel is sent when the terminal is
                    // idle.
                    if (ResponseHandler.ProcessStatusResponse(statusResponse).InProgress)
                    {
                        await eam.DAL.SendAndReceive(RequestHandler.CreateCancelRequest());
                    }
                }
                catch (EngineException)
                {
                    throw;
                }
                catch (Exception e)
                {
                    PluginLogger.Log(LoggingLevel.Error, "Error in CancelAsync: " + e.Message);
                    throw new EFTException(EFTException.EFTErrorCode.General, "Could not cancel the transaction");
                }
                finally
                {
                    await eam.DAL.CloseAsync();
                }
            } else
            {
                // The flag takes the current Connected value, so if the link has closed since the
                // check above, the flag stays false and no cancel is sent.
                await Task.Run(() => cancelRequest = eam.DAL.Connected);
            }
        }
    }
}
