/*
 * Builds the ST_TRANS structures sent to the terminal for purchases, refunds, voids, Z reports and
 * lookups. Every builder except the lookup starts from CreateBaseRequest, which checks and
 * converts the amount, fills print widths from settings and sets fixed till identity fields. Each
 * builder then sets its own type, option flags and original data. Refunds and voids rebuild the
 * original from TransactionIdentification, whose AdditionalId holds the JSON SybenoIDPAdditionalId
 * written when the original response was processed. Its bank id forces the follow-up to the same
 * bank.
 */
using System;
using MelveDex.Domain;
using MelveDex.Domain.EFT;
using Newtonsoft.Json;
using ExternalAccessoryManagement = MelveDex.Domain.ExternalAccessoryManagement;

namespace MelveDex.Plugin.Sybeno.Turkey.IDP.COM
{
    /// <summary>
    /// JSON blob kept in TransactionIdentification.AdditionalId so refunds and voids can rebuild
    /// the original transaction data; the short lowercase keys such as "bankid" are the stored
    /// names.
    /// </summary>
    public class SybenoIDPAdditionalId
    {
        [JsonProperty(PropertyName = "bankid", NullValueHandling = NullValueHandling.Ignore)]
        public ushort BankId { get; set; }

        [JsonProperty(PropertyName = "refundid", NullValueHandling = NullValueHandling.Ignore)]
        public string RefundId { get; set; }

        [JsonProperty(PropertyName = "transdate", NullValueHandling = NullValueHandling.Ignore)]
        public string TransactionDate { get; set; }

        [JsonProperty(PropertyName = "merchantid", NullValueHandling = NullValueHandling.Ignore)]
        public string MerchantId { get; set; }

        [JsonProperty(PropertyName = "terminalid", NullValueHandling = NullValueHandling.Ignore)]
        public string TerminalId { get; set; }

        [JsonProperty(PropertyName = "installmentcount", NullValueHandling = NullValueHandling.Ignore)]
        public int InstallmentCount { get; set; }

        /// <summary>
        /// Json.NET uses this public parameterless constructor when deserializing, so the nested
        /// DeserializeObject call takes the empty branch and does not recurse.
        /// </summary>
        public SybenoIDPAdditionalId() : this(null) { }

        public SybenoIDPAdditionalId(string json)
        {
            // Only the five id fields are copied from the parsed object, so InstallmentCount stays
            // 0; malformed JSON makes DeserializeObject throw.
            if (!string.IsNullOrEmpty(json))
            {
                SybenoIDPAdditionalId data = JsonConvert.DeserializeObject<SybenoIDPAdditionalId>(json);
                this.BankId = data.BankId;
                this.RefundId = data.RefundId;
                this.TransactionDate = data.TransactionDate;
                this.MerchantId = data.MerchantId;
                this.TerminalId = data.TerminalId;
            }
            else
            {
                // Null or empty input gives bank 0 and empty strings, so a transaction without
                // stored ids still yields non-null original-data strings.
                BankId = 0;
                RefundId = "";
                TransactionDate = "";
                MerchantId = "";
                TerminalId = "";
            }
        }

        /// <summary>
        /// GetAdditionalId in the response handler stores this string in AdditionalId, and the
        /// string constructor reads it back.
        /// </summary>
        public override string ToString()
        {
            return JsonConvert.SerializeObject(this);
        }
    }

    class RequestHandler
    {
        public static ST_TRANS CreateBaseRequest(BaseRequest request, ISettingsService settingsService)
        {
            ST_TRANS TransObj = new ST_TRANS();
            // Checks the minor-unit total before the cast: 42949672.96 gives 4294967296, one above
            // uint.MaxValue, and is rejected with a critical log and an invalid-argument error.
            if(request.AmountBreakdown.TotalAmount * 100 > uint.MaxValue)
            {
                PluginLogger.Log(LoggingLevel.Critical, "Total amount exceeds maximum value: " + (request.AmountBreakdown.TotalAmount * 100).ToString());
                throw new EFTArgumentException(EFTException.EFTErrorCode.InvalidArgument, ParamName.AmountBreakdown, "Total amount exceeds maximum value");
            }

            // The cast drops fractions of a minor unit, e.g. 10.005 becomes 1000.
            TransObj.Amount = (uint)(request.AmountBreakdown.TotalAmount * 100);
            TransObj.TransCurrency = (ushort)request.AmountBreakdown.CurrencyCode;
            TransObj.szTransUniqueID = request.TransactionId;
            // All three font widths take the same receipt line width setting.
            TransObj.stPrintInfo.HugeFontCharCount = (byte) settingsService.GetValueInt(ExternalAccessoryManagement.SettingType.Misc_ReceiptLineWidth);
            TransObj.stPrintInfo.MediumFontCharCount = (byte) settingsService.GetValueInt(ExternalAccessoryManagement.SettingType.Misc_ReceiptLineWidth);
            TransObj.stPrintInfo.SmallFontCharCount = (byte) settingsService.GetValueInt(ExternalAccessoryManagement.SettingType.Misc_ReceiptLineWidth);
            TransObj.szCompanyHash = settingsService.GetValueString(ExternalAccessoryManagement.SettingType.CapitaCom_CompanyHash);
            TransObj.szEcrSicilNo = "MELVEDEX";
            TransObj.szEcrSerialNumber = "12345";
            TransObj.szEcrModel = "MELVEDEX";
            TransObj.szEcrBrand = "MELVEDEX";
            TransObj.szEcrVersion = "1.0";
            TransObj.szCompanyName = "Example Store Co";

            return TransObj;
        }

        /// <summary>
        /// Rebuilds the terminal's original-transaction block from stored ids and returns the
        /// original bank id through bankId for ForceBankBkmID.
        /// </summary>
        public static ST_ORIGINAL_TRANS_DATA GetOriginalData(TransactionIdentification ids, out ushort bankId)
        {

            SybenoIDPAdditionalId additionalObj = new SybenoIDPAdditionalId(ids.AdditionalId);
            bankId = additionalObj.BankId;
            ST_ORIGINAL_TRANS_DATA stOriginalTransData = new ST_ORIGINAL_TRANS_DATA();
            stOriginalTransData.szStan = ids.EFTTransactionId;
            stOriginalTransData.szTransReferenceCode = ids.TransactionId;
            stOriginalTransData.szRRN = additionalObj.RefundId;
            stOriginalTransData.szAuthorizationNumber = additionalObj.RefundId;
            // This later assignment replaces the transaction id set above, so the reference code
            // sent is RefundId, the same value as the RRN and authorization number.
            stOriginalTransData.szTransReferenceCode = additionalObj.RefundId;
            stOriginalTransData.AuthorizedBankBkmID = additionalObj.BankId;
            stOriginalTransData.szBatch = ids.BatchNumber;
            stOriginalTransData.szTransUniqueID = ids.TransactionId;
            // The original is always described as a sale, whatever its real type was.
            stOriginalTransData.TransType = Constants.TranType.SALE;
            stOriginalTransData.szTransactionDateTime = additionalObj.TransactionDate;
            stOriginalTransData.szMerchantID = additionalObj.MerchantId;
            stOriginalTransData.szTerminalID = additionalObj.TerminalId;
            return stOriginalTransData;
        }

       
        // Creates a ST_TRANS object for a purchase request.
        public static ST_TRANS CreatePurchaseRequest(PurchaseRequest request, ISettingsService settingsService)
        {
            PluginLogger.Log(LoggingLevel.Information, "Creating purchase request");
            // The point scenario set below can later be replaced by the bank-decision scenario
            // when ParseResponse handles a bank selection request.
            ST_TRANS TransObj = CreateBaseRequest(request, settingsService);
            TransObj.TransType = Constants.TranType.SALE;
            TransObj.TransOptionFlags = 0x00000C4A;
                                       
            TransObj.SubTransType = 0xFF;
            TransObj.PointUsageScenario = 0x04;

            return TransObj;
        }

        public static ST_TRANS CreateRefundRequest(RefundRequest request, ISettingsService settingsService)
        {
            PluginLogger.Log(LoggingLevel.Information, "Creating refund request");
            ST_TRANS TransObj = CreateBaseRequest(request, settingsService);
            TransObj.TransType = 0x05;
            TransObj.SubTransType = 7;
            TransObj.TransOptionFlags = 0x00000E03;
            ushort bankId;
            // The refund is pinned to the original bank through ForceBankBkmID; a missing
            // AdditionalId gives bank 0.
            TransObj.stOriginalTransData = GetOriginalData(request.OriginalIds, out bankId);
            TransObj.ForceBankBkmID = bankId;
            return TransObj;
        }

        public static ST_TRANS CreateVoidRequest(VoidRequest request, ISettingsService settingsService)
        {
            PluginLogger.Log(LoggingLevel.Information, "Creating void request");
            ST_TRANS TransObj = CreateBaseRequest(request, settingsService);
            TransObj.TransType = 0x06;
            TransObj.TransOptionFlags = 0x00000C83;
            ushort bankId;
            TransObj.stOriginalTransData = GetOriginalData(request.OriginalIds, out bankId);
            TransObj.ForceBankBkmID = bankId;
            // The original-data amount is the void's own requested total, converted the same way
            // as the base amount.
            TransObj.stOriginalTransData.Amount = (uint)(request.AmountBreakdown.TotalAmount * 100);
            return TransObj;
        }

        public static ST_TRANS CreateZReportRequest(ushort bankId, string tuid, ISettingsService settingsService, string additionalCopyBatchNo = "")
        {
            PluginLogger.Log(LoggingLevel.Information, "Creating Z report request for bank: " + bankId.ToString());
            // Only the tuid comes from the request; the base step still runs its amount check and
            // fills the print and identity fields.
            ST_TRANS TransObj = CreateBaseRequest(new BaseRequest() { TransactionId = tuid}, settingsService);
            TransObj.TransOptionFlags = 0x00000403;
            TransObj.TransCurrency = 949;

            // A non-empty batch number selects type 0x32 and sends that batch; otherwise type 242
            // is used with no batch.
            if (!string.IsNullOrEmpty(additionalCopyBatchNo))
            {
                TransObj.TransType = 0x32;
                TransObj.szBatch = additionalCopyBatchNo;
            }
            else
            {
                TransObj.TransType = 242;
            }
            TransObj.TransOptionFlags = 0x00000403;
            // Each call targets a single bank through ForceBankBkmID.
            TransObj.ForceBankBkmID = bankId;
            return TransObj;
        }

        public static ST_TRANS CreateGetTransactionRequest(TransactionIdentification ids)
        {
            PluginLogger.Log(LoggingLevel.Information, "Creating GetTransaction request");
            // Built without CreateBaseRequest, so only the unique id is set and the amount, print
            // widths and till identity stay at their defaults.
            ST_TRANS TransObj = new ST_TRANS();
            TransObj.szTransUniqueID = ids.TransactionId;
            TransObj.TransOptionFlags = 0;
            return TransObj;
        }

        public static string CreateGetLastTransactionRequest()
        {
            return "";
        }
    }
}
