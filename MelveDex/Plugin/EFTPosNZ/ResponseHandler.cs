/*
 * Turns raw terminal frames, as returned by DAL.ReceiveValidMessageAsync, into TransactionResponse
 * and ReportResponse objects. Every public method starts with ProcessBaseResponse. It rejects an
 * empty frame, strips STX, ETX, ENQ, NAK and ACK, and splits on commas. It also throws an
 * EFTException for ERR frames, so callers never get a terminal error back as a value. Field
 * positions are fixed per message type and differ between purchase and refund replies. A SIG reply
 * becomes a pending-signature response in both.
 */
using System;
using System.Collections.Generic;
using MelveDex.Core;
using MelveDex.Domain;
using MelveDex.Domain.EFT;

namespace MelveDex.Plugin.EFTPosNZ
{
    internal class ResponseHandler
    {
        public static TransactionResponse ProcessPurchaseResponse(string response)
        {
            TransactionResponse eftResponse = new TransactionResponse();
            string[] responseArr = ProcessBaseResponse(response);
            
            // A cash-only reply is parsed with the refund layout, then relabelled as a purchase
            // whose cashback equals its total and marked CSH, matching the request side.
            if (responseArr[1] == "CSH")
            {
                TransactionResponse cashRes = ProcessRefundResponse(response);
                cashRes.AmountBreakdown.CashbackAmount = cashRes.AmountBreakdown.TotalAmount;
                cashRes.TransactionType = TransactionType.Purchase;
                cashRes.Ids.AdditionalId = "CSH";
                return cashRes;
            }
            
            // The fourth field is the prompt and the fifth the merchant receipt. The result is
            // reported as awaiting a signature rather than as a final outcome.
            if (responseArr[1] == "SIG")
            {
                eftResponse.Ids.TransactionId = responseArr[0];
                eftResponse.Ids.EFTTransactionId = responseArr[0];
                eftResponse.AmountBreakdown.CurrencyCode = CurrencyCode.NZD;
                eftResponse.TransactionType = TransactionType.Purchase;
                eftResponse.MerchantReceipt = CreateReceipt(responseArr[4], ReceiptType.Merchant);
                eftResponse.Ids.AdditionalId = "PUR";
                eftResponse.AuthorizationStatus = AuthorizationStatus.Declined_3rdPartyToUseEFTPOSTerminal;
                eftResponse.ResultCode = ResultCode.ApprovedWithSignatureRequired;
                eftResponse.VerificationInfo = new List<Verification>()
                {
                    new Verification()
                    {
                        DataType = DataType.String,
                        VerificationType = VerificationType.SignatureRequired,
                        DisplayText = responseArr[3]
                    }
                };

                return eftResponse;
            }

            // A short reply is only logged; the fixed indexes below are read regardless.
            if (responseArr.Length < 16)
            {
                PluginLogger.Log(LoggingLevel.Warning, $"Response contained {responseArr.Length} substrings after splitting. Expecting 16");
            }
            eftResponse.Ids.TransactionId = responseArr[0];
            eftResponse.Ids.EFTTransactionId = responseArr[0];
            // The fourth field holds the purchase amount without cash, so the total adds the cash
            // back in. Example: 000030.00 and 000020.00 give cashback 20.00 and total 50.00,
            // provided ParseAmount reads them as plain decimals.
            eftResponse.AmountBreakdown.CashbackAmount = AmountService.ParseAmount(responseArr[4]);
            eftResponse.AmountBreakdown.TotalAmount = AmountService.ParseAmount(responseArr[3]) + eftResponse.AmountBreakdown.CashbackAmount;
            eftResponse.AmountBreakdown.CurrencyCode = CurrencyCode.NZD;
            eftResponse.AuthorizationStatus = GetAuthStatus(responseArr[5]);
            eftResponse.EftMessage = responseArr[6];
            eftResponse.CardDetails.CardNumber = responseArr[9];
            eftResponse.MerchantReceipt = CreateReceipt(responseArr[11], ReceiptType.Merchant);
            eftResponse.CustomerReceipt = CreateReceipt(responseArr[12], ReceiptType.Customer);
            eftResponse.CardDetails.CardIssuer = responseArr[13];
            eftResponse.TransactionType = TransactionType.Purchase;
            eftResponse.Ids.AdditionalId = "PUR"; // The POS checks this to see if it's a purchase/refund

            return eftResponse;
        }
        
        public static TransactionResponse ProcessRefundResponse(string response)
        {
            TransactionResponse eftResponse = new TransactionResponse();

            string[] responseArr = ProcessBaseResponse(response);

            if (responseArr[1] == "SIG")
            {
                eftResponse.Ids.TransactionId = responseArr[0];
                eftResponse.Ids.EFTTransactionId = responseArr[0];
                eftResponse.AmountBreakdown.CurrencyCode = CurrencyCode.NZD;
                eftResponse.TransactionType = TransactionType.Refund;
                // Unlike the purchase case, the fifth field here becomes the customer receipt.
                eftResponse.CustomerReceipt = CreateReceipt(responseArr[4], ReceiptType.Customer);
                eftResponse.Ids.AdditionalId = "REF";
                eftResponse.AuthorizationStatus = AuthorizationStatus.Declined_3rdPartyToUseEFTPOSTerminal;
                eftResponse.ResultCode = ResultCode.ApprovedWithSignatureRequired;
                eftResponse.VerificationInfo = new List<Verification>()
                {
                    new Verification()
                    {
                        DataType = DataType.String,
                        VerificationType = VerificationType.SignatureRequired,
                        DisplayText = responseArr[3]
                    }
                };
                
                return eftResponse;
            }

            if (responseArr.Length < 15)
            {
                PluginLogger.Log(LoggingLevel.Warning, $"Response contained {responseArr.Length} substrings after splitting. Expecting 15");
            }

            eftResponse.Ids.TransactionId = responseArr[0];
            eftResponse.Ids.EFTTransactionId = responseArr[0];
            eftResponse.Ids.AdditionalId = responseArr[2];
            eftResponse.AmountBreakdown.TotalAmount = AmountService.ParseAmount(responseArr[3]);
            eftResponse.AmountBreakdown.CurrencyCode = CurrencyCode.NZD;
            // Refund replies hold status and card number one position earlier than purchase
            // replies. They also put the customer receipt before the merchant receipt.
            eftResponse.AuthorizationStatus = GetAuthStatus(responseArr[4]);
            eftResponse.EftMessage = responseArr[6];
            eftResponse.CardDetails.CardNumber = responseArr[8];
            eftResponse.MerchantReceipt = CreateReceipt(responseArr[11], ReceiptType.Merchant);
            eftResponse.CustomerReceipt = CreateReceipt(responseArr[10], ReceiptType.Customer);
            eftResponse.CardDetails.CardIssuer = responseArr[12];
            eftResponse.TransactionType = TransactionType.Refund;
            eftResponse.Ids.AdditionalId = "REF";
            
            return eftResponse;
        }

        public static ReportResponse ProcessReportResponse(string response)
        {
            ReportResponse repRes = new ReportResponse();

            string[] responseArr = ProcessBaseResponse(response);

            repRes.Receipt.ReceiptType = ReceiptType.Combined;
            // Anything other than 00 in the fourth field, or an empty sixth field, yields a
            // combined receipt with no lines.
            if (responseArr[3] != "00" || responseArr[5].Length < 1)
            {
                return repRes;
            }

            // Splitting on CR and LF separately means a CRLF pair leaves an empty line between two
            // text lines: A, CR, LF, B gives A, an empty line, then B. CreateReceipt splits the
            // same way.
            string[] lines = responseArr[5].Split(new char[]{'\r', '\n'});
            foreach (var line in lines)
            {
                var repLine = new ReceiptLine();
                repLine.Line = line;
                repRes.Receipt.Lines.Add(repLine);
            }
            
            return repRes;
        }

        public static TransactionResponse ProcessVerifyResponse(string response)
        {
            string[] responseArr = ProcessBaseResponse(response);
            // Only a PUR reply goes to purchase parsing; SIG, REF and anything else go to refund
            // parsing. Each of those parses the frame again, so the ERR check runs a second time.
            if (responseArr[1] == "PUR")
            {
                return ProcessPurchaseResponse(response);
            }
            else
            {
                return ProcessRefundResponse(response);
            }
        }

        private static Receipt CreateReceipt(string receipt, ReceiptType type)
        {
            // An empty or null receipt becomes a Receipt built without the given type, rather than
            // a typed receipt with no lines.
            if (string.IsNullOrEmpty(receipt))
            {
                return new Receipt();
            }

            var rec = new Receipt(type);
            string[] lines = receipt.Split(new char[]{'\r', '\n'});
            foreach (var line in lines)
            {
                rec.Lines.Add(new ReceiptLine() { Line = line });
            }

            return rec;
        }

        private static string[] ProcessBaseResponse(string response)
        {
            if (string.IsNullOrEmpty(response))
            {
                PluginLogger.Log(LoggingLevel.Error, "Null sent from terminal");
                throw new EFTException(EFTException.EFTErrorCode.TerminalConnectionError, "Terminal returned empty response");
            }
            
            response = RemoveControlCharacters(response);
            string[] responseArr = response.Split(',');

            // HandleError throws on every path, so an ERR frame never returns from here.
            if (responseArr[1] == "ERR")
            {
                HandleError(responseArr);
            }

            return responseArr;
        }

        private static void HandleError(string[] response)
        {
            // Fewer than five fields leaves no code in the fourth field and no detail in the
            // fifth, so only the joined frame is logged.
            if (response.Length < 5)
            {
                PluginLogger.Log(LoggingLevel.Error, "Unknown error sent from terminal: " + String.Join(",", response));
                throw new EFTException(EFTException.EFTErrorCode.UnknownError, "Unknown error sent from terminal");
            }
            
            // Codes 02 and 08 become ValidationError with different messages; any other code
            // becomes UnknownError.
            switch (response[3])
            {
                case "02":
                    PluginLogger.Log(LoggingLevel.Error, $"Invalid Request (e.g. formatting or unexpected/unsupported request), error: {response[4]}");
                    throw new EFTException(EFTException.EFTErrorCode.ValidationError, "Invalid Request");
                case "08":
                    PluginLogger.Log(LoggingLevel.Error, $"Same reference used for different transactiontype, error: {response[4]}");
                    throw new EFTException(EFTException.EFTErrorCode.ValidationError, "Invalid Reference");
                default:
                    PluginLogger.Log(LoggingLevel.Error, "Unknown error sent from terminal: " + String.Join(",", response));
                    throw new EFTException(EFTException.EFTErrorCode.UnknownError, "Unknown error sent from terminal");
            }
        }

        /// <summary>
        /// Removes each listed control character wherever it occurs in the frame, not only at its
        /// ends.
        /// </summary>
        private static string RemoveControlCharacters(string str)
        {
            List<char> chars = new List<char>();
            chars.Add(ControlCharacter.STX);
            chars.Add(ControlCharacter.ETX);
            chars.Add(ControlCharacter.ENQ);
            chars.Add(ControlCharacter.NAK);
            chars.Add(ControlCharacter.ACK);

            foreach (var ch in chars)
            {
                str = str.Replace(ch.ToString(), string.Empty);
            }

            return str;
        }

        /// <summary>
        /// Maps the status field to a domain status; codes 01, 03 and 83 all give Declined. Any
        /// other code, including an empty field, is logged and reported as Declined_TimedOut.
        /// </summary>
        static AuthorizationStatus GetAuthStatus(string status)
        {
            switch (status)
            {
                case "00":
                    return AuthorizationStatus.Approved;
                case "01":
					// Invalid card
                    return AuthorizationStatus.Declined;
                case "03":
					// Invalid merchant
                    return AuthorizationStatus.Declined;
                case "04":
                    return AuthorizationStatus.Declined_Cancelled;
                case "83":
                    return AuthorizationStatus.Declined;
                default:
                    PluginLogger.Log(LoggingLevel.Error, "Unable to parse AuthorizationStatus: " + status);
                    return AuthorizationStatus.Declined_TimedOut;
            }
        }
    }
}
