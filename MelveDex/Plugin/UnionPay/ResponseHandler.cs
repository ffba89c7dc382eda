/*
 * Turns raw terminal replies into domain results. ProcessResponse parses the bytes into a
 * UnionResponse and fills a TransactionResponse. On a "00" return code the data comes from the
 * reply and the receipt file; otherwise it comes from the original request. It then builds the EFT
 * message text. QR results are marked by appending QR to the trace id, which the QR void and
 * transaction lookup builders look for. ValidateZReportResponse checks only the bank card
 * settlement reply.
 */
using System;
using System.Text;

using MelveDex.Core;
using MelveDex.Domain;
using MelveDex.Domain.EFT;

using static MelveDex.Plugin.UnionPay.ResponseItems;

namespace MelveDex.Plugin.UnionPay
{
    internal class ResponseHandler
    {
        public static TransactionResponse ProcessResponse(byte[] response, BaseRequest request, bool isQR = false)
        {
            var uResponse = new UnionResponse(response);
            PluginLogger.Log(LoggingLevel.Debug, "Message from terminal: " + uResponse.FullResponse);

            // Create a new empty object
            var paymentResult = new TransactionResponse();
            paymentResult.AmountBreakdown = new AmountBreakdown();
            // Authorisation comes from the transaction status field alone: empty or "0" is
            // Authorized, and anything else is NotAuthorized. The failure path below sets
            // NotAuthorized again.
            paymentResult.AuthorizationStatus = GetAuthStatus(uResponse.TransactionStatus);

            // Success is judged by the two-character "00" code, not by the one-character Success
            // constant.
            if (uResponse.ReturnCode != ResponseItems.ResponseCode.ReportSuccess)
            {
                paymentResult = HandleUnsuccessfulTransaction(uResponse, request, paymentResult);
                // information is saved in paymentResult
            }
            else
            {
                // The reply's amount is in minor units, so 1234 becomes 12.34. The currency is not
                // in the reply and is copied from the request.
                paymentResult.AmountBreakdown.TotalAmount = AmountService.ParseAmount(uResponse.Amount) / 100;
                paymentResult.AmountBreakdown.CurrencyCode = request.AmountBreakdown.CurrencyCode;
                paymentResult.CardDetails.CardNumber = uResponse.CardNumber;
                paymentResult.Ids.TransactionId = request.TransactionId;
                paymentResult.Ids.EFTTransactionId = uResponse.EFTTransactioId;
                paymentResult.Ids.AdditionalId = uResponse.TraceId;

                // Distinguish a QR transaction from a normal transaction by saving QR in the traceId
                if (isQR)
                    paymentResult.Ids.AdditionalId += "QR";

                // Each call rereads the receipt file, so the receipts are whatever the file holds
                // when this runs.
                paymentResult.MerchantReceipt = ReceiptHandler.GetReceipt(ReceiptType.Merchant);
                paymentResult.CustomerReceipt = ReceiptHandler.GetReceipt(ReceiptType.Customer);

                paymentResult.Ids.TransactionDateTime = FormatDateToUTC(uResponse.Date);
                paymentResult.CardDetails.CardIssuer = uResponse.CardIssuer + "|" + uResponse.BankId;
                paymentResult.TenderType = GetTenderType(uResponse.TenderType);
                paymentResult.VerificationMethod = EFTVerificationMethod.None;
                // Overwrites the request's TransactionId set above with the order number from the
                // reply.
                paymentResult.Ids.TransactionId = uResponse.ERPOrderNo;
            }

            string code = GetResponseCode(uResponse.TransactionStatus);

            // The message is the return code and its text, with a status label added when
            // GetResponseCode knows the status, giving for example "00: <text> - <label>".
            paymentResult.EftMessage = uResponse.ReturnCode + ": " + uResponse.RespChin;

            // If it's a message from a QR Transaction, 
            // print the transaction status code message as well
            if (!string.IsNullOrEmpty(code))
            {
                paymentResult.EftMessage += " - " + code;
            }

            return paymentResult;
        }

        /// <summary>
        /// Returns a fixed label for each known transaction status and an empty string otherwise.
        /// ProcessResponse reads the empty string as no suffix.
        /// </summary>
        private static string GetResponseCode(string code)
        {
            switch (code)
            {
                case TransactionStatus.Success: return "成功";
                case TransactionStatus.Timeout: return "超时";
                case TransactionStatus.Voided: return "已撤销";
                case TransactionStatus.Refunded: return "已退货";
                case TransactionStatus.Reversed: return "已冲正";
                case TransactionStatus.Failed: return "失败";
                default: return string.Empty;
            }
        }

        /// <summary>
        /// Both replies are decoded as GB2312 only for logging. Only the bank card reply is parsed,
        /// and it must carry "00" or ZReportFailed is thrown.
        /// </summary>
        public static void ValidateZReportResponse(byte[] bankReport, byte[] qrReport)
        {
            var bankMessage = Encoding.GetEncoding("gb2312").GetString(bankReport);
            PluginLogger.Log(LoggingLevel.Debug, "Response from bank card report: " + bankMessage);

            var qrMessage = Encoding.GetEncoding("gb2312").GetString(qrReport);
            PluginLogger.Log(LoggingLevel.Debug, "\nResponse from QR report: " + qrMessage);

            var response = new UnionResponse(bankReport);

            // UI requires a 00 return code for z report to be valid
            // Check only bank card Z Report(UMS return code is same regardless if Z-report is bankcard/qr)
            if (!response.ReturnCode.Equals(ResponseCode.ReportSuccess))
            {
                PluginLogger.Log(LoggingLevel.Error, "Error validating Z report: " + response.RespChin);
                throw new EFTException(EFTException.EFTErrorCode.ZReportFailed, "Could not complete Z-report");
            }
        }

        /// <summary>
        /// "00" maps to credit and "01" to debit; "02" and unknown codes are Undefined.
        /// </summary>
        private static TenderType GetTenderType(string t)
        {
            switch (t)
            {
                case CardType.Credit: return TenderType.CreditCard;
                case CardType.Debit: return TenderType.DebitCard;
                default: return TenderType.Undefined;
            }
        }

        /// <summary>
        /// Reads the first four characters of the reply's date as MMdd and takes the year, hour,
        /// minute and second from the local clock. The result is converted to UTC and formatted
        /// with the current culture's default pattern. A non-numeric part leaves 0, which the
        /// DateTime constructor rejects, so the error surfaces as ParseError.
        /// </summary>
        private static string FormatDateToUTC(string date)
        {
            try
            {
                int.TryParse(date.Substring(0, 2), out int month);
                int.TryParse(date.Substring(2, 2), out int day);

                var currentTime = new DateTime(System.DateTime.Now.Year, month, day,
                    System.DateTime.Now.Hour, System.DateTime.Now.Minute, System.DateTime.Now.Second);

                return currentTime.ToUniversalTime().ToString();
            }
            catch (Exception e)
            {
                PluginLogger.Log(LoggingLevel.Error, "Unable to parse Date Time from UMS. Value: " + date);
                throw new EFTException(EFTException.EFTErrorCode.ParseError, "Could not parse the response from the terminal", e);
            }
        }

        /// <summary>
        /// A host network error throws TerminalConnectionLost instead of returning a result.
        /// Otherwise the amount, currency and transaction id are echoed from the request, and
        /// authorisation is forced to NotAuthorized. User cancellation or a missing original
        /// transaction counts as Cancelled, and any other code counts as Failed.
        /// </summary>
        private static TransactionResponse HandleUnsuccessfulTransaction(
            UnionResponse uResponse, BaseRequest request, TransactionResponse lsResponse)
        {
            if (uResponse.ReturnCode == ResponseCode.HostNetworkError)
            {
                PluginLogger.Log(LoggingLevel.Error, "HandleUnsuccessfulTransaction: " + uResponse.ReturnCode + ": " + uResponse.RespChin);
                throw new EFTException(EFTException.EFTErrorCode.TerminalConnectionLost, "Terminal could not connect to the host");
            }

            lsResponse.AmountBreakdown.TotalAmount = request.AmountBreakdown.TotalAmount;
            lsResponse.AmountBreakdown.CurrencyCode = request.AmountBreakdown.CurrencyCode;
            lsResponse.Ids.TransactionId = request.TransactionId;
            lsResponse.AuthorizationStatus = AuthorizationStatus.NotAuthorized;

            if (uResponse.ReturnCode.Equals(ResponseCode.UserCanceled) ||
                uResponse.ReturnCode.Equals(ResponseCode.OriginalTransactionDoesNotExist))
            {
                lsResponse.ResultCode = ResultCode.Cancelled;
            }
            else
            {
                lsResponse.ResultCode = ResultCode.Failed;
            }

            return lsResponse;
        }

        private static AuthorizationStatus GetAuthStatus(string uAuth)
        {
            PluginLogger.Log(LoggingLevel.Debug, "Transaction Status: " + uAuth);
            // Success for a BankCard Transaction
            if (uAuth == string.Empty || uAuth == "0")
            {
                return AuthorizationStatus.Authorized;
            }
            // Rest of the QR Transaction Statuses
            else
            {
                return AuthorizationStatus.NotAuthorized;
            }
        }
    }
}
