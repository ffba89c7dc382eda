/*
 * Builds the JSON request bodies for pairing, tokens, transactions, reprints and settlements from
 * plugin settings and domain request objects. Each body is serialized with Json.NET and returned
 * as a string. Transactions, reprints and settlements share one wrapper type holding a single
 * child request, and each method fills only the fields its operation needs. Money amounts are
 * turned into whole cents as strings by ConvertAmountToCents.
 */
using MelveDex.Domain;
using MelveDex.Domain.EFT;
using MelveDex.Domain.ExternalAccessoryManagement;
using Newtonsoft.Json;

namespace MelveDex.Plugin.Linkly.Cloud.Model.Request
{
    /// <summary>
    /// Request contructor class
    /// </summary>
    internal class RequestConstructor
    {
        /// <summary>
        /// Create a pairing request object
        /// </summary>
        /// <param name="settingsService">ISettingsService</param>
        /// <param name="pin">Pairing PIN</param>
        /// <returns>Stringified request data</returns>
        public string CreatePairRequest(ISettingsService settingsService, string pin = null)
        {
            // Username and password come from settings. PairCode is whatever PIN is passed and
            // stays null when the caller omits it.
            var pairRequest = new LinklyPairRequest
            {
                Username = settingsService.GetValueString(SettingType.Username),
                Password = settingsService.GetValueString(SettingType.Password),
                PairCode = pin
            };

            return JsonConvert.SerializeObject(pairRequest);
        }

        /// <summary>
        /// Create a token request object
        /// </summary>
        /// <param name="settingsService">ISettingsService</param>
        /// <param name="secret">Secret for token</param>
        /// <returns>Stringified request data</returns>
        public string CreateTokenRequest(ISettingsService settingsService, string secret)
        {
            // Combines the caller's secret with the POS identity values read from settings.
            var tokenRequest = new LinklyTokenRequest
            {
                Secret = secret,
                PosName = settingsService.GetValueString(SettingType.PosName),
                PosVersion = settingsService.GetValueString(SettingType.PosVersion),
                PosId = settingsService.GetValueString(SettingType.PosId),
                PosVendorId = settingsService.GetValueString(SettingType.PosVendorId)
            };

            return JsonConvert.SerializeObject(tokenRequest);
        }

        /// <summary>
        /// Create a transaction request object
        /// </summary>
        /// <param name="settingsService">ISettingsService</param>
        /// <param name="transRequest">Transaction request</param>
        /// <param name="txnType">Linkly transaction type</param>
        /// <param name="sessionId">Linkly session ID</param>
        /// <param name="token">Authentication token for the request</param>
        /// <returns>Stringified request data</returns>
        public string CreateTransactionRequest(ISettingsService settingsService, BaseRequest transRequest, string txnType, string sessionId, string token)
        {
            var transactionRequest = new TransactionRequest();
            transactionRequest.Request = new TransactionChildRequest();
            transactionRequest.Request.Merchant = settingsService.GetValueString(SettingType.Merchant);
            transactionRequest.Request.TxnType = txnType;
            // Starts from the full total. The branch below splits it when cashback is present.
            transactionRequest.Request.AmtPurchase = ConvertAmountToCents(transRequest.AmountBreakdown.TotalAmount);
            if (transRequest.AmountBreakdown.CashbackAmount > 0)
            {
                // With a total of 50.00 and cashback of 20.00, AmtPurchase becomes "3000" and
                // AmtCash becomes "2000". Without cashback, AmtCash is left unset.
                transactionRequest.Request.AmtPurchase = ConvertAmountToCents(transRequest.AmountBreakdown.TotalAmount - transRequest.AmountBreakdown.CashbackAmount);
                transactionRequest.Request.AmtCash = ConvertAmountToCents(transRequest.AmountBreakdown.CashbackAmount);
            }
            transactionRequest.Request.TxnRef = transRequest.TransactionId;
            transactionRequest.Request.Application = settingsService.GetValueString(SettingType.ApplicationName);
            // The boolean setting is sent as the string "1" or "0".
            transactionRequest.Request.CutReceipt = settingsService.GetValueBool(SettingType.PrintToCustomerReceipt) ? "1" : "0";
            transactionRequest.Request.ReceiptAutoPrint = settingsService.GetValueString(SettingType.PrintMerchantReceipt);
            transactionRequest.Request.CurrencyCode = transRequest.AmountBreakdown.CurrencyCode.ToString();
            transactionRequest.Request.PurchaseAnalysisData = new PurchaseAnalysisData();
            // PLB and EnableTip are set only for purchases, and RFN only for refunds. Other
            // request types get neither.
            if (transRequest is PurchaseRequest purchaseRequest)
            {
                transactionRequest.Request.PurchaseAnalysisData.PLB = purchaseRequest.EnablePLB ? "1" : "0";
                transactionRequest.Request.EnableTip = settingsService.GetValueBool(SettingType.EnableTip);
            }
            else if (transRequest is RefundRequest refundRequest)
            {
                // The null-conditional leaves RFN null when the refund has no original IDs.
                transactionRequest.Request.PurchaseAnalysisData.RFN = refundRequest.OriginalIds?.EFTTransactionId;
            }

            // Set for every transaction type, after the type-specific fields.
            transactionRequest.Request.PurchaseAnalysisData.PAT = "1";

            return JsonConvert.SerializeObject(transactionRequest);
        }

        /// <summary>
        /// Create a reprint request object
        /// </summary>
        /// <param name="settingsService">ISettingsService</param>
        /// <param name="sessionId">Linkly session ID</param>
        /// <param name="originalTxnRef">The ID of the original transaction to get the receipt for</param>
        /// <param name="token">Authentication token for the request</param>
        /// <returns>Stringified request data</returns>
        public string CreateReprintRequest(ISettingsService settingsService, string sessionId, string originalTxnRef, string token)
        {
            var transactionRequest = new TransactionRequest();
            transactionRequest.Request = new TransactionChildRequest();
            transactionRequest.Request.Merchant = settingsService.GetValueString(SettingType.Merchant);
            // OriginalTxnRef is left at its default when no reference is given, instead of being
            // set to an empty string.
            if (!string.IsNullOrEmpty(originalTxnRef))
            {
                transactionRequest.Request.OriginalTxnRef = originalTxnRef;
            }
            transactionRequest.Request.Application = settingsService.GetValueString(SettingType.ApplicationName);
            transactionRequest.Request.ReceiptAutoPrint = settingsService.GetValueString(SettingType.PrintMerchantReceipt);
            // The reprint type comes from settings, not from the caller.
            transactionRequest.Request.ReprintType = settingsService.GetValueString(SettingType.ReprintType);

            return JsonConvert.SerializeObject(transactionRequest);
        }

        /// <summary>
        /// Create a settlement request object
        /// </summary>
        /// <param name="settingsService">ISettingsService</param>
        /// <param name="settlementType">Type of settlement to perform (P=Pre-settlement, S=full effective settlement)</param>
        /// <param name="sessionId">Linkly session ID</param>
        /// <param name="token">Authentication token for the request</param>
        /// <returns>Stringified request data</returns>
        public string CreateSettlementRequest(ISettingsService settingsService, string settlementType, string sessionId, string token)
        {
            var transactionRequest = new TransactionRequest();
            transactionRequest.Request = new TransactionChildRequest();
            transactionRequest.Request.Merchant = settingsService.GetValueString(SettingType.Merchant);
            // Passed through without checking. The SettlementType constants define "P" for
            // pre-settlement and "S" for full settlement.
            transactionRequest.Request.SettlementType = settlementType;
            transactionRequest.Request.Application = settingsService.GetValueString(SettingType.ApplicationName);
            transactionRequest.Request.ReceiptAutoPrint = settingsService.GetValueString(SettingType.PrintMerchantReceipt);
            transactionRequest.Request.CutReceipt = settingsService.GetValueBool(SettingType.PrintToCustomerReceipt) ? "1" : "0";

            return JsonConvert.SerializeObject(transactionRequest);
        }

        private string ConvertAmountToCents(decimal amount)
        {
            // decimal.ToInt32 drops the fraction toward zero, so 12.345 becomes 1234.5 and then
            // "1234". Values beyond the Int32 range throw OverflowException.
            return (decimal.ToInt32(amount * 100)).ToString();
        }
    }
}
