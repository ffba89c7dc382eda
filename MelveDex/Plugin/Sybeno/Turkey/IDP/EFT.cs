/*
 * Runs card transactions and reports for one EAManagement. Domain requests are turned into
 * ST_TRANS structures by RequestHandler. ExecutionLoop then drives them step by step through the
 * DAL, and ResponseHandler turns the final state into a TransactionResponse. Purchase, refund and
 * void save the request's transaction id in LocalStore before running, so GetLastTransactionAsync
 * can look that id up later. The Z report reads the bank list, runs one report per non-zero bank
 * id, and puts the merchant receipts behind a dashed line. The raw-data methods and the X report
 * return empty results.
 */
using MelveDex.Plugin.Sybeno.Turkey.IDP.COM;
using MelveDex.Domain;
using MelveDex.Domain.EFT;
using MelveDex.Domain.ExternalAccessoryManagement;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace MelveDex.Plugin.Sybeno.Turkey.IDP
{
    public class EFT : IEFT, IPayFeatureFlag, IPED, IReport, IGetTransaction
    {
        /// <summary>
        /// Supplies the DAL, LocalStore and settings. Its DAL must already be created by InitAsync.
        /// </summary>
        private readonly EAManagement eam;

        /// <summary>
        /// The current handlers are passed into ResponseHandler.ParseResponse on every step of
        /// ExecutionLoop, so a handler added during a transaction takes part from the next step on.
        /// </summary>
        public event EFTProgressUpdate ProgressUpdate;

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

        public bool IsStandaloneRefund => false;

        public bool IsVoidAny => false;

        public bool IsProductLevelBlocking => false;

        public bool IsVoucher => false;

        public bool IsReceiptInResponse => false;

        public bool IsVoidHandledAsRefund => false;

        public bool IsForceFlagPossible => false;

        public bool IsInstallmentFromPOS => false;
        /// <summary>
        /// This is the only capability flag set to true: installments are taken on the PED, not
        /// from the POS.
        /// </summary>
        public bool IsInstallmentFromPED => true;

        public EFT(EAManagement eam)
        {
            this.eam = eam;
        }

        private ST_BANK_LIST GetBanks()
        {
            PluginLogger.Log(LoggingLevel.Debug, "Get bank list");

            ST_BANK_LIST bankIdList = new ST_BANK_LIST();
            // The DAL fills bankIdList by reference, and its return value is handed to
            // ResponseHandler.CheckForError.
            ResponseHandler.CheckForError(eam.DAL.GetBankList(ref bankIdList));
            return bankIdList;
        }

        public Task<TransactionResponse> PurchaseAsync(PurchaseRequest purchaseRequest)
        {
            PluginLogger.Log(LoggingLevel.Debug, "PurchaseAsync()");
            PluginLogger.Log(LoggingLevel.Verbose, "PurchaseRequest: " + purchaseRequest.ToString());

            try
            {
                ST_TRANS trans = RequestHandler.CreatePurchaseRequest(purchaseRequest,eam.GetSettingsService());
                // The id is saved only after the request has been built, so a request that fails
                // to build leaves the previous id stored. Because it is saved before the terminal
                // runs, the id is recorded even if the transaction later fails.
                eam.LocalStore.SaveLastTransaction(purchaseRequest.TransactionId);

                // ExecutionLoop updates the captured trans through ref on a pool thread.
                // Exceptions thrown there surface when the returned task is awaited and do not
                // pass through the catch blocks below, so they are not wrapped in an EFTException.
                return Task.Run(() => ExecutionLoop(ref trans, TransactionType.Purchase));
            }
            catch (EngineException)
            {
                throw;
            }
            catch (Exception e)
            {
                PluginLogger.Log(LoggingLevel.Critical, "Error in purchase: " + e.Message);
                throw new EFTException(EFTException.EFTErrorCode.PluginError, "Could not complete the purchase", e);
            }
        }

        public Task<TransactionResponse> RefundAsync(RefundRequest refundRequest)
        {
            PluginLogger.Log(LoggingLevel.Debug, "RefundAsync()");
            PluginLogger.Log(LoggingLevel.Verbose, "RefundRequest: " + refundRequest.ToString());

            try
            {
                ST_TRANS trans = RequestHandler.CreateRefundRequest(refundRequest, eam.GetSettingsService());
                eam.LocalStore.SaveLastTransaction(refundRequest.TransactionId);

                // Runs the same way as a purchase, with the same limits on which exceptions get
                // wrapped.
                return Task.Run(() => ExecutionLoop(ref trans, TransactionType.Refund));
            }
            catch (EngineException)
            {
                throw;
            }
            catch (Exception e)
            {
                PluginLogger.Log(LoggingLevel.Critical, "Error in refund: " + e.Message);
                throw new EFTException(EFTException.EFTErrorCode.PluginError, "Could not complete the refund", e);
            }
        }

        public Task<TransactionResponse> VoidAsync(VoidRequest voidRequest)
        {
            PluginLogger.Log(LoggingLevel.Debug, "VoidAsync()");
            PluginLogger.Log(LoggingLevel.Verbose, "VoidRequest: " + voidRequest.ToString());
            try
            {
                ST_TRANS trans = RequestHandler.CreateVoidRequest(voidRequest, eam.GetSettingsService());
                eam.LocalStore.SaveLastTransaction(voidRequest.TransactionId);

                // Runs the same way as a purchase; only the request builder and the transaction
                // type differ.
                return Task.Run(() => ExecutionLoop(ref trans, TransactionType.Void));

            }
            catch (EngineException)
            {
                throw;
            }
            catch (Exception e)
            {
                PluginLogger.Log(LoggingLevel.Critical, "Error in void: " + e.Message);
                throw new EFTException(EFTException.EFTErrorCode.PluginError, "Could not void the transaction", e);
            }
        }

        public Task<TransactionResponse> GetLastTransactionAsync()
        {
            PluginLogger.Log(LoggingLevel.Debug, "GetLastTransactionAsync()");

            try
            {
                string lastTransactionId = eam.LocalStore.LastTransactionId;
                // Reuses GetTransactionAsync with only the stored id set, so the lookup runs
                // synchronously on the caller's thread.
                return GetTransactionAsync(new TransactionIdentification { TransactionId = lastTransactionId });
            }
            catch (EngineException)
            {
                throw;
            }
            catch (Exception e)
            {
                PluginLogger.Log(LoggingLevel.Critical, "Error in GetLastTransactionAsync: " + e.Message);
                throw new EFTException(EFTException.EFTErrorCode.PluginError, "Could not get last transaction", e);
            }
        }
        public Task<string> GetLastRawTransactionDataAsync(TransactionIdentification transactionIdentification)
        {
            PluginLogger.Log(LoggingLevel.Debug, "GetLastRawTransactionDataAsync()");

            try
            {
                // Returns an empty string whatever identification is passed.
                return Task.Run(() => "");
            }
            catch (EngineException)
            {
                throw;
            }
            catch (Exception e)
            {
                PluginLogger.Log(LoggingLevel.Critical, "Error in GetLastRawTransactionData: " + e.Message);
                throw new EFTException(EFTException.EFTErrorCode.PluginError, "Could not get last raw transaction data", e);
            }
        }
        public Task<string> GetLastRawTransactionDataAsync()
        {
            PluginLogger.Log(LoggingLevel.Debug, "GetLastRawTransactionDataAsync()");

            try
            {
                return Task.Run(() => "");
            }
            catch (EngineException)
            {
                throw;
            }
            catch (Exception e)
            {
                PluginLogger.Log(LoggingLevel.Critical, "Error in GetLastRawTransactionData: " + e.Message);
                throw new EFTException(EFTException.EFTErrorCode.PluginError, "Could not get last raw transaction data", e);
            }
        }

        private void PublishProgressUpdate(string message)
        {
            PluginLogger.Log(LoggingLevel.Debug, $"{nameof(PublishProgressUpdate)}(): Message={message}");
            ProgressUpdate?.Invoke(message);
        }

        public Task<ReportResponse> XReportAsync()
        {
            PluginLogger.Log(LoggingLevel.Debug, "GetXReportAsync()");

            try
            {
                // The X report is an empty ReportResponse with no receipts.
                return Task.Run(() => new ReportResponse());
            }
            catch (EngineException)
            {
                throw;
            }
            catch (Exception e)
            {
                PluginLogger.Log(LoggingLevel.Critical, "Error in XReport" + e.Message);
                throw new EFTException(EFTException.EFTErrorCode.PluginError, "Could not complete X-report");
            }
        }

        public async Task<ReportResponse> ZReportAsync()
        {
            PluginLogger.Log(LoggingLevel.Debug, "GetZReportAsync()");

            try
            {
                ReportResponse response = new ReportResponse();
                // The width comes from Misc_ReceiptLineWidth, whose default is 44, and is used
                // both for the header line and for failed-bank receipts.
                int receiptWidth = eam.GetSettingsService().GetValueInt(MelveDex.Domain.ExternalAccessoryManagement.SettingType.Misc_ReceiptLineWidth);

                List<Receipt> reports = new List<Receipt>()
                {
                    new Receipt()
                    {
                        Lines = new List<ReceiptLine>()
                        {
                            new ReceiptLine()
                            {
                                // A width of 44 gives a line of 44 dashes. A negative width makes
                                // the string constructor throw, and the general catch then turns
                                // that into a PluginError.
                                Line = new string('-', receiptWidth)
                            }
                        }
                    }
                };

                ST_BANK_LIST banks = GetBanks();
                foreach (ushort bankId in banks.BankIdList)
                {
                    // A zero id is logged and skipped, so it adds no receipt.
                    if (bankId == 0)
                    {
                        PluginLogger.Log(LoggingLevel.Error, "Invalid bank in Z Report");
                        continue;
                    }

                    TransactionResponse transactionResponse = null;
                    // GetZReport returns null only when the accessory is not connected. This loop
                    // retries once a second with no limit, so the report waits until a connection
                    // exists. Thread.Sleep blocks the thread that runs this async method.
                    while (transactionResponse == null)
                    {
                        transactionResponse = await GetZReport(bankId, receiptWidth);
                        if (transactionResponse == null)
                        {
                            // When the transaction is nullptr, it may be beacause we need to wait, so we should retry
                            System.Threading.Thread.Sleep(1000);
                        }
                    }
                    // Every non-zero bank adds one receipt. A bank that failed adds the receipt
                    // built by GetFailedZReportResponse, so the remaining banks still run.
                    reports.Add(transactionResponse.MerchantReceipt);
                }

                // The dashed line comes first, followed by one merchant receipt per bank in
                // bank-list order.
                return ResponseHandler.GetReportResponse(reports, ReceiptType.ZReport);
            }
            catch (EngineException)
            {
                throw;
            }
            catch (Exception e)
            {
                PluginLogger.Log(LoggingLevel.Critical, "Error in ZReport" + e.Message);
                // Unlike the transaction methods, this exception does not carry the original as
                // its inner exception.
                throw new EFTException(EFTException.EFTErrorCode.PluginError, "Could not complete Z-report");
            }
        }

        public Task<TransactionResponse> GetTransactionAsync(TransactionIdentification originalIds)
        {
            PluginLogger.Log(LoggingLevel.Debug, "GetTransactionAsync()");

            try
            {
                ST_TRANS request = RequestHandler.CreateGetTransactionRequest(originalIds);
                // The DAL fills request by reference on the caller's thread. Only the conversion
                // into a TransactionResponse runs on the pool.
                eam.DAL.LastTransactionLookup(ref request);
                return Task.Run(() => ResponseHandler.ProcessTransactionResponse(request, false));
            }
            catch (EngineException)
            {
                throw;
            }
            catch (Exception e)
            {
                PluginLogger.Log(LoggingLevel.Critical, "Error in GetTransaction: " + e.Message);
                throw new EFTException(EFTException.EFTErrorCode.PluginError, "Could not get the transaction", e);
            }
        }

        public Task<string> GetRawTransactionAsync(TransactionIdentification originalIds)
        {
            PluginLogger.Log(LoggingLevel.Debug, "GetRawTransactionAsync()");

            try
            {
                return Task.Run(() => "");
            }
            catch (EngineException)
            {
                throw;
            }
            catch (Exception e)
            {
                PluginLogger.Log(LoggingLevel.Critical, "Error in GetRawTransactionData: " + e.Message);
                throw new EFTException(EFTException.EFTErrorCode.PluginError, "Could not get the raw transaction data", e);
            }
        }

        /// <summary>
        /// Drives one transaction to its end. Each pass sends the current stTrans to the DAL with
        /// the current timeout. ParseResponse then updates stTrans and nextTimeout, and sets
        /// transactionResponse once a final answer exists. The first step uses 90000, and later
        /// steps use whatever ParseResponse sets. There is no limit on the number of passes.
        /// </summary>
        private TransactionResponse ExecutionLoop(ref ST_TRANS stTrans, TransactionType transType, bool IsFromEOD = false)
        {
            TransactionResponse transactionResponse = null;
            uint nextTimeout = 90000u;
            while (transactionResponse == null)
            {
                ResponseHandler.ParseResponse(eam.DAL.ExecuteTransactionStep(ref stTrans, nextTimeout), ref stTrans, ref nextTimeout, ProgressUpdate, IsFromEOD, out transactionResponse);
            }

            // Z report runs skip this verbose dump of the response.
            if (!IsFromEOD)
            {
                PluginLogger.Log(LoggingLevel.Verbose, transactionResponse.ToString());
            }
            return transactionResponse;
        }

        /// <summary>
        /// Runs the report for one bank. The same generated TUID is used for the first request and
        /// for any follow-up request. If the first run ends pending and processing, it waits one
        /// second and looks the transaction up by its returned Ids. Only if that lookup says
        /// Authorized does it run the report again with the returned batch number to fetch the
        /// receipt. Any other lookup result is returned as it is, and there is only one retry.
        /// </summary>
        private async Task<TransactionResponse> GetZReport(ushort bank, int receiptWidth)
        {
            try
            {
                TransactionResponse transactionResponse = new TransactionResponse();
                string tuid = eam.DAL.GenerateTUID();
                ST_TRANS stTransReq = RequestHandler.CreateZReportRequest(bank, tuid, eam.GetSettingsService(),"");
                transactionResponse = ExecutionLoop(ref stTransReq, TransactionType.ZReport, true);

                if (transactionResponse.ResultCode == ResultCode.TransactionPending && transactionResponse.AuthorizationStatus == AuthorizationStatus.Processing)
                {
                    PluginLogger.Log(LoggingLevel.Debug, "Report not complete, retrying");
                    Thread.Sleep(1000);
                    transactionResponse = await GetTransactionAsync(transactionResponse.Ids);
                    if (transactionResponse.AuthorizationStatus == AuthorizationStatus.Authorized)
                    {
                        PluginLogger.Log(LoggingLevel.Debug, "Report completed, getting report receipt for bank: " + bank);
                        stTransReq = RequestHandler.CreateZReportRequest(bank, tuid, eam.GetSettingsService(), transactionResponse.Ids.BatchNumber);
                        transactionResponse = ExecutionLoop(ref stTransReq, TransactionType.ZReport, true);
                    }
                }

                return transactionResponse;
            }
            catch (Exception e)
            {
                // A missing accessory returns null so the caller retries this bank. Any other
                // failure becomes a failed report for this bank.
                if (e is EAException eaException && eaException.ErrorCode == EAException.EAErrorCode.AccessoryNotConnected)
                {
                    // If the accessory is not connected, we are waiting for the tendermanager to connect. So return null
                    return null;
                }
                PluginLogger.Log(LoggingLevel.Critical, "Z report failed for bank: " + bank);
                return ResponseHandler.GetFailedZReportResponse(bank, receiptWidth);
            }
        }
    }
}
