using MelveDex.Core;
using MelveDex.Domain;
using MelveDex.Domain.EFT;
using MelveDex.Domain.ExternalAccessoryManagement;
using MelveDex.Plugin.NetworkInternational.Communication.Model;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using DataType = MelveDex.Domain.EFT.DataType;

namespace MelveDex.Plugin.NetworkInternational
{
    /// <summary>
    /// This class handles all response messages that the plugin receives.
    /// </summary>
    public class ResponseHandler
    {
        /// <summary>
        /// Processes a status response
        /// </summary>
        /// <param name="response"></param>
        /// <returns>NIBaseResponse</returns>
        public static NIBaseResponse ProcessStatusResponse(string response)
        {
            Info info = GetHeaderAndBody(response);

            // CreateErrorAndThrow returns only for status 200 with "Cannot cancel transaction". In
            // that case the status is reported as still in progress, with the server's message as
            // display text.
            if (info.Header.Equals(Header.Error))
            {
                CreateErrorAndThrow(info);

                // No errors to handle
                var badResponse = JsonConvert.DeserializeObject<Body.Error>(info.Body);
                return new NIBaseResponse { DisplayText = badResponse.message, Complete = false, InProgress = true };
            }

            return JsonConvert.DeserializeObject<NIBaseResponse>(info.Body);
        }

        /// <summary>
        /// Processes a transaction response
        /// </summary>
        /// <param name="response"></param>
        /// <param name="receiptWidth"></param>
        /// <returns>TransactionResponse</returns>
        public static TransactionResponse ProcessTransactionResponse(string response, int receiptWidth)
        {
            Info info = GetHeaderAndBody(response);

            if (info.Header.Equals(Header.Error))
            {
                CreateErrorAndThrow(info);
            }

            // MapToTransaction can still throw, e.g. when the transaction is neither complete nor
            // in progress.
            return MapToTransaction(JsonConvert.DeserializeObject<NITransactionResponse>(info.Body), receiptWidth);
        }

        /// <summary>
        /// Processes a transaction response
        /// </summary>
        /// <param name="response"></param>
        /// <param name="receiptWidth"></param>
        /// <returns>TransactionResponse</returns>
        public static TransactionResponse ProcessCancelResponse(string response, int receiptWidth)
        {
            Info info = GetHeaderAndBody(response);

            if (info.Header.Equals(Header.Error))
            {
                CreateErrorAndThrow(info);
            }

            // Passing canceled forces AuthorizationStatus.Failure, whatever result code the server
            // sent.
            return MapToTransaction(JsonConvert.DeserializeObject<NITransactionResponse>(info.Body), receiptWidth, true);
        }

        /// <summary>
        /// Checks if the message is the last one of the set.
        /// </summary>
        /// <param name="response"></param>
        /// <param name="complete"></param>
        /// <returns>bool</returns>
        public static bool IsLastMessage(NIBaseResponse response, out bool complete)
        {
            // A message set ends when the server asks for a parameter, such as a signature, or
            // stops reporting InProgress. complete tells the caller whether the transaction
            // actually finished.
            complete = response.Complete;

            return response.Parameter != null || !response.InProgress;
        }

        public static bool IsCancelSuccessful(string response)
        {

            // Any reply whose header is not error counts as a successful cancel. The body is not
            // inspected.
            Info info = GetHeaderAndBody(response);

            if (info.Header.Equals(Header.Error))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Creates the error. Logs the response and throws an errormessage
        /// </summary>
        /// <param name="r"></param>
        /// <exception cref="EFTException"></exception>
        private static void CreateErrorAndThrow(Info r)
        {
            // Every status throws except 200 with the exact, case-sensitive text "Cannot cancel
            // transaction", which is only logged as a warning.
            Body.Error error = JsonConvert.DeserializeObject<Body.Error>(r.Body);

            var message = error.message + " status code: " + error.status;

            if (error.status == 200 && error.message.Equals("Cannot cancel transaction"))
            {
                PluginLogger.Log(LoggingLevel.Warning, message);
                return;
            }

            if (error.status == 203)
            {
                PluginLogger.Log(LoggingLevel.Error, message);
                throw new EFTException(EFTException.EFTErrorCode.MissingParameter, "Could not parse the request");
            }

            if (error.status == 204)
            {
                PluginLogger.Log(LoggingLevel.Error, message);

                // Status 204 covers several causes. The lower-cased message picks the exception,
                // and unmatched text falls back to a parse error.
                if (message.ToLower().Contains("already been voided"))
                {
                    throw new EFTException(EFTException.EFTErrorCode.MissingParameter, "Transaction has already been voided");
                }
                else if (message.ToLower().Contains("pan does not match"))
                {
                    throw new EFTArgumentException(EFTException.EFTErrorCode.MissingParameter, ParamName.TenderType, "The entered PAN does not match card value");
                }

                throw new EFTException(EFTException.EFTErrorCode.MissingParameter, "Could not parse the request");
            }

            // Status 207 maps to NoTransactionInProgress, so an unknown sourceid is handled like
            // having no transaction.
            if (error.status == 207)
            {
                PluginLogger.Log(LoggingLevel.Error, "Transaction not found");
                throw new EFTException(EFTException.EFTErrorCode.NoTransactionInProgress, "Transaction not found");
            }

            // Reported as an accessory error (EAException TerminalIsBusy) rather than an EFT
            // error.
            if (error.status == 300) // POS lost connection with PED
            {
                PluginLogger.Log(LoggingLevel.Error, message);
                throw new EAException(EAException.EAErrorCode.TerminalIsBusy, "Could not communicate with the terminal: PED not connected");
            }

            // Unidentified error
            PluginLogger.Log(LoggingLevel.Error, message);
            throw new EFTException(EFTException.EFTErrorCode.FailedToProcessResponse, "Unexpected result received");
        }

        /// <summary>
        /// Converts the response into a struct with a header and body.
        /// </summary>
        /// <param name="response"></param>
        /// <returns>Info</returns>
        /// <exception cref="EFTException"></exception>
        private static Info GetHeaderAndBody(string response)
        {
            try
            {
                // The header is the leading word and the body runs from the first to the last
                // brace after one space. For example, error {"message":"x","status":207} gives
                // header "error". The dot does not cross newlines, so the JSON must sit on the
                // same line as the header. When nothing matches, header and body are empty strings
                // and no exception is thrown.
                Regex rx = new Regex(@"(\w*) ({.*})", RegexOptions.Compiled | RegexOptions.IgnoreCase);
                Match m = rx.Match(response);
                Info i = new Info(m.Groups[1].ToString());
                // Do not convert to Json twice!
                i.Body = m.Groups[2].ToString();

                return i;
            }
            catch (Exception e)
            {
                throw new EFTException(EFTException.EFTErrorCode.InvalidAPIResponse, "Could not parse the response from the terminal", e);
            }
        }

        /// <summary>
        /// Maps a Network Response object into a TransactionResponse (in the engine). Also handles transaction 
        /// error codes.
        /// </summary>
        /// <param name="trans"></param>
        /// <param name="receiptWidth"></param>
        /// <param name="canceled"></param>
        /// <returns>TransactionResponse</returns>
        /// <exception cref="EFTException"></exception>
        private static TransactionResponse MapToTransaction(NITransactionResponse trans, int receiptWidth, bool canceled = false)
        {
            // A transaction that is neither complete nor in progress is treated as a timeout.
            if (!trans.Complete && !trans.InProgress)
            {
                throw new EFTException(EFTException.EFTErrorCode.ConnectionTimeout, "Transaction timed out while waiting");
            }

            TransactionResponse res = new TransactionResponse();

            res.Ids = new TransactionIdentification
            {
                TransactionId = trans.SourceId,
                EFTTransactionId = trans.AuthCode
            };

            // Result code and authorization status both depend on Parameter. A pending parameter
            // gives Continuing together with the matching verification result code.
            res.AuthorizationStatus = canceled ? AuthorizationStatus.Failure : GetAuthStatus(trans);
            res.ResultCode = GetResultCode(trans);

            // The server returns the amounts in minor units, so they are divided by 100, mirroring
            // RequestHandler.ParseAmount. For example "1234" becomes 12.34.
            res.AmountBreakdown = new AmountBreakdown
            {
                TotalAmount = (AmountService.ParseAmount(trans.Amount) / 100),
                TipAmount = (AmountService.ParseAmount(trans.TipAmount) / 100),
                CashbackAmount = (AmountService.ParseAmount(trans.Cashback) / 100),
                CurrencyCode = CurrencyCodeService.Instance.GetCurrencyCode(trans.Currency)
            };

            res.VerificationMethod = GetEFTVerificationMethod(trans);

            res.TransactionType = GetTransactionType(trans.Type);

            res.CustomerSignature = null;
            res.CardDetails = new CardDetails
            {
                CardNumber = trans.PanMasked,
                CardIssuer = trans.CardType,
            };

            res.CustomerReceipt = new Receipt(ReceiptType.Customer);
            res.MerchantReceipt = new Receipt(ReceiptType.Merchant);
            res.TenderType = GetTenderType(trans.Type);

            // Successful and referral results show the result code description. All other results
            // show the server's display text.
            res.EftMessage = (res.AuthorizationStatus == AuthorizationStatus.Successful || res.AuthorizationStatus == AuthorizationStatus.Referral) ?
                trans.ResultCodeDescription : trans.DisplayText;

            // Without a server receipt, the empty receipts created above are kept, so both receipt
            // fields are always non-null.
            if (trans.CustReceipt != null)
            {
                res.CustomerReceipt = MapToReceiptLines(trans.CustReceipt, ReceiptType.Customer, receiptWidth);
                // Runs after status, result code and amounts are set, because the mandatory check
                // receives the whole response.
                res.CustomerReceipt.Mandatory = ReceiptService.CheckIfMandatoryToPrintCustomerReceipt(res);
            }

            if (trans.MerchReceipt != null)
            {
                res.MerchantReceipt = MapToReceiptLines(trans.MerchReceipt, ReceiptType.Merchant, receiptWidth);
                res.MerchantReceipt.Mandatory = ReceiptService.CheckIfMandatoryToPrintMerchantReceipt(res);
            }

            // The signature prompt asks the POS to confirm. The magstripe prompt asks it to print
            // the EFT message.
            if (res.ResultCode == ResultCode.SignatureRequired)
            {
                res.VerificationInfo.Add(new Verification
                {
                    DataType = DataType.Text,
                    DisplayText = "Please verify signature",
                    VerificationType = VerificationType.Confirm
                });
            }

            if (res.ResultCode == ResultCode.MagstripeConfirm)
            {
                res.VerificationInfo.Add(new Verification
                {
                    DataType = DataType.Image,
                    DisplayText = res.EftMessage,
                    VerificationType = VerificationType.Print
                });
            }
            return res;
        }

        /// <summary>
        /// Processes a Z/X-report response
        /// </summary>
        /// <param name="response"></param>
        /// <param name="receiptWidth"></param>
        /// <returns>ReportResponse</returns>
        public static ReportResponse ProcessReportResponse(string response, int receiptWidth)
        {
            Info info = GetHeaderAndBody(response);

            if (info.Header.Equals(Header.Error))
            {
                CreateErrorAndThrow(info);
            }

            var niReport = JsonConvert.DeserializeObject<NIReportResponse>(info.Body);

            // Any report type other than "Z" is treated as an X report.
            return new ReportResponse
            {
                Receipt = MapToReceiptLines(niReport.Receipt, niReport.Type == "Z" ? ReceiptType.ZReport : ReceiptType.XReport, receiptWidth)
            };
        }

        /// <summary>
        /// Gets the tender type
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        private static TenderType GetTenderType(string type)
        {
            // These strings must match the Alipay types that RequestHandler sends.
            if (type == "eposAlipaySale" || type == "eposAlipayRefund" || type == "eposAlipayVoid")
            {
                return TenderType.Alipay;
            }

            return TenderType.Unspecified;
        }

        // This method handles the NI receipt and sets up the correct margin for the lines.
        /// <summary>
        /// Maps a NI receipt into an engine receipt.
        /// Sets up the margin for the receipt lines.
        /// </summary>
        /// <param name="niLines"></param>
        /// <param name="type"></param>
        /// <param name="receiptWidth"></param>
        /// <returns></returns>
        private static Receipt MapToReceiptLines(List<NIReceiptLine> niLines, ReceiptType type, int receiptWidth)
        {
            Receipt receipt = new Receipt(type);
            string receiptText = "";
            // Handle receipt lines
            foreach (var line in niLines)
            {
                var receiptLine = new ReceiptLine();
                string[] styles = null;

                // First: handle style fields and set receiptline
                if (!string.IsNullOrEmpty(line.Style))
                {
                    // Style holds space-separated tokens: an optional leading bold-text, then a
                    // size. "bold-text large-text" gives bold and large. "bold-text" alone gives
                    // bold and normal. "medium-text" gives regular and medium.
                    styles = line.Style.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    var isBoldText = styles[0] == "bold-text";
                    receiptLine.TextWeight = isBoldText ? TextWeight.Bold : TextWeight.Regular;
                    receiptLine.TextSize = isBoldText ? (styles.Length > 1 ? GetTextSize(styles[1]) : TextSize.Normal) : GetTextSize(styles[0]);
                }

                // Dash separator lines longer than the receipt width are cut to that width. Other
                // text is passed unchanged to AlignLine.
                if (!string.IsNullOrEmpty(line.Text) && line.Text.Contains("-----") && receiptWidth < line.Text.Length)
                {
                    line.Text = line.Text.Substring(0, receiptWidth);
                }
                // Make the text align (may not need for all)
                receiptLine.Line = ReceiptService.AlignLine(line.TextLeft, line.Text, line.TextRight, receiptWidth);
                receipt.Lines.Add(receiptLine);
                // Lines are collected so the whole receipt is written as a single log entry.
                receiptText += $"{receiptLine.Line}\n";
            }
            PluginLogger.Log(LoggingLevel.Detail, $"Receipt:\n{receiptText}");
            return receipt;
        }

        /// <summary>
        /// Compares the text size the NIG passes with text size the engine uses.
        /// </summary>
        /// <param name="style"></param>
        /// <returns></returns>
        private static TextSize GetTextSize(string style)
        {
            switch (style)
            {
                case "x-small-text":
                    return TextSize.Normal;
                case "small-text":
                    return TextSize.Normal;
                case "medium-text":
                    return TextSize.Medium;
                case "large-text":
                    return TextSize.Large;
                default: //NI does not use monospace-text, only other options is default setting
                    return TextSize.Normal;
            }
        }

        /// <summary>
        /// Gets the authorization status of the transaction.
        /// </summary>
        /// <param name="trans"></param>
        /// <returns></returns>
        private static AuthorizationStatus GetAuthStatus(NITransactionResponse trans)
        {
            // A pending parameter request takes precedence over the result code, because the
            // transaction is still waiting on the POS.
            if (trans.Parameter != null)
            {
                return AuthorizationStatus.Continuing;
            }

            // Referral codes also make MapToTransaction use ResultCodeDescription as the EFT
            // message.
            switch (trans.ResultCode)
            {
                case "00":
                    return AuthorizationStatus.Successful;
                case "25":
                case "96":
                case "51":
                case "99":
                    return AuthorizationStatus.Referral;
                case "95":
                    return AuthorizationStatus.Failure;
                default:
                    return AuthorizationStatus.Unspecified;
            }
        }

        /// <summary>
        /// Gets the results code that will be handled by MyPOSLink
        /// </summary>
        /// <param name="trans"></param>
        /// <returns></returns>
        private static ResultCode GetResultCode(NITransactionResponse trans)
        {
            if (trans.Parameter != null)
            {
                if (trans.Parameter == "signature")
                {
                    return ResultCode.SignatureRequired;
                }
                else if (trans.Parameter == "magstripeconfirm")
                {
                    return ResultCode.MagstripeConfirm;
                }
                // The ResultCode.Print is not supported by MyPOSLink, so it will be sent as a normal message.
                return ResultCode.Normal;
            }
            return ResultCode.Success;
        }



        /// <summary>
        /// Gets the verification method used in the transaction.
        /// </summary>
        /// <param name="trans"></param>
        /// <returns></returns>
        private static EFTVerificationMethod GetEFTVerificationMethod(NITransactionResponse trans)
        {
            // Alipay transactions have no cardholder verification, so CVM is ignored for them.
            if (trans.Type == "eposAlipaySale" || trans.Type == "eposAlipayRefund" || trans.Type == "eposAlipayVoid")
            {
                return EFTVerificationMethod.NotApplicable;
            }

            switch (trans.CVM)
            {
                case "PIN":
                    // The Offline flag separates offline PIN from online PIN.
                    return trans.Offline ? EFTVerificationMethod.OfflinePIN : EFTVerificationMethod.OnlinePIN;
                case "SIGN":
                    return EFTVerificationMethod.Signature;
                case "NONE":
                    return EFTVerificationMethod.NoVerification;
                default:
                    return EFTVerificationMethod.Unspecified;
            }
        }

        /// <summary>
        /// Gets the transaction type
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        private static TransactionType GetTransactionType(string type)
        {
            // Unknown types, including a null type, fall back to Cash.
            switch (type)
            {
                case "eposSale":
                case "eposAlipaySale":
                    return TransactionType.Purchase;
                case "eposRefund":
                case "eposAlipayRefund":
                    return TransactionType.Refund;
                case "eposVoid":
                case "eposRefundVoid":
                case "eposAlipayVoid":
                    return TransactionType.VoidPurchase;
                default:
                    return TransactionType.Cash;
            }
        }

        /// <summary>
        /// Creates a TransactionResponse object with the error information needed by the Engine.
        /// </summary>
        /// <param name="eftMessage"></param>
        /// <returns></returns>
        internal static TransactionResponse CreateErrorResponse(TransactionIdentification ids, string eftMessage)
        {
            // Only ids, result code and message are set. Every other field keeps its default
            // value.
            return new TransactionResponse
            {
                Ids = ids,
                ResultCode = ResultCode.Error,
                EftMessage = eftMessage
            };
        }

        /// <summary>
        /// A reply equal to this is skipped by DAL.SendAndReceive.
        /// </summary>
        public static string Empty = "\r\n";
    }
}
