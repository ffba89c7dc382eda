/*
 * Turns parsed Moneris replies into the plugin's domain responses. A transaction reply becomes a
 * TransactionResponse with ids, authorization status, amounts and card data, plus any receipts the
 * caller supplies; a receipt reply becomes a TransactionResponse carrying one printable receipt; a
 * batch reply becomes a ReportResponse of aligned label/value lines. Private switch helpers map
 * Moneris short codes to domain enums and message text. The only shared state is the settings
 * service, read for the receipt line width. Each public method catches any exception and rethrows
 * it as an EFTException with SystemUnavailable, so callers handle a single exception type.
 */
using MelveDex.Core;
using MelveDex.Domain;
using MelveDex.Domain.EFT;
using System;
using System.Collections.Generic;
using System.Text;

namespace MelveDex.Plugin.Moneris.Standard.Model.Response
{
    internal class ResponseConstructor
    {
        /// <summary>
        /// The only field; it is used solely to read the receipt line width.
        /// </summary>
        private readonly ISettingsService settingsService;
        /// <summary>
        /// The width is re-read from the settings service on every access rather than cached, so
        /// each report line uses the current setting.
        /// </summary>
        private int receiptWidth => this.settingsService.GetValueInt(Domain.ExternalAccessoryManagement.SettingType.MaxCharactersPerReceiptLine);
        public ResponseConstructor(ISettingsService settings)
        {
            this.settingsService = settings; 
        }

        /// <summary>
        /// request supplies fallback values for ids, amounts and currency whenever the Moneris
        /// reply leaves them empty; receipts is read only for its MerchantReceipt and
        /// CustomerReceipt.
        /// </summary>
        public TransactionResponse MonerisTransResponseToTransactionResponse(MonerisTransResponse monerisTransResponse, BaseRequest request, TransactionResponse receipts)
        {
            PluginLogger.Log(LoggingLevel.Debug, "Moneris.MonerisTransResponseToTransactionResponse");

            var message = string.Empty;
            try
            {
                var transactionResponse = new TransactionResponse();

                //Set IDs
                transactionResponse.Ids.TransactionId = monerisTransResponse.Receipt.ReceiptId == null ? request.TransactionId : monerisTransResponse.Receipt.ReceiptId;
                // TransactionId falls back to the request's id when ReceiptId is null. For voids,
                // refunds and pre-auth finalizations a null TransId falls back to the original
                // transaction's EFT id; for any other request type a null TransId leaves
                // EFTTransactionId unset.
                if (request is VoidRequest)
                {
                    transactionResponse.Ids.EFTTransactionId = monerisTransResponse.Receipt.TransId == null ? (request as VoidRequest).OriginalIds?.EFTTransactionId : monerisTransResponse.Receipt.TransId;
                }
                else if (request is RefundRequest)
                {
                    transactionResponse.Ids.EFTTransactionId = monerisTransResponse.Receipt.TransId == null ? (request as RefundRequest).OriginalIds?.EFTTransactionId : monerisTransResponse.Receipt.TransId;
                }
                else if (request is FinalizePreAuthRequest)
                {
                    transactionResponse.Ids.EFTTransactionId = monerisTransResponse.Receipt.TransId == null ? (request as FinalizePreAuthRequest).OriginalIds?.EFTTransactionId : monerisTransResponse.Receipt.TransId;
                }
                else if (monerisTransResponse.Receipt.TransId != null)
                {
                    transactionResponse.Ids.EFTTransactionId = monerisTransResponse.Receipt.TransId;
                }



                //Set Completed status
                if (!int.TryParse(monerisTransResponse.Receipt.ResponseCode, out int intResponseCode) || !string.IsNullOrEmpty(monerisTransResponse.Receipt.ErrorCode))
                {
                    // Reached when ResponseCode is not an integer or an error code is present,
                    // even alongside a numeric response code. 400 and 401 (a prompt timeout and
                    // the CANCEL key, per GetEFTMessage) count as a cancel; 154, 607 and 608
                    // (cashback refused, card removed, declined by card) count as a decline; every
                    // other error counts as a device error.
                    if (monerisTransResponse.Receipt.ErrorCode.Equals("400") || monerisTransResponse.Receipt.ErrorCode.Equals("401"))
                    {
                        transactionResponse.AuthorizationStatus = AuthorizationStatus.ApiCancel;
                    }
                    else if (monerisTransResponse.Receipt.ErrorCode.Equals("154") || monerisTransResponse.Receipt.ErrorCode.Equals("607") || monerisTransResponse.Receipt.ErrorCode.Equals("608"))
                    {
                        transactionResponse.AuthorizationStatus = AuthorizationStatus.Declined;
                    }
                    else
                    {
                        transactionResponse.AuthorizationStatus = AuthorizationStatus.DeviceError;
                    }

                    // The text comes from GetEFTMessage, so it is empty when ErrorCode is not
                    // numeric.
                    transactionResponse.EftMessage = GetEFTMessage(monerisTransResponse.Receipt);
                }
                else if (intResponseCode >= 0 && intResponseCode <= 49)
                {
                    // Codes 0 to 49 approve; for example "027" parses to 27 and gives Approved
                    // with the message "Response Code: 27".
                    transactionResponse.AuthorizationStatus = AuthorizationStatus.Approved;
                    transactionResponse.EftMessage = "Response Code: " + intResponseCode;

                }
                else if (intResponseCode >= 50 && intResponseCode <= 999)
                {
                    // Codes 50 to 999 decline. A numeric code outside 0 to 999 with no error code
                    // matches no branch, so AuthorizationStatus keeps its default and EftMessage
                    // is not set.
                    transactionResponse.AuthorizationStatus = AuthorizationStatus.Declined;
                    transactionResponse.EftMessage = "Response Code: " + intResponseCode;
                }

                // ResultCode is set apart from the authorization status: only the exact string
                // "true" gives Success, so a declined reply with Completed "true" still reports
                // Success.
                transactionResponse.ResultCode = monerisTransResponse.Receipt.Completed == "true" ? ResultCode.Success : ResultCode.Error;

                //Set Amount Breakdown
                decimal amount = AmountService.ParseAmount(monerisTransResponse.Receipt.Amount);
                transactionResponse.AmountBreakdown = new AmountBreakdown();
                // Each amount prefers the host value and falls back to the request when the parsed
                // value is zero or less; for example, a reply Amount that parses to 0 with a
                // request total of 12.50 gives a TotalAmount of 12.50.
                transactionResponse.AmountBreakdown.TotalAmount = amount > 0 ? amount : request.AmountBreakdown.TotalAmount;
                amount = AmountService.ParseAmount(monerisTransResponse.Receipt.TipAmount);
                // Tip, cashback and surcharge follow the same rule, so a reply amount of 0 never
                // replaces a non-zero request value.
                transactionResponse.AmountBreakdown.TipAmount = amount > 0 ? amount : request.AmountBreakdown.TipAmount;
                amount = AmountService.ParseAmount(monerisTransResponse.Receipt.EMVCashBackAmount);
                transactionResponse.AmountBreakdown.CashbackAmount = amount > 0 ? amount : request.AmountBreakdown.CashbackAmount;
                amount = AmountService.ParseAmount(monerisTransResponse.Receipt.SurchargeAmount);
                transactionResponse.AmountBreakdown.SurchargeAmount = amount > 0 ? amount : request.AmountBreakdown.SurchargeAmount;

                //Set Transaction Data
                transactionResponse.VerificationMethod = GetVerificationMethod(monerisTransResponse.Receipt.CvmIndicator);
                // A null CardType is treated as contactless here, which also means GetCardType is
                // never handed a null string to trim.
                transactionResponse.TenderType = monerisTransResponse.Receipt.CardType == null ? TenderType.ContactlessCard : GetCardType(monerisTransResponse.Receipt.CardType);
                transactionResponse.TransactionType = GetTransactionType(monerisTransResponse.Receipt.TxnName);
                // The card number is copied exactly as the host sent it; no masking is applied at
                // this point.
                transactionResponse.CardDetails.CardNumber = monerisTransResponse.Receipt.Pan;
                transactionResponse.CardDetails.CardIssuer = monerisTransResponse.Receipt.CardType;

                transactionResponse.Ids.TransactionDateTime = monerisTransResponse.Receipt.TransDate;
                // Currency always comes from the request, because the reply's currency is not
                // read.
                transactionResponse.AmountBreakdown.CurrencyCode = request.AmountBreakdown.CurrencyCode;
                // Receipts are attached only when the host returned a receipt id or marked the
                // transaction completed, and only when the supplied receipt has at least one line.
                if (monerisTransResponse.Receipt.ReceiptId != null || monerisTransResponse.Receipt.Completed == "true")
                {
                    if (receipts != null && receipts.MerchantReceipt?.Lines.Count > 0)
                    {
                        // The mandatory-print check reads the response built so far, so status,
                        // type and amounts must be set before this point. ValidateReceipt marks
                        // the caller's Receipt object and returns that same instance.
                        transactionResponse.MerchantReceipt = ValidateReceipt(receipts.MerchantReceipt, ReceiptService.CheckIfMandatoryToPrintMerchantReceipt(transactionResponse));
                    }

                    if (receipts != null && receipts.CustomerReceipt?.Lines.Count > 0)
                    {
                        transactionResponse.CustomerReceipt = ValidateReceipt(receipts.CustomerReceipt, ReceiptService.CheckIfMandatoryToPrintCustomerReceipt(transactionResponse));
                    }
                }
                

                return transactionResponse;
            }
            catch (Exception ex)
            {
                // The original exception, including its stack trace, is embedded in the message
                // text rather than passed on as an inner exception.
                throw new EFTException(EFTException.EFTErrorCode.SystemUnavailable, string.Format("Moneris.MonerisTransResponseToTransactionResponse exception {0}", ex));
            }
        }
        /// <summary>
        /// Builds a response that holds only a result code, a transaction type and one receipt.
        /// type chooses whether the receipt goes into MerchantReceipt or CustomerReceipt; any other
        /// ReceiptType attaches nothing.
        /// </summary>
        public TransactionResponse MonerisGetReceiptResponseToTransactionResponse(GetReceiptResponse getReceiptResponse, ReceiptType type)
        {
            PluginLogger.Log(LoggingLevel.Debug, "Moneris.MonerisGetReceiptResponseToTransactionResponse");

            var message = string.Empty;
            try
            {
                var transactionResponse = new TransactionResponse();

                // Completed must be exactly "true" for Success, the same rule as in the
                // transaction conversion.
                transactionResponse.ResultCode = getReceiptResponse.Receipt.Completed == "true" ? ResultCode.Success : ResultCode.Error;
                transactionResponse.TransactionType = GetTransactionType(getReceiptResponse.Receipt.TxnName);

                // A null receipt text leaves both receipt properties empty, while the result code
                // and type are still returned.
                if (getReceiptResponse.Receipt.Receipt != null)
                {
                    if (type == ReceiptType.MerchantReceipt)
                    {
                        transactionResponse.MerchantReceipt = CreateReceipt(type, getReceiptResponse);
                    }
                    else if (type == ReceiptType.CustomerReceipt)
                    {
                        transactionResponse.CustomerReceipt = CreateReceipt(type, getReceiptResponse);
                    }
                }

                return transactionResponse;
            }
            catch (Exception ex)
            {
                throw new EFTException(EFTException.EFTErrorCode.SystemUnavailable, string.Format("Moneris.MonerisTransResponseToTransactionResponse exception {0}", ex));
            }
        }

        /// <summary>
        /// Lays out the batch totals as one receipt: header fields, a blank line, the host-side
        /// counts and totals, a blank line, then the device-side figures. Each
        /// AlignLineAndCreateLine call receives the current receipt and its return value replaces
        /// report.Receipt, so the lines build up in call order.
        /// </summary>
        public ReportResponse MonerisBatchResponseToReportResponse(BatchResponse monerisBatchResponse, ReceiptType type)
        {
            PluginLogger.Log(LoggingLevel.Debug, "Moneris.MonerisBatchResponseToReportResponse");
            try
            {
                var message = string.Empty;
                var report = new ReportResponse();
                // The receipt must exist before the first AlignLineAndCreateLine call, because
                // every call is handed the current receipt to extend.
                report.Receipt = new Receipt(type);
                report.Receipt = ReceiptService.AlignLineAndCreateLine("Trans Date", monerisBatchResponse.Receipt.TransDate, receiptWidth, report.Receipt, ref message);
                report.Receipt = ReceiptService.AlignLineAndCreateLine("Trans Time", monerisBatchResponse.Receipt.TransTime, receiptWidth, report.Receipt, ref message);
                report.Receipt = ReceiptService.AlignLineAndCreateLine("Terminal Id", monerisBatchResponse.Receipt.TerminalId, receiptWidth, report.Receipt, ref message);
                report.Receipt = ReceiptService.AlignLineAndCreateLine("Trans. Type", monerisBatchResponse.Receipt.TxnName, receiptWidth, report.Receipt, ref message);
                report.Receipt = ReceiptService.AlignLineAndCreateLine("Batch Number", monerisBatchResponse.Receipt.BatchNumber, receiptWidth, report.Receipt, ref message);
                // An empty ReceiptLine acts as a blank separator between groups of lines.
                report.Receipt.Lines.Add(new ReceiptLine());
                report.Receipt = ReceiptService.AlignLineAndCreateLine("Host Purchase Count", monerisBatchResponse.Receipt.HostPurchaseCount, receiptWidth, report.Receipt, ref message);
                report.Receipt = ReceiptService.AlignLineAndCreateLine("Host Purchase Total", monerisBatchResponse.Receipt.HostPurchaseTotal, receiptWidth, report.Receipt, ref message);
                report.Receipt = ReceiptService.AlignLineAndCreateLine("Host Refund Count", monerisBatchResponse.Receipt.HostRefundCount, receiptWidth, report.Receipt, ref message);
                report.Receipt = ReceiptService.AlignLineAndCreateLine("Host Refund Total", monerisBatchResponse.Receipt.HostRefundTotal, receiptWidth, report.Receipt, ref message);
                report.Receipt = ReceiptService.AlignLineAndCreateLine("Host Correction Count", monerisBatchResponse.Receipt.HostCorrectionCount, receiptWidth, report.Receipt, ref message);
                report.Receipt = ReceiptService.AlignLineAndCreateLine("Host Correction Total", monerisBatchResponse.Receipt.HostCorrectionTotal, receiptWidth, report.Receipt, ref message);
                report.Receipt = ReceiptService.AlignLineAndCreateLine("Host Payment Count", monerisBatchResponse.Receipt.HostPaymentCount, receiptWidth, report.Receipt, ref message);
                report.Receipt = ReceiptService.AlignLineAndCreateLine("Host Payment Total", monerisBatchResponse.Receipt.HostPaymentTotal, receiptWidth, report.Receipt, ref message);
                report.Receipt = ReceiptService.AlignLineAndCreateLine("Host Payment Correction Count", monerisBatchResponse.Receipt.HostPaymentCorrectionCount, receiptWidth, report.Receipt, ref message);
                report.Receipt = ReceiptService.AlignLineAndCreateLine("Host Payment Correction Total", monerisBatchResponse.Receipt.HostPaymentCorrectionTotal, receiptWidth, report.Receipt, ref message);
                report.Receipt = ReceiptService.AlignLineAndCreateLine("Host Credit Count", monerisBatchResponse.Receipt.HostCreditCount, receiptWidth, report.Receipt, ref message);
                report.Receipt.Lines.Add(new ReceiptLine());
                report.Receipt = ReceiptService.AlignLineAndCreateLine("Device Purchase Count", monerisBatchResponse.Receipt.DevicePurchaseCount, receiptWidth, report.Receipt, ref message);
                report.Receipt = ReceiptService.AlignLineAndCreateLine("Device Purchase Total", monerisBatchResponse.Receipt.DevicePurchaseTotal, receiptWidth, report.Receipt, ref message);
                report.Receipt = ReceiptService.AlignLineAndCreateLine("Device Refund Count", monerisBatchResponse.Receipt.DeviceRefundCount, receiptWidth, report.Receipt, ref message);
                report.Receipt = ReceiptService.AlignLineAndCreateLine("Device Refund Total", monerisBatchResponse.Receipt.DeviceRefundTotal, receiptWidth, report.Receipt, ref message);
                report.Receipt = ReceiptService.AlignLineAndCreateLine("Device Correction Count", monerisBatchResponse.Receipt.DeviceCorrectionCount, receiptWidth, report.Receipt, ref message);
                report.Receipt = ReceiptService.AlignLineAndCreateLine("Device Correction Total", monerisBatchResponse.Receipt.DeviceCorrectionTotal, receiptWidth, report.Receipt, ref message);
                report.Receipt = ReceiptService.AlignLineAndCreateLine("Device Payment Count", monerisBatchResponse.Receipt.DevicePaymentCount, receiptWidth, report.Receipt, ref message);
                report.Receipt = ReceiptService.AlignLineAndCreateLine("Device Payment Total", monerisBatchResponse.Receipt.DevicePaymentTotal, receiptWidth, report.Receipt, ref message);
                report.Receipt = ReceiptService.AlignLineAndCreateLine("Device Payment Correction Count", monerisBatchResponse.Receipt.DevicePaymentCorrectionCount, receiptWidth, report.Receipt, ref message);
                report.Receipt = ReceiptService.AlignLineAndCreateLine("Device Payment Correction Total", monerisBatchResponse.Receipt.DevicePaymentCorrectionTotal, receiptWidth, report.Receipt, ref message);
                report.Receipt = ReceiptService.AlignLineAndCreateLine("Device Credit Count", monerisBatchResponse.Receipt.DeviceCreditCount, receiptWidth, report.Receipt, ref message);

                // Every finished line is logged at Debug level, so the whole report can be read in
                // the debug log.
                foreach (var line in report.Receipt.Lines)
                {
                    PluginLogger.Log(LoggingLevel.Debug, line.Line);
                }

                return report;
            }
            catch (Exception ex)
            {
                throw new EFTException(EFTException.EFTErrorCode.SystemUnavailable, string.Format("Moneris.MonerisBatchResponseToReportResponse exception {0}", ex));
            }
        }

        /// <summary>
        /// Maps the one-letter CVM indicator to an enum value; any other value, including null,
        /// gives UNKNOWN.
        /// </summary>
        private EFTVerificationMethod GetVerificationMethod(string cvmindicator)
        {
            switch (cvmindicator)
            {
                case "S": return EFTVerificationMethod.Signature; // Signature
                case "P": return EFTVerificationMethod.PIN;       // PIN
                case "B": return EFTVerificationMethod.Both;       // Both
                case "M": return EFTVerificationMethod.Mobile;    // Mobile
                case "N": return EFTVerificationMethod.None;      // None
                default: return EFTVerificationMethod.UNKNOWN;  // UNKNOWN
            }
        }
        /// <summary>
        /// Uses the same letters as GetVerificationMethod but returns display text instead of an
        /// enum value.
        /// </summary>
        private string GetVerificationMethodDesc(string cvmindicator)
        {
            switch (cvmindicator)
            {
                case "S": return "Signature";
                case "P": return "Verified by PIN";
                case "B": return "Signature and PIN";
                case "M": return "Mobile";
                case "N": return "None";  // None
                default: return "Unknown";  // UNKNOWN
            }
        }
        /// <summary>
        /// Only the codes "0", "1", "2" and "4" have names; "3" and any other value fall to
        /// Unknown.
        /// </summary>
        private string GetAccountTypeDesc(string accountType)
        {
            switch (accountType)
            {
                case "0": return "Default";
                case "1": return "Chequing";
                case "2": return "Savings";
                case "4": return "Credit Card";
                default: return "Unknown";
            }
        }

        /// <summary>
        /// Only "P" and "C1", after surrounding whitespace is trimmed, select debit or credit;
        /// every other code counts as contactless. cardType must not be null, because Trim is
        /// called before the switch.
        /// </summary>
        private TenderType GetCardType(string cardType)
        {
            switch (cardType.Trim())
            {
                case "P": return TenderType.DebitCard;
                case "C1": return TenderType.CreditCard;
                default: return TenderType.ContactlessCard;
            }
        }

        /// <summary>
        /// The match ignores case through ToLower, so "PreAuth" and "preauth" both map to PreAuth,
        /// while unknown names give None. txnName must not be null.
        /// </summary>
        private TransactionType GetTransactionType(string txnName)
        {
            switch (txnName.ToLower())
            {
                case "purchase": return TransactionType.Sale;
                case "completion": return TransactionType.ForceSale;
                case "refund": return TransactionType.Refund;
                case "purchasecorrection": return TransactionType.VoidSale;
                case "preauth": return TransactionType.PreAuth;
                default: return TransactionType.None;
            }
        }
        /// <summary>
        /// Turns a numeric error code into text. A missing or non-numeric code gives an empty
        /// string, and an unlisted code such as 999 gives "Incomplete, Error Code: 999".
        /// </summary>
        private string GetEFTMessage(MonerisTransBaseResponseReceipt monerisReceipt)
        {
            if (!int.TryParse(monerisReceipt.ErrorCode, out int errorCode)) return string.Empty;

            switch (errorCode)
            {
                case 113: return "Timeout";
                case 154: return "Cashback not allowed";       // Cashback not allowed
                case 400: return "The PED has timed out while waiting for the cardholder to respond to a displayed prompt.";
                case 401: return "The CANCEL key was pressed in response to a cardholder prompt on the PINpad";
                // These three codes share one message.
                case 901: case 482: case 484: return "Expired card";
                case 607: return "Card removed prior to completion of the transaction";
                case 608: return "Declined by card";
                case 810: return "System timeout";
                case 900: return "PIN tries exceeded";
                default: return "Incomplete, Error Code: " + monerisReceipt.ErrorCode;
            }

        }

        /// <summary>
        /// Splits the host receipt text on CRLF only, keeps empty lines as blank lines, and shrinks
        /// the first run of three spaces in each line. For "Amount   $5.00" the scan stops after
        /// the third space with count 9, Remove(6, 2) deletes two of the spaces, and the line
        /// becomes "Amount $5.00"; a longer run of spaces loses only two.
        /// </summary>
        private Receipt CreateReceipt(ReceiptType type, GetReceiptResponse monerisTransResponse)
        {
            var receipt = new Receipt(type);
            foreach (var line in monerisTransResponse.Receipt.Receipt.Split(new[] { "\r\n" }, StringSplitOptions.None))
            {
                var count = 0;
                if (string.IsNullOrEmpty(line))
                {
                    receipt.Lines.Add(new ReceiptLine() { Line = line, });
                    continue;
                }

                StringBuilder word = new StringBuilder();
                // count ends just past the first three-space run, or at the line length when there
                // is none; only the first case is used below.
                foreach (char c in line)
                {
                    word.Append(c);
                    if (word.ToString().Contains("   "))
                    {
                        count++;
                        break;
                    }
                    count++;
                }

                // Lines without a three-space run are kept unchanged with Normal text size;
                // shortened lines are added without setting TextSize.
                if (!line.Contains("   "))
                {
                    receipt.Lines.Add(new ReceiptLine() { Line = line, TextSize = Domain.EFT.TextSize.Normal });
                }
                else
                {
                    receipt.Lines.Add(new ReceiptLine() { Line = line.Remove((count - 3), 2) });
                }
                count = 0;

            }
            // The full receipt text is logged at Trace level.
            PluginLogger.Log(LoggingLevel.Trace, receipt.GetReceiptText());
            return receipt;
        }

        /// <summary>
        /// Sets Mandatory on the passed receipt in place and returns the same instance, so the
        /// caller's receipt object changes as well.
        /// </summary>
        private Receipt ValidateReceipt(Receipt receipt, bool mandatory)
        {
            receipt.Mandatory = mandatory;
            return receipt;
        }
    }
}
