/*
 * Builds the request frames sent to the terminal. Each request is a list of fields joined with
 * commas. It starts with a reference or session id, then a three-letter type code, then the
 * MerchantId setting as payment app id, then fields specific to that type. ConstructRequest wraps
 * the joined text in STX and ETX and appends one LRC character computed over the wrapped text;
 * DAL.CheckLRC checks replies over the same span. Amounts go through CreateAmount, so each amount
 * field is at least nine characters long.
 */
using System;
using System.Collections.Generic;
using MelveDex.Core;
using MelveDex.Domain;
using MelveDex.Domain.EFT;
using ExternalAccessoryManagement = MelveDex.Domain.ExternalAccessoryManagement;

namespace MelveDex.Plugin.EFTPosNZ
{
    internal class RequestHandler
    {
        public static string CreatePurchaseRequest(PurchaseRequest request, ISettingsService ss)
        {
            var message = new List<string>();
            int paymentAppId = ss.GetValueInt(ExternalAccessoryManagement.SettingType.MerchantId);
            // receiptFlag is the inverse of the print-on-terminal setting: with that setting on,
            // receiptFlag is false and the flags below start with Y.
            bool receiptFlag = !ss.GetValueBool(ExternalAccessoryManagement.SettingType.EFTPOSNZ_PRINT_ON_TERMINAL);

            message.Add(request.TransactionId);
            
            // The request is sent as CSH when the whole non-zero total is cashback, or when the
            // original ids are marked CSH. Example: total 20.00 with cashback 20.00 gives CSH with
            // 000020.00. Total 50.00 with cashback 20.00 gives PUR with purchase 000030.00 and
            // cash 000020.00. Total 0 with cashback 0 goes to PUR with two zero amounts.
            if ((request.AmountBreakdown.TotalAmount == request.AmountBreakdown.CashbackAmount &&
                 request.AmountBreakdown.TotalAmount != 0.0M) || request.OriginalIds.AdditionalId == "CSH")
            {
                message.Add("CSH");
                message.Add(paymentAppId.ToString());
                message.Add(CreateAmount(request.AmountBreakdown.CashbackAmount));
            }
            else
            {
                message.Add("PUR");
                message.Add(paymentAppId.ToString());
                var amount = request.AmountBreakdown.TotalAmount - request.AmountBreakdown.CashbackAmount;
                message.Add(CreateAmount(amount));
                message.Add(CreateAmount(request.AmountBreakdown.CashbackAmount));
            }

            message.Add(string.Empty); // Merch Ref
            
            // Only the first flag letter changes when the customer receipt is suppressed (printing
            // on the terminal turned off). The other five letters are the same either way.
            if (!receiptFlag)
            {
                message.Add("YYYNYY");
            }
            else
            {
                message.Add("NYYNYY");
            }

            message.Add(""); // Balance Enquiry accounts
            message.Add(""); // Begin session
            message.Add(""); // Prevent trxn reupload

            return ConstructRequest(string.Join(",", message));
        }
        
        public static string CreateRefundRequest(RefundRequest request, ISettingsService ss)
        {
            // Same receipt-flag rule as purchases. A refund carries a single amount, the total,
            // and has no balance-enquiry field.
            bool receiptFlag = !ss.GetValueBool(ExternalAccessoryManagement.SettingType.EFTPOSNZ_PRINT_ON_TERMINAL);
            int paymentAppId = ss.GetValueInt(ExternalAccessoryManagement.SettingType.MerchantId);

            var message = new List<string>();
            message.Add(request.TransactionId);
            message.Add("REF");
            message.Add(paymentAppId.ToString());
            message.Add(CreateAmount(request.AmountBreakdown.TotalAmount));
            message.Add(string.Empty); // Merch Ref
            
            if (!receiptFlag)
            {
                message.Add("YYYNYY");
            }
            else
            {
                message.Add("NYYNYY");
            }

            message.Add(""); // Begin session
            message.Add(""); // Prevent trxn reupload

            return ConstructRequest(string.Join(",", message));
        }

        public static string CreateSignatureVerificationRequest(List<Verification> verifications, TransactionIdentification ids, ISettingsService ss)
        {
            int paymentAppId = ss.GetValueInt(ExternalAccessoryManagement.SettingType.MerchantId);

            var message = new List<string>();
            message.Add(ids.TransactionId); 
            message.Add("SIG");
            message.Add(paymentAppId.ToString());
            // Only the first verification is read, and its Value must be a boxed bool: an empty
            // list or a value of another type throws here.
            if ((bool)verifications[0].Value)
            {
                message.Add("YES");
            }
            else
            {
                message.Add("NO");
            }

            return ConstructRequest(string.Join(",", message));
        }

        public static string CreateReprintRequest(ISettingsService ss)
        {
            int paymentAppId = ss.GetValueInt(ExternalAccessoryManagement.SettingType.MerchantId);

            var message = new List<string>();
            // Random 9-digit number merchant reference 
            var mr = Helpers.GetRandomDigits(9).ToString();
            message.Add(mr);
            message.Add("REP");
            message.Add(paymentAppId.ToString());
            message.Add("NYYNYY"); // No receipt print
            // The same random reference is sent again as the last field.
            message.Add(mr);

            return ConstructRequest(string.Join(",", message));
        }
        
        public static string CreateZReportRequest(string sessionId, ISettingsService ss)
        {
            int paymentAppId = ss.GetValueInt(ExternalAccessoryManagement.SettingType.MerchantId);

            var message = new List<string>();
            // The caller's session id takes the reference slot that other requests fill with a
            // transaction id or random digits.
            message.Add(sessionId);
            message.Add("SET");
            message.Add(paymentAppId.ToString());
            message.Add(""); // Change to clear true 
            message.Add("YYYNYY"); // Customize print
            message.Add(""); // Merchant report summaries

            return ConstructRequest(string.Join(",", message));
        }

        /// <summary>
        /// Formats with two decimals, turns a comma decimal separator into a dot, and left-pads
        /// with zeros to nine characters. Example: 5.5 becomes 5.50 and then 000005.50. 1234567.89
        /// is already ten characters and is left unchanged.
        /// </summary>
        private static string CreateAmount(decimal amount)
        {
            string amountStr = $"{amount:0.00}".Replace(',', '.');
            while (amountStr.Length < 9)
            {
                amountStr = "0" + amountStr;
            }
            
            return amountStr;
        }

        public static string CreateCancelRequest(ISettingsService ss, string sessionId)
        {
            int paymentAppId = ss.GetValueInt(ExternalAccessoryManagement.SettingType.MerchantId);
            
            var message = new List<string>();
            message.Add(sessionId);
            message.Add("CAN");
            message.Add(paymentAppId.ToString());

            return ConstructRequest(string.Join(",", message));
        }
        
        public static string CreatePingRequest(ISettingsService ss)
        {
            // Six random digits here, against nine for reprint requests.
            string mr = Helpers.GetRandomDigits(6).ToString();
            int paymentAppId = ss.GetValueInt(ExternalAccessoryManagement.SettingType.MerchantId);

            var message = new List<string>();
            
            message.Add(mr); // Automatically converted to sequence number
            message.Add("POL");
            message.Add(paymentAppId.ToString());
            message.Add("2.8");
            message.Add("MelriVik");
            message.Add("1.2.34");
            message.Add("");
            message.Add("N"); 
            message.Add(""); // Reserved
            message.Add("N"); // Pin Pad or Pin Entry unit

            return ConstructRequest(string.Join(",", message));
        }

        /// <summary>
        /// Example: joined fields A,B become STX A,B ETX followed by one character, the LRC of
        /// those five characters.
        /// </summary>
        private static string ConstructRequest(string message)
        {
            string req = ControlCharacter.STX.ToString() +
                         message + 
                         ControlCharacter.ETX.ToString();

            return req + ControlCharacter.CalculateLRC(req);
        }
    }
}
