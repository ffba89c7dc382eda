/*
 * Runs purchases, refunds, last-transaction lookups and settlement reports on the paired terminal,
 * and tells the host, through fixed flags, which payment features it supports. Each operation
 * follows the same path. It checks input, then gets a connection token from EAManagement.
 * Purchases, refunds and reports first write a new GUID to the shared ReceiptId key. The request
 * is sent through EAManagement's DAL, and the raw reply is turned into a domain response by
 * ResponseConstructor. The stored ReceiptId is what the last-transaction calls later query, and
 * ProgressUpdate events report each step to any listener.
 */
using System;
using System.Threading.Tasks;
using MelveDex.Core;
using MelveDex.Domain;
using MelveDex.Domain.EFT;
using MelveDex.Domain.ExternalAccessoryManagement;
using MelveDex.Plugin.Linkly.Cloud.Model.Request;
using MelveDex.Plugin.Linkly.Cloud.Model.Response;

namespace MelveDex.Plugin.Linkly.Cloud
{
    /// <summary>
    /// Needs the concrete EAManagement, because it reads that class's internal settings, key-value
    /// store and DAL.
    /// </summary>
    internal class EFT : IEFT, IPayFeatureFlag, IPED, IReport
    {
        private readonly EAManagement eaManagement;
        private readonly RequestConstructor requestConstructor;
        private readonly ResponseConstructor responseConstructor;

        public event EFTProgressUpdate ProgressUpdate;

        /// <summary>
        /// These flags are constants the host reads to decide what to offer. Cashback may come from
        /// the POS or the terminal, tips only from the terminal, and refunds must reference an
        /// earlier transaction.
        /// </summary>
        public bool IsCashbackFromPOS => true;
        public bool IsCashbackOnTerminal => true;
        public bool IsTipFromPOS => false;
        public bool IsTipOnTerminal => true;
        public bool IsSurchargeFromPOS => false;
        public bool IsTaxFromPOS => false;
        public bool IsManualEntryFromPOS => false;
        public bool IsMOTOFromPOS => false;
        public bool IsTokenInResponse => false;
        public bool IsTokenEFT => false;
        public bool IsReferencedRefund => true;
        public bool IsStandaloneRefund => false;
        public bool IsProductLevelBlocking => true;
        public bool IsVoidAny => false;
        public bool IsVoucher => false;
        public bool IsReceiptInResponse => true;
        /// <summary>
        /// This matches VoidAsync, which always throws NotSupported, so a host that honours this
        /// flag sends a refund instead.
        /// </summary>
        public bool IsVoidHandledAsRefund => true;
        public bool IsForceFlagPossible => false;
        public bool IsInstallmentFromPOS => false;
        public bool IsInstallmentFromPED => false;

        public EFT(IEAManagement eaManagement)
        {
            // Any other IEAManagement implementation is rejected with WrongParameters, so this
            // class never runs with a null eaManagement.
            if (eaManagement is EAManagement)
            {
                this.eaManagement = eaManagement as EAManagement;
                requestConstructor = new RequestConstructor();
                responseConstructor = new ResponseConstructor();
            }
            else
            {
                PluginLogger.Log(LoggingLevel.Error, $"Unknown EA management");
                throw new EAException(EAException.EAErrorCode.WrongParameters, "Unknown EA management");
            }
        }

        /// <summary>
        /// Order matters. Validation runs before a token is requested, so invalid input fails
        /// without any network call. The token is also fetched before the new receipt id is
        /// written, so a token failure leaves the previous ReceiptId in place.
        /// </summary>
        public async Task<TransactionResponse> PurchaseAsync(PurchaseRequest purchaseRequest)
        {
            PluginLogger.Log(LoggingLevel.Verbose,"PurchaseAsync()");
            try
            {
                PublishProgressUpdate("Validating data");
                PluginLogger.Log(LoggingLevel.Messages,"Purchase Request: " + purchaseRequest.ToString());
                VerifyBaseRequestData(purchaseRequest);
                PublishProgressUpdate("Getting token");
                string token = await eaManagement.GetTokenAsync();
                // Overwriting ReceiptId before sending means a later GetLastTransactionAsync
                // queries this purchase even if the send fails or the app stops mid-transaction.
                eaManagement.keyValueStoreService.AddOrUpdateString(SettingType.ReceiptId.ToString(), Guid.NewGuid().ToString());
                string transId = eaManagement.keyValueStoreService.GetString(SettingType.ReceiptId.ToString(), "");
                PublishProgressUpdate("Sending purchase request");
                // The code "P" selects the transaction kind in the request. RefundAsync passes "R"
                // through the same constructor.
                string request = requestConstructor.CreateTransactionRequest(eaManagement.settingsService, purchaseRequest, "P", transId, token);
                string rawResponse = await eaManagement.dal.ProcessTransactionRequestAsync(request, transId, token);
                PublishProgressUpdate("Received purchase response");
                // The original request goes with the raw reply, so the constructor can take
                // details from it when building the response.
                TransactionResponse response = responseConstructor.TransResponseToTransactionResponse(rawResponse, purchaseRequest);
                // Checks the built response against the expected Purchase type before it is
                // returned, logging through the plugin's shared logger.
                TransactionResponseValidationService.ValidateTransactionResponse(response, TransactionType.Purchase, this, PluginLogger.GetLogHandle());
                return response;
            }
            catch (EngineException)
            {
                // Engine exceptions, such as validation or token errors, reach the caller
                // unwrapped. Every other exception becomes a generic EFT Fail with the original as
                // inner exception.
                throw;
            }
            catch (Exception ex)
            {
                PluginLogger.Log(LoggingLevel.Error, $"PurchaseAsync() Exception occurred: {ex}");
                throw new EFTException(EFTException.EFTErrorCode.Fail, "Could not complete the purchase", ex);
            }
        }

        public Task<TransactionResponse> VoidAsync(VoidRequest voidRequest)
        {
            PluginLogger.Log(LoggingLevel.Error, "Void is not supported by Linkly. Please perform Refund.");
            throw new EFTException(EFTException.EFTErrorCode.NotSupported, "Void is not supported by Linkly. Please perform Refund.");
        }

        public async Task<TransactionResponse> RefundAsync(RefundRequest refundRequest)
        {
            PluginLogger.Log(LoggingLevel.Verbose,"RefundAsync()");
            try
            {
                PublishProgressUpdate("Validating data");
                PluginLogger.Log(LoggingLevel.Messages, "Refund Request: " + refundRequest.ToString());
                // Refunds use the same amount and reference checks as purchases, including a
                // non-zero total.
                VerifyBaseRequestData(refundRequest);
                PublishProgressUpdate("Getting token");
                string token = await eaManagement.GetTokenAsync();
                eaManagement.keyValueStoreService.AddOrUpdateString(SettingType.ReceiptId.ToString(), Guid.NewGuid().ToString());
                string transId = eaManagement.keyValueStoreService.GetString(SettingType.ReceiptId.ToString(), "");
                PublishProgressUpdate("Sending refund request");
                string request = requestConstructor.CreateTransactionRequest(eaManagement.settingsService, refundRequest, "R", transId, token);
                string rawResponse = await eaManagement.dal.ProcessTransactionRequestAsync(request, transId, token);
                PublishProgressUpdate("Received refund response");
                TransactionResponse response = responseConstructor.TransResponseToTransactionResponse(rawResponse, refundRequest);
                TransactionResponseValidationService.ValidateTransactionResponse(response, TransactionType.Refund, this, PluginLogger.GetLogHandle());
                return response;
            }
            catch (EngineException)
            {
                throw;
            }
            catch (Exception ex)
            {
                PluginLogger.Log(LoggingLevel.Error, $"RefundAsync() Exception occurred: {ex}");
                throw new EFTException(EFTException.EFTErrorCode.Fail, "Could not complete the refund", ex);
            }
        }

        public async Task<TransactionResponse> GetLastTransactionAsync()
        {
            PluginLogger.Log(LoggingLevel.Verbose,"GetLastTransactionAsync()");
            try
            {
                PublishProgressUpdate("Getting token");
                string token = await eaManagement.GetTokenAsync();
                PublishProgressUpdate("Sending get last transaction request");
                // The status query uses whatever ReceiptId was last stored. X and Z reports also
                // overwrite it, so after a report this looks up the settlement's id. If nothing
                // was ever stored, it passes an empty string.
                string rawResponse = await eaManagement.dal.ProcessTransactionStatusRequestAsync(eaManagement.keyValueStoreService.GetString(SettingType.ReceiptId.ToString(), ""), token, true);
                PublishProgressUpdate("Received get last transaction response");
                // An empty BaseRequest is passed because no original request is known here.
                TransactionResponse response = responseConstructor.TransResponseToTransactionResponse(rawResponse, new BaseRequest());
                // The type to check against is taken from the response itself, since the last
                // operation may have been a purchase or a refund.
                TransactionResponseValidationService.ValidateTransactionResponse(response, response.TransactionType, this, PluginLogger.GetLogHandle());
                return response;
            }
            catch (EngineException)
            {
                throw;
            }
            catch (Exception ex)
            {
                PluginLogger.Log(LoggingLevel.Error, $"GetLastTransactionAsync() Exception occurred: {ex}");
                throw new EFTException(EFTException.EFTErrorCode.Fail, "Could not get last transaction", ex);
            }
        }

        public async Task<string> GetLastRawTransactionDataAsync()
        {
            PluginLogger.Log(LoggingLevel.Verbose,"GetLastRawTransactionDataAsync()");
            try
            {
                PublishProgressUpdate("Getting token");
                string token = await eaManagement.GetTokenAsync();
                PublishProgressUpdate("Sending get last raw transaction request");
                // Sends the same status query as GetLastTransactionAsync but returns the
                // terminal's reply unparsed and unvalidated.
                string response = await eaManagement.dal.ProcessTransactionStatusRequestAsync(eaManagement.keyValueStoreService.GetString(SettingType.ReceiptId.ToString(), ""), token, true);
                PublishProgressUpdate("Received get last raw transaction response");
                PluginLogger.Log(LoggingLevel.Messages, "GetLastRawTransaction Response: " + response.ToString());
                return response;
            }
            catch (EngineException)
            {
                throw;
            }
            catch (Exception ex)
            {
                PluginLogger.Log(LoggingLevel.Error, $"GetLastRawTransactionDataAsync() Exception occurred: {ex}");
                throw new EFTException(EFTException.EFTErrorCode.Fail, "Could not get last raw transaction data", ex);
            }
        }

        public async Task<ReportResponse> XReportAsync()
        {
            PluginLogger.Log(LoggingLevel.Verbose,"GetXReportAsync()");
            try
            {
                PublishProgressUpdate("Getting token");
                string token = await eaManagement.GetTokenAsync();
                // Reports get their own new receipt id too, which replaces the id of the last
                // payment.
                eaManagement.keyValueStoreService.AddOrUpdateString(SettingType.ReceiptId.ToString(), Guid.NewGuid().ToString());
                string transId = eaManagement.keyValueStoreService.GetString(SettingType.ReceiptId.ToString(), "");
                PublishProgressUpdate("Sending pre-settlement request");
                // "P" here selects the settlement kind for the X report. ZReportAsync passes "S"
                // to the same constructor and DAL call.
                string request = requestConstructor.CreateSettlementRequest(eaManagement.settingsService, "P", transId, token);
                string rawResponse = await eaManagement.dal.ProcessSettlementRequestAsync(request, transId, token);
                PublishProgressUpdate("Received pre-settlement response");
                // The receipt type tells the shared converter which report the reply belongs to,
                // since both reports use the same response format.
                ReportResponse response = responseConstructor.SettlementResponseToReportResponse(rawResponse, ReceiptType.XReport);
                PluginLogger.Log(LoggingLevel.Messages, "XReport Response: " + response.ToString());
                return response;
            }
            catch (EngineException)
            {
                throw;
            }
            catch (Exception ex)
            {
                PluginLogger.Log(LoggingLevel.Error, $"GetXReportAsync() Exception occurred: {ex}");
                throw new EFTException(EFTException.EFTErrorCode.Fail, "Could not complete X-report", ex);
            }
        }

        public async Task<ReportResponse> ZReportAsync()
        {
            PluginLogger.Log(LoggingLevel.Verbose,"GetZReportAsync()");
            try
            {
                PublishProgressUpdate("Getting token");
                string token = await eaManagement.GetTokenAsync();
                eaManagement.keyValueStoreService.AddOrUpdateString(SettingType.ReceiptId.ToString(), Guid.NewGuid().ToString());
                string transId = eaManagement.keyValueStoreService.GetString(SettingType.ReceiptId.ToString(), "");
                PublishProgressUpdate("Sending settlement request");
                string request = requestConstructor.CreateSettlementRequest(eaManagement.settingsService, "S", transId, token);
                string rawResponse = await eaManagement.dal.ProcessSettlementRequestAsync(request, transId, token);
                PublishProgressUpdate("Received settlement response");
                ReportResponse response = responseConstructor.SettlementResponseToReportResponse(rawResponse, ReceiptType.ZReport);
                PluginLogger.Log(LoggingLevel.Messages, "ZReport Response: " + response.ToString());
                return response;
            }
            catch (EngineException)
            {
                throw;
            }
            catch (Exception ex)
            {
                PluginLogger.Log(LoggingLevel.Error, $"GetZReportAsync() Exception occurred: {ex}");
                throw new EFTException(EFTException.EFTErrorCode.Fail, "Could not complete Z-report", ex);
            }
        }

        private void PublishProgressUpdate(string message)
        {
            // With no subscribers the event is null and the message is dropped.
            ProgressUpdate?.Invoke(message);
        }

        private void VerifyBaseRequestData(BaseRequest request)
        {
            // A blank client reference is rejected first, before any amount is examined.
            if (string.IsNullOrWhiteSpace(request.TransactionId))
            {
                PluginLogger.Log(LoggingLevel.Error, "Client reference id must have value.");

                throw new EFTArgumentException(EFTException.EFTErrorCode.MandatoryFieldMissing, ParamName.ClientReferenceId, "Client reference id must have value.");
            }

            // This comparison runs before the sign and size checks, so a negative total with a
            // larger cashback fails here. For example, total 10.00 with cashback 15.00 fails here,
            // while 15.00 with 10.00 passes.
            if (request.AmountBreakdown.CashbackAmount > request.AmountBreakdown.TotalAmount)
            {
                PluginLogger.Log(LoggingLevel.Error, "AmountBreakdown.TotalAmount cannot be less than AmountBreakdown.CashbackAmount.");

                throw new EFTArgumentException(EFTException.EFTErrorCode.MandatoryFieldMissing, ParamName.Amount,
                    "AmountBreakdown.TotalAmount cannot be less than AmountBreakdown.CashbackAmount.");
            }

            // The total must be non-zero. Cashback may be zero, which means no cashback.
            VerifyAmount(request.AmountBreakdown.TotalAmount, ParamName.TotalAmount, true);
            VerifyAmount(request.AmountBreakdown.CashbackAmount, ParamName.CashOutAmount);
        }

        private void VerifyAmount(decimal amount, ParamName paramName, bool isRequired = false)
        {
            // The zero check applies only when isRequired is true, and negative amounts are caught
            // by the next check.
            if (isRequired && amount == 0.0M)
            {
                PluginLogger.Log(LoggingLevel.Error, "Amount can't be zero.");

                throw new EFTArgumentException(EFTException.EFTErrorCode.MandatoryFieldMissing, paramName, "Amount can't be zero.");
            }

            if (amount < 0.00M)
            {
                PluginLogger.Log(LoggingLevel.Error, "Amount can't be less than zero.");

                throw new EFTArgumentException(EFTException.EFTErrorCode.MandatoryFieldMissing, paramName,
                    "Amount can't be less than zero.");
            }

            //9999999.99
            if (amount > 999999999 / 100.00M)
            {
                // The limit works out to 9999999.99, so 10000000.00 fails while 9999999.99 passes.
                PluginLogger.Log(LoggingLevel.Error, "Amount is too big, can only be 7 digits.");

                throw new EFTArgumentException(EFTException.EFTErrorCode.MandatoryFieldMissing, paramName,
                    "Amount is too big, can only be 7 digits.");
            }

            // The third byte of the decimal's flags word is its scale, the count of digits after
            // the point. For example, 12.5M has scale 1 and passes, 12.345M has scale 3 and fails,
            // and 12.500M also fails because trailing zeros count.
            if (BitConverter.GetBytes(decimal.GetBits(amount)[3])[2] > 2)
            {
                PluginLogger.Log(LoggingLevel.Error, "Amount has too many decimal digits, max two.");

                throw new EFTArgumentException(EFTException.EFTErrorCode.MandatoryFieldMissing, paramName,
                    "Amount has too many decimal digits, max two.");
            }
        }
    }
}
