/*
 * Turns ST_TRANS results from the terminal library into domain TransactionResponse and Receipt
 * objects. ParseResponse handles one return code of the execution loop at a time. It updates the
 * TimeOut and the ST_TRANS passed by ref, and returns a response only when the transaction
 * finishes or the user cancels; any other non-OK code is thrown through CheckForError.
 * ProcessTransactionResponse builds the final response from the helper methods, which supply the
 * ids, amount, status, verification method and receipts. For end of day it uses a per-bank report
 * slip, and GetReportResponse can join such slips. Error text comes from ImpProDLL's message
 * lookup.
 */
using MelveDex.Core;
using MelveDex.Domain;
using MelveDex.Domain.EFT;
using MelveDex.Domain.ExternalAccessoryManagement;
using System;
using System.Collections.Generic;
using System.Text;

namespace MelveDex.Plugin.Sybeno.Turkey.IDP.COM
{
    /// <summary>
    /// Every member is static, so no instance or shared state is involved.
    /// </summary>
    internal class ResponseHandler
    {
        /// <summary>
        /// Builds the final response from a finished ST_TRANS. For end of day, a TRN_RESULT_FALSE
        /// result returns early with only the transaction id and batch, marked Error and Retry
        /// rather than Declined; every other case fills the full response.
        /// </summary>
        public static TransactionResponse ProcessTransactionResponse(ST_TRANS stTrans, bool isFromEOD = false)
        {
            if (isFromEOD && stTrans.TransactionResult == Constants.TransactionResponse.TRN_RESULT_FALSE)
            {
                PluginLogger.Log(LoggingLevel.Highlight, "Creating EOD retry response");
                return new TransactionResponse
                {
                    Ids = { TransactionId = stTrans.szTransUniqueID, BatchNumber = stTrans.szBatch },
                    ResultCode = ResultCode.Error,
                    AuthorizationStatus = AuthorizationStatus.Retry
                };
            }

            PluginLogger.Log(LoggingLevel.Highlight, "Processing TransactionResponse");

            // The nested initializers fill the Ids and CardDetails objects that the
            // TransactionResponse already holds; they don't create new ones.
            TransactionResponse response = new TransactionResponse
            {
                Ids =
                {
                    TransactionId = stTrans.szTransUniqueID,
                    EFTTransactionId = stTrans.szStan,
                    AdditionalId = GetAdditionalId(stTrans),
                    BatchNumber = stTrans.szBatch
                },
                CardDetails =
                {
                    CardNumber = stTrans.szPan
                }
            };

            // Amounts arrive in minor units, so 12345 becomes 123.45. When the terminal reports
            // zero but the POS-sent amount is positive, that amount is used instead: Amount 0 with
            // AmountReceivedFromPOS 2500 gives 25.00.
            decimal amount = stTrans.Amount / 100.0M;
            if (amount == 0 && stTrans.AmountReceivedFromPOS > 0)
            {
                amount = stTrans.AmountReceivedFromPOS / 100.0M;
            }

            response.AmountBreakdown.TotalAmount = amount;
            // PointAmount is set from the element count of stPoint.
            response.AmountBreakdown.PointAmount = stTrans.stPoint.Count;
            // TransCurrency is cast straight to CurrencyCode, with no mapping or range check.
            response.AmountBreakdown.CurrencyCode = (CurrencyCode)stTrans.TransCurrency;
            response.EftMessage = stTrans.szBankAppResponseDesc;
            response.AuthorizationStatus = GetAuthStatus(stTrans);
            response.VerificationMethod = GetVerificationMethod(stTrans);
            // End-of-day runs put the bank report slip on the merchant receipt and leave the
            // customer receipt empty. Ordinary transactions filter the slip lines by ticket type
            // for each copy.
            response.MerchantReceipt = isFromEOD ? GetReportReceipt(stTrans) : GetReceipt(stTrans, ReceiptType.Merchant);
            response.CustomerReceipt = isFromEOD ? new Receipt(ReceiptType.Customer) : GetReceipt(stTrans, ReceiptType.Customer);

            return response;
        }

        /// <summary>
        /// Keeps only the slip lines whose TicketType matches the requested copy, in the terminal's
        /// order. A null LineData gives an empty receipt of that type. It walks the whole LineData
        /// array, not SlipLineCount entries.
        /// </summary>
        private static Receipt GetReceipt(ST_TRANS trans, ReceiptType type)
        {
            PluginLogger.Log(LoggingLevel.Highlight, string.Format("Processing {0} receipt", type));


            Receipt rec = new Receipt(type);
            byte usType = type == ReceiptType.Customer ? Constants.ReceiptType.RECEIPT_CUSTOMER : Constants.ReceiptType.RECEIPT_MERCHANT;
            if (trans.stPrintInfo.LineData == null)
            {
                return rec;
            }

            foreach (ST_PRINT_SLIP_LINE slipInfo in trans.stPrintInfo.LineData)
            {
                if (slipInfo.TicketType == usType)
                {
                    ReceiptLine line = GetReceiptLine(slipInfo);
                    rec.Lines.Add(line);
                }
            }

            return rec;
        }

        /// <summary>
        /// Builds one bank's end-of-day block. It starts with a header holding the bank id padded
        /// to three digits and its name, so 46 gives "046-AKBANK". Then come the slip lines, or a
        /// placeholder message when there are none or the result failed. It ends with a dashed rule
        /// of SmallFontCharCount width and a blank line, which separate it from any block appended
        /// after it.
        /// </summary>
        private static Receipt GetReportReceipt(ST_TRANS trans)
        {
            PluginLogger.Log(LoggingLevel.Highlight, "Processing report slip for bank: " + trans.ForceBankBkmID);
            Receipt eodReceipt = new Receipt();
            int charCount = trans.stPrintInfo.SmallFontCharCount;
            eodReceipt.Lines.Add(new ReceiptLine { Line = "EOD BANK : " + trans.ForceBankBkmID.ToString("D3") + "-" + GetBankName(trans.ForceBankBkmID) });
            if (trans.TransactionResult == Constants.TransactionResponse.TRN_RESULT_TRUE)
            {
                // A single empty line flagged VITAL_PRINT counts as no report. The order of the &&
                // matters: LineData[0] is read only when SlipLineCount is exactly 1.
                if (trans.stPrintInfo.SlipLineCount == 0 || (trans.stPrintInfo.SlipLineCount == 1 && trans.stPrintInfo.LineData[0].szLine == "" && trans.stPrintInfo.LineData[0].LineProperty == Constants.ReceiptProperty.VITAL_PRINT))
                {
                    eodReceipt.Lines.Add(new ReceiptLine { Line = ReceiptService.AlignLine("", "NO EOD REPORT", "", charCount) });
                }
                else
                {
                    // The loop is bounded by SlipLineCount, not by the length of LineData, so
                    // LineData must hold at least that many entries.
                    for (int i = 0; i < trans.stPrintInfo.SlipLineCount; i++)
                    {
                        ReceiptLine line = GetReceiptLine(trans.stPrintInfo.LineData[i]);
                        eodReceipt.Lines.Add(line);
                    }
                }
            }
            else
            {
                // Any result other than TRN_RESULT_TRUE is printed as unsuccessful, with no slip
                // lines.
                eodReceipt.Lines.Add(new ReceiptLine { Line = ReceiptService.AlignLine("", "EOD UNSUCCESSFUL", "", charCount) });
            }

            eodReceipt.Lines.Add(new ReceiptLine { Line = new string('-', charCount) });
            eodReceipt.Lines.Add(new ReceiptLine { Line = "" });
            return eodReceipt;
        }

        /// <summary>
        /// Converts one slip line. LOGO_PRINT is checked first and wins over NEW_LINE and
        /// BOLD_PRINT. A logo becomes a text marker followed by the line text, and a new-line flag
        /// drops the text.
        /// </summary>
        private static ReceiptLine GetReceiptLine(ST_PRINT_SLIP_LINE stLine)
        {
            ReceiptLine rLine = new ReceiptLine();
            if ((stLine.LineProperty & Constants.ReceiptProperty.LOGO_PRINT) > 0)
            {
                rLine.Line = "LOGO LINE : " + stLine.szLine;
            }
            else if ((stLine.LineProperty & Constants.ReceiptProperty.NEW_LINE) > 0)
            {
                rLine.Line = "";
            }
            else
            {
                // Bold and normal lines map the format differently. Bold DOUBLE is Medium and any
                // other non-NORMAL format is Large. Normal DOUBLE is Large and other non-NORMAL
                // formats are Medium. NORMAL is Small in both cases.
                if ((stLine.LineProperty & Constants.ReceiptProperty.BOLD_PRINT) > 0)
                {
                    rLine.TextWeight = TextWeight.Bold;
                    if (stLine.LineFormat == Constants.ReceiptFormat.RECEIPT_FORMAT_NORMAL)
                    {
                        rLine.TextSize = TextSize.Small;
                    }
                    else if (stLine.LineFormat == Constants.ReceiptFormat.RECEIPT_FORMAT_DOUBLE)
                    {
                        rLine.TextSize = TextSize.Medium;
                    }
                    else
                    {
                        rLine.TextSize = TextSize.Large;
                    }
                }
                else
                {
                    if (stLine.LineFormat == Constants.ReceiptFormat.RECEIPT_FORMAT_NORMAL)
                    {
                        rLine.TextSize = TextSize.Small;
                    }
                    else if (stLine.LineFormat == Constants.ReceiptFormat.RECEIPT_FORMAT_DOUBLE)
                    {
                        rLine.TextSize = TextSize.Large;
                    }
                    else
                    {
                        rLine.TextSize = TextSize.Medium;
                    }
                }
                rLine.Line = stLine.szLine;
            }
            return rLine;
        }

        /// <summary>
        /// Builds a merchant-only response for a bank whose Z report failed. It holds a message
        /// with the bank number aligned by ReceiptService, a dashed rule of receiptWidth and an
        /// empty line. The Lines list is replaced, so any earlier content of the merchant receipt
        /// is discarded, and the resulting text is logged.
        /// </summary>
        public static TransactionResponse GetFailedZReportResponse(ushort bank, int receiptWidth)
        {
            TransactionResponse response = new TransactionResponse();
            response.MerchantReceipt.Lines = new List<ReceiptLine>();
            response.MerchantReceipt.Lines.Add(new ReceiptLine { Line = ReceiptService.AlignLine("", "Z REPORT FAILED FOR BANK: " + bank, "", receiptWidth) });
            response.MerchantReceipt.Lines.Add(new ReceiptLine { Line = new string('-', receiptWidth) });
            response.MerchantReceipt.Lines.Add(new ReceiptLine());

            PluginLogger.Log(LoggingLevel.Information, response.MerchantReceipt.GetReceiptText());
            return response;
        }

        /// <summary>
        /// Maps the numeric bank id to the name shown in the report header; ids not listed return
        /// "UNKNOWN".
        /// </summary>
        private static string GetBankName(ushort bank)
        {
            switch (bank)
            {
                case 10: return "ZİRAATBANK";
                case 12: return "HALKBANK";
                case 15: return "VAKIF";
                case 17: return "CITIBANK";
                case 32: return "TEB";
                case 46: return "AKBANK";
                case 62: return "GARANTI";
                case 64: return "ISBANK";
                case 67: return "YKB";
                case 111: return "FINANS";
                case 123: return "HSBC";
                case 134: return "DENIZBANK";
                case 143: return "AKTIFBANK";
                case 206: return "TFKB";
                case 59: return "SEKER";
                case 124: return "ABank";
                case 901: return "MAS";
                case 1067: return "YKB METRO";
                case 3072: return "!HALKBANK";
                default: return "UNKNOWN";
            }
        }

        /// <summary>
        /// Returns quietly for TRAN_STATUS_OK. Any other code is logged with the library text and
        /// then thrown: 0xF040 as a PluginBusy EAException, 0x5001 as a CardReadError EFTException,
        /// and every other code as a Generic EFTException carrying the library message.
        /// </summary>
        public static void CheckForError(uint retcode)
        {
            if (retcode != Constants.ResultCode.TRAN_STATUS_OK)
            {
                string msg = GetErrorText(retcode);
                PluginLogger.Log(LoggingLevel.Error, msg);
                if (retcode == 0xF040)
                {
                    throw new EAException(EAException.EAErrorCode.PluginBusy, "Terminal is busy");
                }
                else if (retcode == 0x5001)
                {
                    throw new EFTException(EFTException.EFTErrorCode.CardReadError, "Could not read card");
                }
                throw new EFTException(EFTException.EFTErrorCode.Generic, msg);
            }
        }

        public static string GetErrorText(uint retCode)
        {
            // ImpProDLL writes the message into this fixed 200-byte buffer. It is decoded as
            // UTF-8, and NUL padding is trimmed from both ends.
            byte[] buffer = new byte[200];
            ImpProDLL.Imp_GetErrorMessage(retCode, buffer);
            string message = Encoding.UTF8.GetString(buffer).Trim('\0');
            buffer = null;
            return message;
        }

        /// <summary>
        /// Packs the bank, transaction date, merchant, terminal, installment count and refund id
        /// into SybenoIDPAdditionalId and returns its string form. The source of the refund id
        /// depends on the authorizing bank: YKB, FINANS and HSBC use the authorization number,
        /// AKBANK uses the reference code, and all others use the RRN.
        /// </summary>
        private static string GetAdditionalId(ST_TRANS trans)
        {
            SybenoIDPAdditionalId ids = new SybenoIDPAdditionalId();
            switch (trans.AuthorizedBankBkmID)
            {
                case Constants.BankName.PAY_BNK_YKB:
                case Constants.BankName.PAY_BNK_FINANS:
                case Constants.BankName.PAY_BNK_HSBC:
                    ids.RefundId = trans.szAuthorizationNumber;
                    break;
                case Constants.BankName.PAY_BNK_AKBANK:
                    ids.RefundId = trans.szTransReferenceCode;
                    break;
                default:
                    ids.RefundId = trans.szRRN;
                    break;
            }
            ids.BankId = trans.AuthorizedBankBkmID;
            ids.TransactionDate = trans.szTransactionDateTime;
            ids.MerchantId = trans.szMerchantID;
            ids.TerminalId = trans.szTerminalID;
            ids.InstallmentCount = trans.InstallmentCount;

            return ids.ToString();
        }

        /// <summary>
        /// Only TRN_RESULT_TRUE counts as approved. TRN_RESULT_FALSE and any unexpected value both
        /// give Declined.
        /// </summary>
        private static AuthorizationStatus GetAuthStatus(ST_TRANS stTrans)
        {
            if (stTrans.TransactionResult == Constants.TransactionResponse.TRN_RESULT_TRUE)
            {
                return AuthorizationStatus.Approved;
            }
            else if (stTrans.TransactionResult == Constants.TransactionResponse.TRN_RESULT_FALSE)
            {
                return AuthorizationStatus.Declined;
            }
            else
            {
                return AuthorizationStatus.Declined;
            }
        }

        /// <summary>
        /// Maps how the card was read to a verification method; any input type not listed gives
        /// None.
        /// </summary>
        private static EFTVerificationMethod GetVerificationMethod(ST_TRANS stTrans)
        {
            switch (stTrans.CardInputType)
            {
                case Constants.CardInputType.CARD_INPUT_TYPE_CHIP:
                    return EFTVerificationMethod.CardInChip;
                case Constants.CardInputType.CARD_INPUT_TYPE_FALLBACK:
                    return EFTVerificationMethod.CardOnFallback;
                case Constants.CardInputType.CARD_INPUT_TYPE_MANUAL:
                    return EFTVerificationMethod.PAN;
                case Constants.CardInputType.CARD_INPUT_TYPE_SWIPE:
                    return EFTVerificationMethod.Track2;
                default:
                    return EFTVerificationMethod.None;
            }
        }

        /// <summary>
        /// Turns PosTransStepInfo into a fixed status text for the log and the progress callback,
        /// and unlisted steps give "UNKNOWN STEP". The text does not always repeat the constant
        /// name: PLEASE_INSERT_CARD reports "CARD IN CHIP READER".
        /// </summary>
        public static string GetProgressUpdate(ST_TRANS stTrans)
        {
            string update = "";
            switch (stTrans.PosTransStepInfo)
            {
                case Constants.POSTransStep.POS_TRANS_STEP_CLESS_SUCCESS_READ:
                    update += "CLESS SUCCESS READ";
                    break;
                case Constants.POSTransStep.POS_TRANS_STEP_CHIP_NOT_READ_OR_REMOVE_CARD:
                    update += "CHIP NOT READ OR REMOVE CARD";
                    break;
                case Constants.POSTransStep.POS_TRANS_STEP_CARD_SWIPE:
                    update += "MAGSTRIPE READ";
                    break;
                case Constants.POSTransStep.POS_TRANS_STEP_PLEASE_REMOVE_CARD:
                    update += "CARD MUST BE REMOVED";
                    break;
                case Constants.POSTransStep.POS_TRANS_STEP_CARD_REMOVED:
                    update += "CARD REMOVED";
                    break;
                case Constants.POSTransStep.POS_TRANS_STEP_PLEASE_INSERT_CARD:
                    update += "CARD IN CHIP READER";
                    break;
                case Constants.POSTransStep.POS_TRANS_STEP_CLESS_ERROR_READ:
                    update += "CLESS READ ERROR";
                    break;
                case Constants.POSTransStep.POS_TRANS_STEP_INSERT_CARD_FALLBACK:
                    update += "REMOVE CARD FOR FALLBACK";
                    break;
                case Constants.POSTransStep.POS_TRANS_STEP_WAITING_CARD_READ:
                    update += "WAITING CARD READ";
                    break;
                case Constants.POSTransStep.TERM_PIN_REQUESTED:
                    update += "PIN IS REQUESTED";
                    break;
                case Constants.POSTransStep.TERM_PIN_WRONG:
                    update += "PIN IS WRONG";
                    break;
                case Constants.POSTransStep.TERM_PIN_BYPASSED:
                    update += "PIN IS BYPASSED";
                    break;
                case Constants.POSTransStep.TERM_PIN_SUCCESS:
                    update += "PIN IS SUCCESS";
                    break;
                case Constants.POSTransStep.TERM_PIN_BLOCKED:
                    update += "PIN IS BLOCKED";
                    break;
                case Constants.POSTransStep.TERM_PIN_RETRY:
                    update += "PIN RETRY";
                    break;
                case Constants.POSTransStep.TERM_PIN_LAST_RETRY:
                    update += "PIN LAST RETRY";
                    break;
                case Constants.POSTransStep.TERM_PIN_END:
                    update += "PIN END";
                    break;
                case Constants.POSTransStep.PROCESSING:
                    update += "TRANS GO ONLINE";
                    break;
                default:
                    update += "UNKNOWN STEP";
                    break;
            }

            return update;
        }

        /// <summary>
        /// Handles one return code from the execution loop. It sets TimeOut and may change stTrans,
        /// both by ref. It sets response only for TRAN_STATUS_FINISH, TRAN_RESULT_OK or the
        /// clear/tip-pressed cancel; for the other handled codes response stays null.
        /// </summary>
        internal static void ParseResponse(uint retCode, ref ST_TRANS stTrans, ref uint TimeOut,
            EFTProgressUpdate progressUpdate, bool IsFromEOD, out TransactionResponse response)
        {
            PluginLogger.Log(LoggingLevel.Highlight, "Parsing execution loop response");

            response = null;
            switch (retCode)
            {
                case Constants.ResultCode.TRAN_STATUS_BANK_SELECTION_NEEDED:
                    PluginLogger.Log(LoggingLevel.Information, "TRAN_STATUS_BANK_SELECTION_NEEDED");
                    TimeOut = Constants.defaultTimeout;
                    // For SALE, POINT_SALE and the two point cancel types, the bank decides how
                    // points are used.
                    if (stTrans.TransType == Constants.TranType.SALE || stTrans.TransType == Constants.TranType.POINT_SALE || stTrans.TransType == Constants.TranType.PURE_POINT_CANCEL || stTrans.TransType == Constants.TranType.POINT_SALE_CANCEL)
                    {
                        stTrans.PointUsageScenario = Constants.PointUsageScenario.POINT_US_SCENE_BANK_DECISION;
                    }
                    break;
                case Constants.ResultCode.TRAN_STATUS_INFO_REQUEST:
                    PluginLogger.Log(LoggingLevel.Information, "TRAN_STATUS_INFO_REQUEST");
                    // Card-on-file input gets the card-reading timeout instead of the default.
                    if (stTrans.stBankSelectionInfo.CardInputType == Constants.CardInputType.CARD_INPUT_TYPE_COFT)
                    {
                        TimeOut = Constants.defaultCardReadingTimeout;
                    }
                    else
                    {
                        TimeOut = Constants.defaultTimeout;
                    }
                    // Walks the pending info requests starting at CurrentInfoRequest. Each
                    // REQ_KOKTENSIZKULLANIM entry is answered with its MinUsable and passed over.
                    // The first entry of any other type is answered with 0, and the loop stops
                    // without advancing, so CurrentInfoRequest stays on that entry.
                    while (stTrans.stInfoRequest.CurrentInfoRequest < stTrans.stInfoRequest.InfoRequestCount)
                    {
                        if (stTrans.stInfoRequest.InfoList[stTrans.stInfoRequest.CurrentInfoRequest].InfoType == Constants.InfoType.REQ_KOKTENSIZKULLANIM)
                        {
                            stTrans.stInfoRequest.InfoList[stTrans.stInfoRequest.CurrentInfoRequest].Used = stTrans.stInfoRequest.InfoList[stTrans.stInfoRequest.CurrentInfoRequest].MinUsable;
                        }
                        else
                        {
                            stTrans.stInfoRequest.InfoList[stTrans.stInfoRequest.CurrentInfoRequest].Used = 0;
                            break;
                        }
                        stTrans.stInfoRequest.CurrentInfoRequest++;
                    }
                    // For a SALE whose point scenario is USAGE_SET_BY_POS or USAGE_WITHOUT_APP,
                    // the Used values of all info requests are summed. If the sum covers the whole
                    // amount, the sale becomes POINT_SALE. If it covers only part and the app has
                    // no partial point support, it becomes POINT_SALE for the sum: Amount 5000
                    // with 2000 used gives POINT_SALE of 2000. A zero sum, or a partial sum with
                    // partial support, leaves the sale unchanged.
                    if (stTrans.TransType == Constants.TranType.SALE)
                    {
                        if (stTrans.PointUsageScenario == Constants.PointUsageScenario.POINT_US_SCENE_USAGE_SET_BY_POS ||
                            stTrans.PointUsageScenario == Constants.PointUsageScenario.POINT_US_SCENE_USAGE_WITHOUT_APP)
                        {
                            uint totalAmount = 0;
                            for (byte i = 0; i < stTrans.stInfoRequest.InfoRequestCount; i++)
                            {
                                totalAmount += stTrans.stInfoRequest.InfoList[i].Used;
                            }
                            if (totalAmount > 0)
                            {
                                if (totalAmount >= stTrans.Amount)
                                {
                                    stTrans.TransType = Constants.TranType.POINT_SALE;
                                    break;
                                }
                                else if (!stTrans.stInfoRequest.IsAppPartialPointSupport)
                                {
                                    stTrans.TransType = Constants.TranType.POINT_SALE;
                                    stTrans.Amount = totalAmount;
                                    break;
                                }
                            }
                        }
                    }
                    break;
                case Constants.ResultCode.TRAN_STATUS_SLIP_INFO_RECEIVED:
                    PluginLogger.Log(LoggingLevel.Information, "TRAN_STATUS_SLIP_INFO_RECEIVED");
                    TimeOut = Constants.defaultTimeout;
                    break;
                case Constants.ResultCode.TRAN_STATUS_STEP_INFO_RECEIVED:
                    PluginLogger.Log(LoggingLevel.Information, "TRAN_STATUS_STEP_INFO_RECEIVED");
                    TimeOut = Constants.defaultTimeout;
                    // The step text is built twice, once for the log and once for the optional
                    // progress callback.
                    PluginLogger.Log(LoggingLevel.Information, ResponseHandler.GetProgressUpdate(stTrans));
                    if (progressUpdate != null)
                    {
                        progressUpdate.Invoke(ResponseHandler.GetProgressUpdate(stTrans));
                    }
                    break;
                case Constants.ResultCode.TRAN_STATUS_TRANS_APPROVAL_REQUEST:
                    PluginLogger.Log(LoggingLevel.Information, "TRAN_STATUS_TRANS_APPROVAL_REQUEST");
                    TimeOut = Constants.defaultTimeout;
                    // Approval requests are accepted automatically, with no prompt here.
                    stTrans.IsEcrAccepted = Constants.ApprovalRequest.APPROVAL_ACCEPTED;
                    break;
                case Constants.ResultCode.TRAN_STATUS_WAITING_NEXT_MESSAGE:
                    // Waiting for the next message keeps the current TimeOut.
                    PluginLogger.Log(LoggingLevel.Information, "TRAN_STATUS_WAITING_NEXT_MESSAGE");
                    break;
                case Constants.ResultCode.TRAN_STATUS_FINISH:
                case Constants.ResultCode.TRAN_RESULT_OK:
                    PluginLogger.Log(LoggingLevel.Information, "TRAN_STATUS_FINISH | TRAN_RESULT_OK");
                    response = ResponseHandler.ProcessTransactionResponse(stTrans, isFromEOD: IsFromEOD);
                    break;
                // The clear/tip-pressed result is reported as a cancel. It gets ResultCode
                // Canceled and AuthorizationStatus Timeout, with the library's error text and the
                // amount converted from minor units.
                case Constants.ResultCode.TRAN_RESULT_CLEAR_TIP_PRESSED_ERR:
                    PluginLogger.Log(LoggingLevel.Information, "USER CANCEL");
                    TransactionResponse tr = new TransactionResponse();
                    tr.AuthorizationStatus = AuthorizationStatus.Timeout;
                    tr.Ids.TransactionId = stTrans.szTransUniqueID;
                    tr.ResultCode = ResultCode.Canceled;
                    tr.EftMessage = ResponseHandler.GetErrorText(retCode);
                    tr.AmountBreakdown.TotalAmount = stTrans.Amount / 100.0M;
                    response = tr;
                    break;
                default:
                    // CheckForError throws for every code except TRAN_STATUS_OK, which leaves
                    // response null.
                    ResponseHandler.CheckForError(retCode);
                    break;
            }
        }

        /// <summary>
        /// Joins the lines of all given receipts, in list order, into one receipt of the requested
        /// type.
        /// </summary>
        public static ReportResponse GetReportResponse(List<Receipt> reports, ReceiptType type)
        {
            PluginLogger.Log(LoggingLevel.Highlight, "Processing report response");
            ReportResponse response = new ReportResponse();
            response.Receipt.ReceiptType = type;
            foreach (Receipt report in reports)
            {
                response.Receipt.Lines.AddRange(report.Lines);
            }
            return response;
        }
    }
}
