/*
 * Drives an EFTPOS terminal through EAManagement's data link. Each transaction connects, polls the
 * terminal to confirm it is free, records the transaction id and type in LocalStore, sends one
 * request, waits for a valid reply and maps it to a domain response. The shared
 * verificationInProgress flag keeps the link open after a voice-authorised purchase or refund, so
 * that VerifyAsync can answer on the same connection; VerifyAsync then closes it. Voids are sent
 * as refunds, and transaction lookups replay a purchase or refund with the stored id. Failures
 * other than EngineException are logged and wrapped in an EFTException with code Other.
 */
using MelveDex.Domain;
using MelveDex.Domain.EFT;
using MelveDex.Domain.ExternalAccessoryManagement;
using MelveDex.Core;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using DataType = MelveDex.Domain.EFT.DataType;

namespace MelveDex.Plugin.EFTPosNZ
{
    /// <summary>
    /// The capability flags below tell the host what this terminal accepts; all are constants
    /// except IsReceiptInResponse, which depends on a setting.
    /// </summary>
    public class EFT : IEFT, IPayFeatureFlag, IPED, IReport, ICancel, IGetTransaction, IVerification, ISignatureVerification
    {
        private readonly EAManagement eam;
        /// <summary>
        /// Set at the start of every purchase, refund and verification and read in their finally
        /// blocks; it is instance state, so overlapping calls on one instance share it.
        /// </summary>
        private bool verificationInProgress; // Tracks if the terminal has verification pending

        public EFT(EAManagement eam)
        {
            this.eam = eam;
        }

        /// <summary>
        /// Cashback may come from the POS or the terminal; tips, surcharge, tax, manual entry and
        /// MOTO are not taken from the POS.
        /// </summary>
        public bool IsCashbackFromPOS => true;
        public bool IsCashbackOnTerminal => true;
        public bool IsTipFromPOS => false;
        public bool IsTipOnTerminal => false;
        public bool IsSurchargeFromPOS => false;
        public bool IsTaxFromPOS => false;
        public bool IsManualEntryFromPOS => false;
        public bool IsMOTOFromPOS => false;
        public bool IsTokenInResponse => false;
        public bool IsTokenEFT => false;
        public bool IsReferencedRefund => false;
        /// <summary>
        /// Refunds need no original transaction reference; IsVoidAny and IsVoidHandledAsRefund
        /// match VoidAsync, which sends every void as a refund.
        /// </summary>
        public bool IsStandaloneRefund => true;
        public bool IsVoidAny => true;
        public bool IsProductLevelBlocking => false;
        public bool IsVoucher => false;
        /// <summary>
        /// Inverted from the print-on-terminal setting: when the terminal prints, receipts are not
        /// expected in the response, and the other way round. The setting is read on every access.
        /// </summary>
        public bool IsReceiptInResponse => !eam.GetSettingsService().GetValueBool(SettingType.EFTPOSNZ_PRINT_ON_TERMINAL);
        public bool IsVoidHandledAsRefund => true;
        public bool IsForceFlagPossible => false;
        public bool IsInstallmentFromPOS => false;
        public bool IsInstallmentFromPED => false;

        /// <summary>
        /// Its current delegate is handed to ReceiveValidMessageAsync while awaiting a reply; it is
        /// null when nobody has subscribed.
        /// </summary>
        public event EFTProgressUpdate ProgressUpdate;

        public async Task<TransactionResponse> PurchaseAsync(PurchaseRequest purchaseRequest)
        {
            PluginLogger.Log(LoggingLevel.Information, "PurchaseAsync()");
            try
            {
                // Reset first, so that a stale true from an earlier call cannot stop the finally
                // block from closing the link when validation fails early.
                verificationInProgress = false;
                // Host-side validation runs before the plugin's own limits in ValidateRequest, and
                // both run before any connection is opened.
                RequestValidationService.ValidatePurchaseRequest(purchaseRequest, this, PluginLogger.GetLogHandle());
                ValidateRequest(purchaseRequest);
                await eam.DAL.ConnectAsync();
                var request = RequestHandler.CreatePurchaseRequest(purchaseRequest, eam.GetSettingsService());
                // The ping comes after connecting and building the request but before anything is
                // stored, so a busy terminal leaves the saved last transaction unchanged.
                await PingAsync();
                // Saved before sending, so if the send or the reply fails the id can still be
                // replayed through GetLastTransactionAsync. The stored type is taken from the
                // second comma-separated field of the built request, and GetLastTransactionAsync
                // later matches it against PUR, CSH or REF.
                eam.LocalStore.SaveLastTransaction(purchaseRequest.TransactionId, request.Split(',')[1]);
                await eam.DAL.SendAsync(request);
                var response = ResponseHandler.ProcessPurchaseResponse(await eam.DAL.ReceiveValidMessageAsync(ProgressUpdate));

                // A Voice status leaves the link open for a follow-up call to VerifyAsync.
                if (response.AuthorizationStatus == AuthorizationStatus.Voice)
                {
                    verificationInProgress = true;
                }
                // Validation happens after the flag is set, so a response that fails validation
                // still leaves the link open when the status was Voice.
                TransactionResponseValidationService.ValidateTransactionResponse(response, TransactionType.Purchase, this, PluginLogger.GetLogHandle());
                return response;
            }
            catch (EngineException)
            {
                throw;
            }
            catch (Exception er)
            {
                // The original exception is kept as the inner exception; only its message is
                // logged.
                PluginLogger.Log(LoggingLevel.Error, "Error in purchase: " + er.Message);
                throw new EFTException(EFTException.EFTErrorCode.Other, "Could not complete the purchase", er);
            }
            finally
            {
                // The link is closed on every path except a pending voice verification, including
                // exceptions thrown before ConnectAsync.
                if (!verificationInProgress)
                {
                    await eam.DAL.CloseAsync();
                }
            }
        }

        public async Task<TransactionResponse> RefundAsync(RefundRequest refundRequest)
        {
            PluginLogger.Log(LoggingLevel.Information, "RefundAsync()");
            try
            {
                verificationInProgress = false;
                RequestValidationService.ValidateRefundRequest(refundRequest, this, PluginLogger.GetLogHandle());
                ValidateRequest(refundRequest);
                await eam.DAL.ConnectAsync();
                var request = RequestHandler.CreateRefundRequest(refundRequest, eam.GetSettingsService());
                await PingAsync();
                // Refunds are always recorded with the literal REF, which equals Constants.REFUND,
                // rather than with a field of the built request.
                eam.LocalStore.SaveLastTransaction(refundRequest.TransactionId, "REF");
                await eam.DAL.SendAsync(request);
                var response = ResponseHandler.ProcessRefundResponse(await eam.DAL.ReceiveValidMessageAsync(ProgressUpdate));
                if (response.AuthorizationStatus == AuthorizationStatus.Voice)
                {
                    verificationInProgress = true;
                }
                TransactionResponseValidationService.ValidateTransactionResponse(response, TransactionType.Refund, this, PluginLogger.GetLogHandle());
                return response;
            }
            catch (EngineException)
            {
                throw;
            }
            catch (Exception er)
            {
                PluginLogger.Log(LoggingLevel.Error, "Error in refund: " + er.Message);
                throw new EFTException(EFTException.EFTErrorCode.Other, "Could not complete the refund", er);
            }
            finally
            {
                if (!verificationInProgress)
                {
                    await eam.DAL.CloseAsync();
                }
            }
        }

        /// <summary>
        /// Sent as a refund carrying the void's amounts, ids, tender and token. The result is what
        /// RefundAsync returns, and its failures arrive already wrapped.
        /// </summary>
        public async Task<TransactionResponse> VoidAsync(VoidRequest voidRequest)
        {
            PluginLogger.Log(LoggingLevel.Information, "VoidAsync()");
            PluginLogger.Log(LoggingLevel.Debug, "VoidRequest: " + voidRequest.ToString());
            try
            {
                PluginLogger.Log(LoggingLevel.Debug, "There is no void in EFTPOSNZ, calling refund...");

                var refundRequest = new RefundRequest
                {
                    AmountBreakdown = voidRequest.AmountBreakdown,
                    ManualEntry = voidRequest.ManualEntry,
                    OriginalIds = voidRequest.OriginalIds,
                    TenderType = voidRequest.TenderType,
                    Token = voidRequest.Token,
                    TransactionId = voidRequest.TransactionId
                };

                return await RefundAsync(refundRequest);
            }
            catch (EngineException)
            {
                throw;
            }
            catch (Exception er)
            {
                PluginLogger.Log(LoggingLevel.Error, "Error in void: " + er.Message);
                throw new EFTException(EFTException.EFTErrorCode.Other, "Could not void the transaction", er);
            }
        }

        public async Task<TransactionResponse> GetTransactionAsync(TransactionIdentification originalIds)
        {
            PluginLogger.Log(LoggingLevel.Information, "GetTransactionAsync()");
            PluginLogger.Log(LoggingLevel.Debug, "OriginalIds: " + originalIds.ToString());
            try
            {
                PluginLogger.Log(LoggingLevel.Debug, "Sending the last transaction");
                // The caller supplies the type in AdditionalId, using the values recorded by
                // SaveLastTransaction. PUR or CSH replays a purchase and REF a refund; anything
                // else, null included, ends in OnGetTransactionUnableToGetTransactionType.
                var transactionType = originalIds.AdditionalId;//gets the type for last transaction         
                switch (transactionType)
                {
                    case Constants.PURCHASE:
                    case Constants.CASH:
                        // The replayed request carries only the transaction id and goes through
                        // the full PurchaseAsync path (validation, ping, save, send) with no other
                        // request fields set.
                        var tempPurchaseRequest = new PurchaseRequest
                        {
                            TransactionId = originalIds.TransactionId
                        };
                        return await PurchaseAsync(tempPurchaseRequest);
                    case Constants.REFUND:
                        var tempRefundRequest = new RefundRequest
                        {
                            TransactionId = originalIds.TransactionId
                        };
                        return await RefundAsync(tempRefundRequest);
                    default:
                        PluginLogger.Log(LoggingLevel.Error, "Unable to read last transaction type stored in AdditionalId: " + transactionType);
                        throw new EFTException(EFTException.EFTErrorCode.OnGetTransactionUnableToGetTransactionType, "Unable to get last transaction type");
                }
            }
            catch (EngineException)
            {
                throw;
            }
            catch (Exception er)
            {
                PluginLogger.Log(LoggingLevel.Error, "Error in GetTransactionAsync: " + er.Message);
                throw new EFTException(EFTException.EFTErrorCode.Other, "Could not get the transaction", er);
            }
        }

        public async Task<string> GetRawTransactionAsync(TransactionIdentification originalIds)
        {
            // Runs the full replay of GetTransactionAsync and returns the response's ToString()
            // text.
            var transaction = await GetTransactionAsync(originalIds);
            return transaction.ToString();
        }

        public async Task<TransactionResponse> GetLastTransactionAsync()
        {
            PluginLogger.Log(LoggingLevel.Information, "GetLastTransactionAsync()");
            try
            {
                PluginLogger.Log(LoggingLevel.Debug, "Sending the last transaction");
                // Both values come from LocalStore, which returns an empty string when nothing has
                // been saved; if either is empty, an EFTException is thrown before any connection
                // is made.
                var lastTransactionId = eam.LocalStore.LastTransactionId;
                var lastTransactionType = eam.LocalStore.LastTransactionType;

                if (string.IsNullOrEmpty(lastTransactionId))
                {
                    PluginLogger.Log(LoggingLevel.Error, "Last transaction id is empty");
                    throw new EFTException(EFTException.EFTErrorCode.OnTransactionReqInvalidAmount, "Last transaction id is empty");
                }

                if (string.IsNullOrEmpty(lastTransactionType))
                {
                    PluginLogger.Log(LoggingLevel.Error, "Last transaction type is empty");
                    throw new EFTException(EFTException.EFTErrorCode.OnTransactionReqInvalidAmount, "Last transaction type is empty");
                }

                // Same dispatch as GetTransactionAsync. The replay through PurchaseAsync or
                // RefundAsync saves an id and type again before sending.
                switch (lastTransactionType)
                {
                    case Constants.PURCHASE:
                    case Constants.CASH:
                        var tempPurchaseRequest = new PurchaseRequest
                        {
                            TransactionId = lastTransactionId
                        };
                        return await PurchaseAsync(tempPurchaseRequest);
                    case Constants.REFUND:
                        var tempRefundRequest = new RefundRequest
                        {
                            TransactionId = lastTransactionId
                        };
                        return await RefundAsync(tempRefundRequest);
                    default:
                        PluginLogger.Log(LoggingLevel.Error, "Unable to read last transaction type: " + lastTransactionType);
                        throw new EFTException(EFTException.EFTErrorCode.OnGetTransactionUnableToGetTransactionType, "Unable to get last transaction type");
                }
            }
            catch (EngineException)
            {
                throw;
            }
            catch (Exception er)
            {
                PluginLogger.Log(LoggingLevel.Error, "Error in GetLastTransaction: " + er.Message);
                throw new EFTException(EFTException.EFTErrorCode.Other, "Could not get last transaction", er);
            }
        }

        public async Task<string> GetLastRawTransactionDataAsync()
        {
            PluginLogger.Log(LoggingLevel.Information, "GetLastRawTransactionDataAsync()");
            try
            {
                var lastTrans = await GetLastTransactionAsync();
                // Returns the ToString() text of the replayed last transaction.
                return lastTrans.ToString();
            }
            catch (EngineException)
            {
                throw;
            }
            catch (Exception er)
            {
                PluginLogger.Log(LoggingLevel.Error, "Error in GetLastRawTransactionData: " + er.Message);
                throw new EFTException(EFTException.EFTErrorCode.Other, "Could not get last raw transaction data", er);
            }
        }

        public async Task<TransactionResponse> VerifyAsync(List<Verification> verifications, TransactionIdentification ids)
        {
            PluginLogger.Log(LoggingLevel.Information, "VerifyAsync()");
            try
            {
                // VerifyAsync neither connects nor pings: it expects the link left open by a
                // voice-authorised purchase or refund, and it closes that link whatever the
                // outcome.
                verificationInProgress = false;
                ValidateVerificationRequest(verifications);
                var request = RequestHandler.CreateSignatureVerificationRequest(verifications, ids, eam.GetSettingsService());
                await eam.DAL.SendAsync(request);
                var response = ResponseHandler.ProcessVerifyResponse(await eam.DAL.ReceiveValidMessageAsync(ProgressUpdate));
                // Validated against the type reported in the response itself, because this call is
                // not told which transaction type it completes.
                TransactionResponseValidationService.ValidateTransactionResponse(response, response.TransactionType, this, PluginLogger.GetLogHandle());
                return response;
            }
            catch (EngineException)
            {
                throw;
            }
            catch (Exception er)
            {
                PluginLogger.Log(LoggingLevel.Error, "Error in VerifyAsync: " + er.Message);
                throw new EFTException(EFTException.EFTErrorCode.Other, "Could not complete the verification", er);
            }
            finally
            {
                await eam.DAL.CloseAsync();
            }
        }

        public async Task<TransactionResponse> VerifySignatureAsync(bool signatureConfirmation)
        {
            // Wraps a yes/no signature decision as the single Bool Signature entry that
            // ValidateVerificationRequest accepts, and targets the last saved transaction id.
            var verifications = new List<Verification>();
            verifications.Add(new Verification
            {
                DataType = DataType.Bool,
                Value = signatureConfirmation,
                VerificationType = VerificationType.Signature
            });
            var ids = new TransactionIdentification
            {
                TransactionId = eam.LocalStore.LastTransactionId
            };
            return await VerifyAsync(verifications, ids);
        }

        private void ValidateVerificationRequest(List<Verification> verifications)
        {
            // Only the first entry is checked: an empty list is rejected, and entries after the
            // first are not inspected here.
            if (verifications.Count == 0)
            {
                PluginLogger.Log(LoggingLevel.Error, "No verification sent in");
                throw new EFTException(EFTException.EFTErrorCode.OnVerifyNoListOfVerifications, "No verification sent in");
            }
            if (verifications[0].VerificationType != VerificationType.Signature)
            {
                PluginLogger.Log(LoggingLevel.Error, "EFTPosNZ only supports signature verification. " + verifications[0].VerificationType.ToString() + " Recieved");
                throw new EFTException(EFTException.EFTErrorCode.OnVerifyInvalidVerificationType, "EFTPosNZ only supports signature verification.");
            }
            if (verifications[0].DataType != DataType.Bool)
            {
                PluginLogger.Log(LoggingLevel.Error, "Signature only supports bool verification. " + verifications[0].DataType.ToString() + " Recieved");
                throw new EFTException(EFTException.EFTErrorCode.OnVerifyInvalidVerificationType, "EFTPosNZ only supports bool verification.");
            }
        }

        /// <summary>
        /// Sends the cancel on the current link without connecting, pinging or closing, tagged with
        /// the last saved transaction id.
        /// </summary>
        public async Task CancelAsync()
        {
            PluginLogger.Log(LoggingLevel.Information, "CancelAsync()");
            var request = RequestHandler.CreateCancelRequest(eam.GetSettingsService(), eam.LocalStore.LastTransactionId);
            await eam.DAL.SendAsync(request);
        }

        /// <summary>
        /// The method is not async, so the exception is thrown to the caller synchronously instead
        /// of being returned in a faulted Task; it never returns a report.
        /// </summary>
        public Task<ReportResponse> XReportAsync()
        {
            PluginLogger.Log(LoggingLevel.Information, "GetXReportAsync()");
            try
            {
                PluginLogger.Log(LoggingLevel.Warning, "X-Report method is not supported by EFT Pos NZ");
                throw new EFTException(EFTException.EFTErrorCode.OnXReportNotSupported, "X-Report method is not supported by EFT Pos NZ");
            }
            catch (EngineException)
            {
                throw;
            }
            catch (Exception er)
            {
                PluginLogger.Log(LoggingLevel.Error, "Error in XReport" + er.Message);
                throw new EFTException(EFTException.EFTErrorCode.Other, "Could not complete X-report");
            }
        }

        public async Task<ReportResponse> ZReportAsync()
        {
            PluginLogger.Log(LoggingLevel.Information, "GetZReportAsync()");
            try
            {
                await eam.DAL.ConnectAsync();
                // The report request gets a random nine-digit id, which is not saved to
                // LocalStore.
                var tempId = Helpers.GetRandomDigits(9);
                var request = RequestHandler.CreateZReportRequest(tempId.ToString(), eam.GetSettingsService());
                await PingAsync();
                await eam.DAL.SendAsync(request);
                // The reply is parsed by ProcessReportResponse and logged at Debug level before it
                // is returned.
                var response = ResponseHandler.ProcessReportResponse(await eam.DAL.ReceiveValidMessageAsync(ProgressUpdate));
                PluginLogger.Log(LoggingLevel.Debug, response.ToString());
                return response;
            }
            catch (EngineException)
            {
                throw;
            }
            catch (Exception er)
            {
                PluginLogger.Log(LoggingLevel.Error, "Error in ZReport" + er.Message);
                throw new EFTException(EFTException.EFTErrorCode.Other, "Could not complete Z-report");                             
            }
            finally
            {
                // Unlike purchase and refund, this closes the link unconditionally.
                await eam.DAL.CloseAsync();
            }

        }

        #region Private region
        private void ValidateRequest(BaseRequest request)
        {
            // The amount bound is inclusive: a TotalAmount of 999999 passes and 1000000 is
            // rejected. Ids longer than 16 characters are rejected, so a 16-character id passes
            // and a 17-character one fails. Both checks use the OnTransactionReqInvalidAmount
            // code.
            if (request.AmountBreakdown.TotalAmount > 999999)
            {
                PluginLogger.Log(LoggingLevel.Error, "TotalAmount exceeds 999999, TotalAmount: " + request.AmountBreakdown.TotalAmount.ToString());
                throw new EFTException(EFTException.EFTErrorCode.OnTransactionReqInvalidAmount, "TotalAmount exceed max value");
            }
            if (request.TransactionId.Length > 16)
            {
                PluginLogger.Log(LoggingLevel.Error, "TransactionId needs to be less then 17, TransactionId: " + request.TransactionId);
                throw new EFTException(EFTException.EFTErrorCode.OnTransactionReqInvalidAmount, "TransactionId length needs to be 16 or less");
            }
        }

        /// <summary>
        /// A false reply from ReceivePollAsync is treated as a busy terminal and stops the
        /// transaction with EANotAvailable before the real request is sent.
        /// </summary>
        private async Task PingAsync()
        {
            var request = RequestHandler.CreatePingRequest(eam.GetSettingsService());
            await eam.DAL.SendAsync(request);
            if (!await eam.DAL.ReceivePollAsync())
            {
                PluginLogger.Log(LoggingLevel.Warning, "Terminal is busy");
                throw new EAException(EAException.EAErrorCode.EANotAvailable, "Terminal is busy");
            }
        }

        /// <summary>
        /// Logs each message and raises ProgressUpdate only when it has subscribers.
        /// </summary>
        private void PublishProgressUpdate(string message)
        {
            PluginLogger.Log(LoggingLevel.Information, $"{nameof(PublishProgressUpdate)}(): Message={message}");
            ProgressUpdate?.Invoke(message);
        }
        #endregion
    }
}
