/*
 * Adapts the core payment interfaces to a BAXI card terminal reached through the injected
 * EAManagement and its dal. Each public operation runs on Task.Run and follows the same sequence:
 * it replaces the shared eventHandler.taskHandler with a fresh TaskHandler, checks the connection
 * and reconnects if needed, arms the handler's waiting tasks, sends one or more requests through
 * eam.dal, then reads the result and any recorded error back from that handler. BaxiTransferAmount
 * is the common send path for amount-based operations, and CheckError turns an error stored on the
 * handler into an exception. Because taskHandler is a single field that every operation overwrites
 * at its start, the order of steps inside each operation matters more than the order of calls
 * between them.
 */
using System;
using System.Threading.Tasks;
using BBS.BAXI;
using MelveDex.Core;
using MelveDex.Domain;
using MelveDex.Domain.EFT;
using MelveDex.Domain.ExternalAccessoryManagement;
using IEFT = MelveDex.Domain.EFT.IEFT;

namespace MelveDex.Plugin.Nets.Baxi
{
    public class EFT : IEFT, IPayFeatureFlag, IPED, IReport, ICancel, IPreAuth, IUpdatePreAuth, ICancelPreAuth, IOfflineEFT
    {
        /// <summary>
        /// Constant capability flags exposed through the implemented interfaces: cashback is taken
        /// from the POS, tips are entered on the terminal, refunds are standalone, any transaction
        /// may be voided and receipts arrive in the response; every other flag here is false.
        /// </summary>
        public bool IsCashbackFromPOS { get { return true; } }

        public bool IsCashbackOnTerminal { get { return false; } }

        public bool IsTipFromPOS { get { return false; } }

        public bool IsTipOnTerminal { get { return true; } }

        public bool IsSurchargeFromPOS { get { return false; } }

        public bool IsTaxFromPOS { get { return false; } }

        public bool IsManualEntryFromPOS { get { return false; } }

        public bool IsMOTOFromPOS { get { return false; } }

        public bool IsTokenInResponse { get { return false; } }

        public bool IsTokenEFT { get { return false; } }

        public bool IsReferencedRefund { get { return false; } }

        public bool IsStandaloneRefund { get { return true; } }

        public bool IsProductLevelBlocking { get { return false; } }

        public bool IsVoidAny { get { return true; } }

        public bool IsVoucher { get { return false; } }

        public bool IsReceiptInResponse { get { return true; } }

        public bool IsVoidHandledAsRefund { get { return false; } }

        public bool IsForceFlagPossible { get { return false; } }

        public bool IsInstallmentFromPOS { get { return false; } }

        public bool IsInstallmentFromPED { get { return false; } }

        /// <summary>
        /// Read from the settings service on every access, so a changed operator ID is used by the
        /// next request built.
        /// </summary>
        private string operID
        {
            get { return eam.GetSettingsService().GetValueString(SettingType.OperID); }
        }

        /// <summary>
        /// The setting is in seconds and is scaled to milliseconds, e.g. 30 becomes 30000; it is
        /// used only as the wait limit for the reconnect result in Reconnect.
        /// </summary>
        private int timeoutMs
        {
            get { return eam.GetSettingsService().GetValueInt(SettingType.EAConnectionTimeout) * 1000; }
        }

        /// <summary>
        /// Raised by PublishProgressUpdate, which relays messages from the event handler's
        /// ProgressUpdateEvent.
        /// </summary>
        public event EFTProgressUpdate ProgressUpdate;

        /// <summary>
        /// Source of settings, connection status, lifecycle (InitAsync/TerminateAsync) and the dal
        /// that sends requests to the terminal.
        /// </summary>
        private readonly EAManagement eam;
        /// <summary>
        /// Taken once from eam in the constructor; its taskHandler field is the per-operation state
        /// that all methods here read and write.
        /// </summary>
        private readonly EventHandler eventHandler;

        public EFT(EAManagement eam)
        {
            this.eam = eam;
            eventHandler = eam.eventHandler;
        }

        /// <summary>
        /// Sends a single get-last-transaction administration request and returns the raw string
        /// gathered by the handler's raw-transaction task, with no response validation.
        /// </summary>
        public Task<string> GetLastRawTransactionDataAsync()
        {
            PluginLogger.Log(LoggingLevel.Info, "GetLastRawTransactionDataAsync()");

            try
            {
                // Exceptions thrown inside this lambda are carried by the returned task and do not
                // reach the catch blocks below; those only see failures while the task is being
                // scheduled.
                Task<string> task = Task.Run(async () =>
                {
                    // A new handler per call so no result, error or task from an earlier operation
                    // is read by this one.
                    eventHandler.taskHandler = new TaskHandler();

                    // Runs before any task is armed, because Reconnect calls TerminateAllTasks on
                    // the handler and would cancel tasks started earlier.
                    await AssertConnectionOrReconnect("GetLastRawTransactionDataAsync()");

                    eventHandler.taskHandler.StartRawTransactionTask();

                    AdministrationArgs args = RequestHandler.CreateGetLastTransactionRequest(operID);

                    PluginLogger.Log(LoggingLevel.Debug, "GetLastRawTransactionDataAsync() GetLastTransactionRequest: " + StringFormat(args));
                    // A return of 0 means the dal rejected the request; pending tasks are then
                    // terminated and the rejection handled before throwing, so nothing keeps
                    // waiting for a reply that will not come.
                    var ret = eam.dal.SendAdministrationRequest(args);

                    if (ret == 0)
                    {
                        eventHandler.taskHandler.TerminateAllTasks();

                        eam.dal.HandleMethodRejected();

                        throw new EFTException("Could not get last raw transaction data");
                    }

                    // CheckError comes after reading the result so that an error stored by the
                    // handler wins over whatever result was produced.
                    var result = eventHandler.taskHandler.GetRawTransactionResult();

                    CheckError("Could not get last raw transaction data");

                    PluginLogger.Log(LoggingLevel.Info, "GetLastRawTransactionDataAsync() " + result);

                    return result;
                });

                return task;
            }
            catch (EngineException ex)
            {
                PluginLogger.Log(LoggingLevel.Error, "GetLastRawTransactionDataAsync() Exception occurred: " + ex.Message);
                throw;
            }
            catch (Exception ex)
            {
                PluginLogger.Log(LoggingLevel.Error, "GetLastRawTransactionDataAsync() Exception occurred: " + ex.Message);
                throw new EFTException(EFTException.EFTErrorCode.Unknown, "Could not get last raw transaction data");
            }
        }

        /// <summary>
        /// Asks the terminal for its last receipt and then its last transaction, waiting for the
        /// terminal-ready event between the two requests, and returns the transaction response.
        /// </summary>
        public Task<TransactionResponse> GetLastTransactionAsync()
        {
            PluginLogger.Log(LoggingLevel.Info, "GetLastTransactionAsync()");

            try
            {
                Task<TransactionResponse> task = Task.Run(async () =>
                {
                    eventHandler.taskHandler = new TaskHandler();

                    await AssertConnectionOrReconnect("GetLastTransactionAsync()");

                    // Armed once before both requests; the single transaction task supplies the
                    // result read after the second request.
                    eventHandler.taskHandler.StartTransactionTask();

                    eventHandler.taskHandler.StartTerminalReadyEventTask();

                    // Both requests are built up front from the current operator ID.
                    AdministrationArgs argsGetLastReceiptRequest = RequestHandler.CreateGetLastReceiptRequest(operID);
                    AdministrationArgs argsGetLastTransactionRequest = RequestHandler.CreateGetLastTransactionRequest(operID);

                    PluginLogger.Log(LoggingLevel.Debug, "GetLastTransactionAsync() GetLastReceiptRequest: " + StringFormat(argsGetLastReceiptRequest));
                    var receiptRet = eam.dal.SendAdministrationRequest(argsGetLastReceiptRequest);

                    if (receiptRet == 0)
                    {
                        eventHandler.taskHandler.TerminateAllTasks();

                        eam.dal.HandleMethodRejected();

                        throw new EFTException("Could not get last transaction");
                    }

                    // Consumes the ready event armed before the receipt request, then arms a new
                    // one for the second request.
                    eventHandler.taskHandler.GetTerminalReadyEvent();

                    eventHandler.taskHandler.StartTerminalReadyEventTask();
                    
                    PluginLogger.Log(LoggingLevel.Debug, "GetLastTransactionAsync() GetLastTransactionRequest: " + StringFormat(argsGetLastTransactionRequest));
                    var transactionRet = eam.dal.SendAdministrationRequest(argsGetLastTransactionRequest);

                    if (transactionRet == 0)
                    {
                        eventHandler.taskHandler.TerminateAllTasks();

                        eam.dal.HandleMethodRejected();

                        throw new EFTException("Could not get last transaction");
                    }

                    var lastTransactionResult = eventHandler.taskHandler.GetTransactionResult();

                    CheckError("Could not get last transaction");

                    // Unlike the other operations, validation uses the type reported in the
                    // response itself, since the last transaction may be of any kind.
                    TransactionResponseValidationService.ValidateTransactionResponse(lastTransactionResult, lastTransactionResult.TransactionType, this, PluginLogger.GetLogHandle());

                    return lastTransactionResult;
                });

                return task;
            }
            catch (EngineException ex)
            {
                PluginLogger.Log(LoggingLevel.Error, "GetLastTransactionAsync() Exception occurred: " + ex.Message);
                throw;
            }
            catch (Exception ex)
            {
                PluginLogger.Log(LoggingLevel.Error, "GetLastTransactionAsync() Exception occurred: " + ex.Message);
                throw new EFTException(EFTException.EFTErrorCode.Unknown, "Could not get last transaction");
            }
        }

        /// <summary>
        /// Sends a purchase and returns the validated response; the amount fields in the response
        /// are copied from the request by BaxiTransferAmount.
        /// </summary>
        public Task<TransactionResponse> PurchaseAsync(PurchaseRequest purchaseRequest)
        {
            PluginLogger.Log(LoggingLevel.Info, "PurchaseAsync()");

            try
            {
                Task<TransactionResponse> task = Task.Run(async () =>
                {
                    eventHandler.taskHandler = new TaskHandler();

                    await AssertConnectionOrReconnect("PurchaseAsync()");

                    eventHandler.taskHandler.StartTransactionTask();

                    eventHandler.taskHandler.StartTerminalReadyEventTask();

                    // Request arguments are built from the purchase and the operator ID; the flags
                    // above say cashback comes from the POS, so it travels in these arguments.
                    TransferAmountArgs args = RequestHandler.CreatePurchaseRequest(purchaseRequest, operID);

                    var transactionResult = BaxiTransferAmount(purchaseRequest, args, TransactionType.Purchase, "PurchaseAsync()");

                    // Checked before validation so a handler error is raised as EngineException or
                    // EFTException rather than as a validation failure.
                    CheckError("Could not complete the purchase");

                    MelveDex.Core.TransactionResponseValidationService.ValidateTransactionResponse(transactionResult, TransactionType.Purchase, this, PluginLogger.GetLogHandle());

                    return transactionResult;
                });

                return task;
            }
            catch (EngineException ex)
            {
                PluginLogger.Log(LoggingLevel.Error, "PurchaseAsync() Exception occurred: " + ex.Message);
                throw;
            }
            catch (Exception ex)
            {
                PluginLogger.Log(LoggingLevel.Error, "PurchaseAsync() Exception occurred: " + ex.Message);
                throw new EFTException(EFTException.EFTErrorCode.Unknown, "Could not complete the purchase");
            }
        }

        /// <summary>
        /// Same flow as PurchaseAsync but with force-offline arguments; the response is still typed
        /// and validated as a Purchase.
        /// </summary>
        public Task<TransactionResponse> PurchaseOfflineAsync(PurchaseRequest purchaseRequest)
        {
            PluginLogger.Log(LoggingLevel.Info, "PurchaseOfflineAsync()");

            try
            {
                Task<TransactionResponse> task = Task.Run(async () =>
                {
                    eventHandler.taskHandler = new TaskHandler();

                    await AssertConnectionOrReconnect("PurchaseOfflineAsync()");

                    eventHandler.taskHandler.StartTransactionTask();

                    eventHandler.taskHandler.StartTerminalReadyEventTask();

                    // The only difference from a normal purchase is the argument builder used
                    // here.
                    TransferAmountArgs args = RequestHandler.CreateForceOfflineRequest(purchaseRequest, operID);

                    var transactionResult = BaxiTransferAmount(purchaseRequest, args, TransactionType.Purchase, "PurchaseOfflineAsync()");

                    CheckError("Could not complete the offline purchase");

                    TransactionResponseValidationService.ValidateTransactionResponse(transactionResult, TransactionType.Purchase, this, PluginLogger.GetLogHandle());

                    return transactionResult;
                });

                return task;
            }
            catch (EngineException ex)
            {
                PluginLogger.Log(LoggingLevel.Error, "PurchaseOfflineAsync() Exception occurred: " + ex.Message);
                throw;
            }
            catch (Exception ex)
            {
                PluginLogger.Log(LoggingLevel.Error, "PurchaseOfflineAsync() Exception occurred: " + ex.Message);
                throw new EFTException(EFTException.EFTErrorCode.Unknown, "Could not complete the offline purchase");
            }
        }

        /// <summary>
        /// Standalone refund (IsReferencedRefund is false), sent and validated as
        /// TransactionType.Refund.
        /// </summary>
        public Task<TransactionResponse> RefundAsync(RefundRequest refundRequest)
        {
            PluginLogger.Log(LoggingLevel.Info, "RefundAsync()");

            try
            {
                Task<TransactionResponse> task = Task.Run(async () =>
                {
                    eventHandler.taskHandler = new TaskHandler();

                    await AssertConnectionOrReconnect("RefundAsync()");

                    eventHandler.taskHandler.StartTransactionTask();

                    eventHandler.taskHandler.StartTerminalReadyEventTask();

                    TransferAmountArgs args = RequestHandler.CreateRefundRequest(refundRequest, operID);

                    var transactionResult = BaxiTransferAmount(refundRequest, args, TransactionType.Refund, "RefundAsync()");

                    CheckError("Could not complete the refund");

                    MelveDex.Core.TransactionResponseValidationService.ValidateTransactionResponse(transactionResult, TransactionType.Refund, this, PluginLogger.GetLogHandle());

                    return transactionResult;
                });

                return task;
            }
            catch (EngineException ex)
            {
                PluginLogger.Log(LoggingLevel.Error, "RefundAsync() Exception occurred: " + ex.Message);
                throw;
            }
            catch (Exception ex)
            {
                PluginLogger.Log(LoggingLevel.Error, "RefundAsync() Exception occurred: " + ex.Message);
                throw new EFTException(EFTException.EFTErrorCode.Unknown, "Could not complete the refund");
            }
        }

        /// <summary>
        /// Voids a transaction via a transfer-amount request built from the VoidRequest and
        /// validates the response as TransactionType.Void.
        /// </summary>
        public Task<TransactionResponse> VoidAsync(VoidRequest voidRequest)
        {
            PluginLogger.Log(LoggingLevel.Info, "VoidAsync()");

            try
            {
                Task<TransactionResponse> task = Task.Run(async () =>
                {
                    eventHandler.taskHandler = new TaskHandler();

                    await AssertConnectionOrReconnect("VoidAsync()");

                    eventHandler.taskHandler.StartTransactionTask();

                    eventHandler.taskHandler.StartTerminalReadyEventTask();

                    TransferAmountArgs args = RequestHandler.CreateVoidRequest(voidRequest, operID);

                    TransactionResponse transactionResult = BaxiTransferAmount(voidRequest, args, TransactionType.Void, "VoidAsync()");

                    CheckError("Could not void the transaction");

                    MelveDex.Core.TransactionResponseValidationService.ValidateTransactionResponse(transactionResult, TransactionType.Void, this, PluginLogger.GetLogHandle());

                    return transactionResult;
                });

                return task;
            }
            catch (EngineException ex)
            {
                PluginLogger.Log(LoggingLevel.Error, "VoidAsync() Exception occurred: " + ex.Message);
                throw;
            }
            catch (Exception ex)
            {
                PluginLogger.Log(LoggingLevel.Error, "VoidAsync() Exception occurred: " + ex.Message);
                throw new EFTException(EFTException.EFTErrorCode.Unknown, "Could not void the transaction");
            }
        }

        /// <summary>
        /// Requests an X-report and returns it with its receipt marked ReportX.
        /// </summary>
        public Task<ReportResponse> XReportAsync()
        {
            PluginLogger.Log(LoggingLevel.Info, "GetXReportAsync()");

            try
            {
                Task<ReportResponse> task = Task.Run(async () =>
                {
                    eventHandler.taskHandler = new TaskHandler();

                    await AssertConnectionOrReconnect("GetXReportAsync()");

                    // Built before the tasks are armed here; the request is not sent until both
                    // tasks are running.
                    AdministrationArgs args = RequestHandler.CreateGetXReportRequest(operID);

                    eventHandler.taskHandler.StartReportTask();

                    eventHandler.taskHandler.StartTerminalReadyEventTask();

                    var result = eam.dal.SendAdministrationRequest(args);

                    if (result == 0)
                    {
                        eventHandler.taskHandler.TerminateAllTasks();

                        eam.dal.HandleMethodRejected();

                        throw new EFTException("Could not complete X-report");
                    }

                    // The terminal-ready event is consumed after reading the result, so the
                    // returned task completes only after that step.
                    ReportResponse reportResult = eventHandler.taskHandler.GetReportResult();

                    CheckError("Could not complete X-report");

                    // Assumes the report result always carries a Receipt; whatever type it had is
                    // replaced with ReportX.
                    reportResult.Receipt.ReceiptType = ReceiptType.ReportX;

                    eventHandler.taskHandler.GetTerminalReadyEvent();

                    return reportResult;
                });

                return task;
            }
            catch (EngineException ex)
            {
                PluginLogger.Log(LoggingLevel.Error, "GetXReportAsync() Exception occurred: " + ex.Message);
                throw;
            }
            catch (Exception ex)
            {
                PluginLogger.Log(LoggingLevel.Error, "GetXReportAsync() Exception occurred: " + ex.Message);
                throw new EFTException(EFTException.EFTErrorCode.Unknown, "Could not complete X-report");
            }
        }

        /// <summary>
        /// Two-phase report: a settlement request first, then a get-Z-report request, each with its
        /// own report task and ready event; only the second report is returned.
        /// </summary>
        public Task<ReportResponse> ZReportAsync()
        {
            PluginLogger.Log(LoggingLevel.Info, "GetZReportAsync()");

            try
            {
                Task<ReportResponse> task = Task.Run(async () =>
                {
                    eventHandler.taskHandler = new TaskHandler();

                    await AssertConnectionOrReconnect("GetZReportAsync()");

                    AdministrationArgs settlementArgs = RequestHandler.CreateSettlementRequest(operID);

                    eventHandler.taskHandler.StartReportTask();

                    eventHandler.taskHandler.StartTerminalReadyEventTask();

                    PluginLogger.Log(LoggingLevel.Info, "Starting settlement");

                    var result = eam.dal.SendAdministrationRequest(settlementArgs);

                    if (result == 0)
                    {
                        eventHandler.taskHandler.TerminateAllTasks();

                        eam.dal.HandleMethodRejected();

                        throw new EFTException("Could not complete Z-report");
                    }

                    // The settlement's report result is discarded; only an error recorded for it
                    // matters, through the CheckError that follows.
                    eventHandler.taskHandler.GetReportResult();

                    CheckError("Could not complete Z-report");

                    // Consumes the ready event from the settlement, then arms a new ready event
                    // and report task before sending the Z-report request.
                    eventHandler.taskHandler.GetTerminalReadyEvent();

                    eventHandler.taskHandler.StartTerminalReadyEventTask();

                    AdministrationArgs zReportArgs = RequestHandler.CreateGetZReportRequest(operID);

                    eventHandler.taskHandler.StartReportTask();

                    PluginLogger.Log(LoggingLevel.Info, "Getting Z-report");

                    var zresult = eam.dal.SendAdministrationRequest(zReportArgs);

                    if (zresult == 0)
                    {
                        eventHandler.taskHandler.TerminateAllTasks();

                        eam.dal.HandleMethodRejected();

                        throw new EFTException("Could not complete Z-report");
                    }

                    ReportResponse reportResult = eventHandler.taskHandler.GetReportResult();

                    CheckError("Could not complete Z-report");

                    // The receipt type is set to ReportZ whatever the terminal returned.
                    reportResult.Receipt.ReceiptType = ReceiptType.ReportZ;

                    // The full receipt text is logged at Info level.
                    PluginLogger.Log(LoggingLevel.Info, "Z-Report: \n" + reportResult.Receipt.GetReceiptText());

                    eventHandler.taskHandler.GetTerminalReadyEvent();

                    return reportResult;
                });

                return task;
            }
            catch (EngineException ex)
            {
                PluginLogger.Log(LoggingLevel.Error, "GetZReportAsync() Exception occurred: " + ex.Message);
                throw;
            }
            catch (Exception ex)
            {
                PluginLogger.Log(LoggingLevel.Error, "GetZReportAsync() Exception occurred: " + ex.Message);
                throw new EFTException(EFTException.EFTErrorCode.Unknown, "Could not complete Z-report");
            }
        }

        /// <summary>
        /// Sends a cancel administration request without creating a new TaskHandler and without
        /// checking the connection, so the shared handler of an operation already in progress is
        /// left untouched.
        /// </summary>
        public Task CancelAsync()
        {
            try
            {
                Task task = Task.Run(() =>
                {
                    AdministrationArgs args = RequestHandler.CreateCancelRequest(operID);
                    // The return value is discarded, so a rejected cancel is not reported to the
                    // caller.
                    eam.dal.SendAdministrationRequest(args);
                });

                return task;
            }
            catch (EngineException ex)
            {
                PluginLogger.Log(LoggingLevel.Error, "CancelAsync() Exception occurred: " + ex.Message);
                throw;
            }
            catch (Exception ex)
            {
                PluginLogger.Log(LoggingLevel.Error, "CancelAsync() Exception occurred: " + ex.Message);
                throw new EFTException(EFTException.EFTErrorCode.Unknown, "Could not cancel the transaction");
            }
        }

        /// <summary>
        /// Pre-authorisation using purchase data; sent and validated as TransactionType.PreAuth.
        /// </summary>
        public Task<TransactionResponse> PreAuthAsync(PurchaseRequest purchaseRequest)
        {
            try
            {
                Task<TransactionResponse> task = Task.Run(async () =>
                {
                    eventHandler.taskHandler = new TaskHandler();

                    await AssertConnectionOrReconnect("PreAuth()");

                    eventHandler.taskHandler.StartTransactionTask();

                    eventHandler.taskHandler.StartTerminalReadyEventTask();

                    TransferAmountArgs args = RequestHandler.CreatePreAuthRequest(purchaseRequest, operID);

                    var transactionResult = BaxiTransferAmount(purchaseRequest, args, TransactionType.PreAuth, "PreAuth()");                    

                    CheckError("Could not complete the pre-auth");

                    MelveDex.Core.TransactionResponseValidationService.ValidateTransactionResponse(transactionResult, TransactionType.PreAuth, this, PluginLogger.GetLogHandle());

                    return transactionResult;
                });

                return task;
            }
            catch (EngineException ex)
            {
                PluginLogger.Log(LoggingLevel.Error, "PreAuth() Exception occurred: " + ex.Message);
                throw;
            }
            catch (Exception ex)
            {
                PluginLogger.Log(LoggingLevel.Error, "PreAuth() Exception occurred: " + ex.Message);
                throw new EFTException(EFTException.EFTErrorCode.Unknown, "Could not complete the pre-auth");
            }
        }

        /// <summary>
        /// Completes an earlier pre-authorisation identified by OriginalIds.AdditionalId.
        /// </summary>
        public Task<TransactionResponse> FinalizePreAuthAsync(FinalizePreAuthRequest finalizePreAuthRequest)
        {
            try
            {
                Task<TransactionResponse> task = Task.Run(async () =>
                {
                    // Null OriginalIds or an empty AdditionalId both fail here, inside the task,
                    // before the handler is replaced or the connection touched; the caller sees
                    // this as a faulted task.
                    if (string.IsNullOrEmpty(finalizePreAuthRequest.OriginalIds?.AdditionalId))
                    {
                        throw new EFTArgumentException(EFTException.EFTErrorCode.ArgumentMissing, ParamName.Reference, "Original additional ID is required to finalize pre-authorization");
                    }

                    eventHandler.taskHandler = new TaskHandler();

                    await AssertConnectionOrReconnect("FinalizePreAuthAsync()");

                    eventHandler.taskHandler.StartTransactionTask();

                    eventHandler.taskHandler.StartTerminalReadyEventTask();

                    TransferAmountArgs args = RequestHandler.CreateFinalizePreAuthRequest(finalizePreAuthRequest, operID);

                    // Validation uses TransactionType.FinalizePreAuth, which BaxiTransferAmount
                    // also writes into the response.
                    var transactionResult = BaxiTransferAmount(finalizePreAuthRequest, args, TransactionType.FinalizePreAuth, "FinalizePreAuthAsync()");

                    CheckError("Could not finalize the pre-auth");

                    MelveDex.Core.TransactionResponseValidationService.ValidateTransactionResponse(transactionResult, TransactionType.FinalizePreAuth, this, PluginLogger.GetLogHandle());

                    return transactionResult;
                });

                return task;
            }
            catch (EngineException ex)
            {
                PluginLogger.Log(LoggingLevel.Error, "FinalizePreAuthAsync() Exception occurred: " + ex.Message);
                throw;
            }
            catch (Exception ex)
            {
                PluginLogger.Log(LoggingLevel.Error, "FinalizePreAuthAsync() Exception occurred: " + ex.Message);
                throw new EFTException(EFTException.EFTErrorCode.Unknown, "Could not finalize the pre-auth");
            }
        }

        /// <summary>
        /// Changes the amount of an existing pre-authorisation referenced by
        /// OriginalIds.AdditionalId.
        /// </summary>
        public Task<TransactionResponse> UpdatePreAuthAsync(PurchaseRequest purchaseRequest)
        {
            try
            {
                Task<TransactionResponse> task = Task.Run(async () =>
                {
                    if (string.IsNullOrEmpty(purchaseRequest.OriginalIds?.AdditionalId))
                    {
                        throw new EFTArgumentException(EFTException.EFTErrorCode.ArgumentMissing, ParamName.Reference, "Original additional ID is required to update pre-authorization");
                    }

                    eventHandler.taskHandler = new TaskHandler();

                    await AssertConnectionOrReconnect("UpdatePreAuthAsync()");

                    eventHandler.taskHandler.StartTransactionTask();

                    eventHandler.taskHandler.StartTerminalReadyEventTask();

                    TransferAmountArgs updateArgs = RequestHandler.CreateUpdatePreAuthRequest(purchaseRequest, operID);

                    var transactionResult = BaxiTransferAmount(purchaseRequest, updateArgs, TransactionType.UpdatePreAuth, "UpdatePreAuthAsync()");

                    CheckError("Could not update the pre-auth");

                    // The earlier check guarantees OriginalIds is non-null here; the response is
                    // given the original pre-auth reference, replacing whatever the terminal
                    // returned, before validation.
                    transactionResult.Ids.AdditionalId = purchaseRequest.OriginalIds.AdditionalId;

                    MelveDex.Core.TransactionResponseValidationService.ValidateTransactionResponse(transactionResult, TransactionType.UpdatePreAuth, this, PluginLogger.GetLogHandle());

                    return transactionResult;
                });

                return task;
            }
            catch (EngineException ex)
            {
                PluginLogger.Log(LoggingLevel.Error, "UpdatePreAuthAsync() Exception occurred: " + ex.Message);
                throw;
            }
            catch (Exception ex)
            {
                PluginLogger.Log(LoggingLevel.Error, "UpdatePreAuthAsync() Exception occurred: " + ex.Message);
                throw new EFTException(EFTException.EFTErrorCode.Unknown, "Could not update the pre-auth");
            }
        }

        /// <summary>
        /// Cancels a pre-authorisation referenced by OriginalIds.AdditionalId, using a VoidRequest
        /// as input.
        /// </summary>
        public Task<TransactionResponse> CancelPreAuthAsync(VoidRequest voidRequest)
        {
            try
            {
                Task<TransactionResponse> task = Task.Run(async () =>
                {
                    // Same precondition as finalize and update: no reference, no request is sent.
                    if (string.IsNullOrEmpty(voidRequest.OriginalIds?.AdditionalId))
                    {
                        throw new EFTArgumentException(EFTException.EFTErrorCode.ArgumentMissing, ParamName.Reference, "Original additional ID is required to cancel pre-authorization");
                    }

                    eventHandler.taskHandler = new TaskHandler();

                    await AssertConnectionOrReconnect("CancelPreAuthAsync()");

                    eventHandler.taskHandler.StartTransactionTask();

                    eventHandler.taskHandler.StartTerminalReadyEventTask();

                    TransferAmountArgs updateArgs = RequestHandler.CreateCancelPreAuthRequest(voidRequest, operID);

                    var transactionResult = BaxiTransferAmount(voidRequest, updateArgs, TransactionType.CancelPreAuth, "CancelPreAuthAsync()");

                    CheckError("Could not cancel the pre-auth");

                    MelveDex.Core.TransactionResponseValidationService.ValidateTransactionResponse(transactionResult, TransactionType.CancelPreAuth, this, PluginLogger.GetLogHandle());

                    return transactionResult;
                });

                return task;
            }
            catch (EngineException ex)
            {
                PluginLogger.Log(LoggingLevel.Error, "CancelPreAuthAsync() Exception occurred: " + ex.Message);
                throw;
            }
            catch (Exception ex)
            {
                PluginLogger.Log(LoggingLevel.Error, "CancelPreAuthAsync() Exception occurred: " + ex.Message);
                throw new EFTException(EFTException.EFTErrorCode.Unknown, "Could not cancel the pre-auth");
            }
        }

        /// <summary>
        /// Shared send path for all amount-based operations; the caller must already have replaced
        /// the handler, checked the connection and armed the transaction and ready tasks.
        /// </summary>
        private TransactionResponse BaxiTransferAmount(BaseRequest request, TransferAmountArgs amountArgs, TransactionType transactionType, string caller)
        {
            // The caller name is used only as a log prefix.
            caller += " ";

            PluginLogger.Log(LoggingLevel.Debug, caller + request.ToString());
            PluginLogger.Log(LoggingLevel.Debug, caller + StringFormat(amountArgs));

            // Set on the handler's response before sending, so the response being filled by the
            // handler carries the type while the reply is assembled.
            eventHandler.taskHandler.transactionResponse.TransactionType = transactionType;
            var ret = eam.dal.SendTransferAmountRequest(amountArgs);

            if (ret == 0)
            {
                eventHandler.taskHandler.TerminateAllTasks();

                eam.dal.HandleMethodRejected();

                // The message is built from the enum name, e.g. TransactionType.FinalizePreAuth
                // gives "Could not complete finalizepreauth.".
                throw new EFTException("Could not complete " + transactionType.ToString().ToLower() + ".");
            }

            TransactionResponse reply = eventHandler.taskHandler.GetTransactionResult();
            // These fields come from the request, not from the terminal reply; a request whose
            // AmountBreakdown is null would fail here.
            reply.Ids.TransactionId = request.TransactionId;
            reply.AmountBreakdown.TaxAmount = request.AmountBreakdown.TaxAmount;            
            reply.AmountBreakdown.CurrencyCode = request.AmountBreakdown.CurrencyCode;
            reply.AmountBreakdown.CashbackAmount = request.AmountBreakdown.CashbackAmount;
            // Set again after reading the reply, so the returned type always matches the operation
            // that was called.
            reply.TransactionType = transactionType;
            // Logged only on success, so ret is non-zero here.
            PluginLogger.Log(LoggingLevel.Debug, caller + "BaxiCtrl.TransferAmount() result: " + ret);

            return reply;
        }

        /// <summary>
        /// Ensures a usable terminal connection before an operation and reconnects when the status
        /// is not Connected or the dal reports that a reload is needed.
        /// </summary>
        private async Task AssertConnectionOrReconnect(string caller)
        {
            var connectionStatus = await eam.GetConnectionStatusAsync();

            // Removing before adding keeps exactly one subscription however many operations run,
            // since removing a handler that is not subscribed has no effect.
            eam.eventHandler.ProgressUpdateEvent -= PublishProgressUpdate;
            eam.eventHandler.ProgressUpdateEvent += PublishProgressUpdate;

            if (!connectionStatus.Equals(ConnectionStatus.Connected) || eam.dal.BaxiReloadRequired())
            {
                await Reconnect(caller);
            }
        }

        /// <summary>
        /// Turns an error stored on the current handler into an exception and clears it first, so a
        /// later CheckError on the same handler (as in the two-phase Z-report) does not report it
        /// again.
        /// </summary>
        private void CheckError(string errorString)
        {
            if (eventHandler.taskHandler.error != null)
            {
                Exception e = eventHandler.taskHandler.error;
                eventHandler.taskHandler.error = null;

                // Engine errors are rethrown as they are; any other stored error is replaced by an
                // EFTException with code Unknown and the caller's message.
                if (e is EngineException)
                {
                    throw e;
                }

                throw new EFTException(EFTException.EFTErrorCode.Unknown, errorString);
            }
        }

        /// <summary>
        /// Full restart of the terminal connection: terminate, drop pending handler tasks,
        /// initialise again, then wait for the reconnect result and a ready event.
        /// </summary>
        private async Task Reconnect(string caller)
        {
            caller += " ";

            PluginLogger.Log(LoggingLevel.Error, caller + "No connection to device - trying to reconnect...");

            await eam.TerminateAsync();

            // Clears tasks left on the current handler before InitAsync, so only the reconnect and
            // ready tasks armed below are pending afterwards.
            eventHandler.taskHandler.TerminateAllTasks();

            await eam.InitAsync();

            // Both tasks are armed after InitAsync has returned and before waiting on the result.
            eventHandler.taskHandler.StartReconnectTask();

            eventHandler.taskHandler.StartTerminalReadyEventTask();

            // Bounded by timeoutMs, e.g. a 30-second setting allows 30000 ms for the reconnect
            // result.
            ConnectionStatus connectionStatus = await eventHandler.taskHandler.GetReconnectResult(timeoutMs);

            if (!connectionStatus.Equals(ConnectionStatus.Connected))
            {
                PluginLogger.Log(LoggingLevel.Error, caller + "Could not establish connection with the terminal");
                // Raised as EAException with ConnectionFailed, not as EFTException, so callers see
                // a connection-type failure.
                throw new EAException(EAException.EAErrorCode.ConnectionFailed, "Could not establish connection with the terminal");
            }

            // terminal might not be ready just after establishing the connection
            await Task.Delay(3000);

            // Consumes the ready event armed before the reconnect wait.
            eventHandler.taskHandler.GetTerminalReadyEvent();

            PluginLogger.Log(LoggingLevel.Info, caller + "Reconnected to device");
        }

        /// <summary>
        /// Logs the message and forwards it to ProgressUpdate; with no subscribers nothing is
        /// raised.
        /// </summary>
        private void PublishProgressUpdate(string message)
        {
            PluginLogger.Log(LoggingLevel.Debug, "PublishProgressUpdate() Message: " + message);
            ProgressUpdate?.Invoke(message);
        }

        /// <summary>
        /// Builds a one-line debug description of transfer arguments: the type name, then each
        /// field as Name=value separated by "; ", with no separator after OptionalData, all inside
        /// square brackets.
        /// </summary>
        private string StringFormat(TransferAmountArgs args)
        {
            return string.Format("[{0}: ", typeof(TransferAmountArgs))
                    + string.Format("{0}={1}; ", nameof(args.OperID), args.OperID)
                    + string.Format("{0}={1}; ", nameof(args.Type1), args.Type1)
                    + string.Format("{0}={1}; ", nameof(args.Amount1), args.Amount1)
                    + string.Format("{0}={1}; ", nameof(args.Type2), args.Type2)
                    + string.Format("{0}={1}; ", nameof(args.Amount2), args.Amount2)
                    + string.Format("{0}={1}; ", nameof(args.Type3), args.Type3)
                    + string.Format("{0}={1}; ", nameof(args.Amount3), args.Amount3)
                    + string.Format("{0}={1}; ", nameof(args.HostData), args.HostData)
                    + string.Format("{0}={1}; ", nameof(args.ArticleDetails), args.ArticleDetails)
                    + string.Format("{0}={1}; ", nameof(args.PaymentConditionCode), args.PaymentConditionCode)
                    + string.Format("{0}={1}; ", nameof(args.AuthCode), args.AuthCode)
                    + string.Format("{0}={1}", nameof(args.OptionalData), args.OptionalData)
                    + "]";
        }

        /// <summary>
        /// Same format for administration arguments, with the admin code under the literal label
        /// "admCode" followed by OperID.
        /// </summary>
        private string StringFormat(AdministrationArgs args)
        {
            return string.Format("[{0}: ", typeof(AdministrationArgs))
                    + string.Format("{0}={1}; ", "admCode", args.AdmCode)
                    + string.Format("{0}={1}", nameof(args.OperID), args.OperID)
                    + "]";
        }
    }
}
