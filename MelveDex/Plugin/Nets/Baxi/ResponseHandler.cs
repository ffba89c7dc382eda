/*
 * Turns BAXI terminal events into the till's response objects. Both transaction-result overloads
 * pass their event fields to one shared Fill, so local mode and last financial result events set
 * the same fields the same way. Print events are split into receipt lines by ToReceipt. A
 * transaction's text becomes both of its receipts, while report text is appended to the report's
 * existing receipt.
 */
using System.Linq;
using BBS.BAXI;
using MelveDex.Domain;
using MelveDex.Domain.EFT;

namespace MelveDex.Plugin.Nets.Baxi
{
    /// <summary>
    /// Fills the pending responses from BAXI events: transaction results from the local mode and last financial
    /// result events, receipt and report text from the print events.
    /// </summary>
    static class ResponseHandler
    {
        internal static void ProcessTransactionResponse(LocalModeEventArgs args, ref TransactionResponse response, ISettingsService settingsService)
        {
            Fill(response, args.Result, args.ResponseCode, args.RejectionReason, args.TransactionType, args.TotalAmount, args.TipAmount,
                 args.StanAuth, args.Timestamp, args.TruncatedPan, args.CardIssuerName, args.VerificationMethod);
        }

        /// <summary>
        /// Takes the same fields through the same Fill as the overload above, so either event
        /// leaves the response in the same state.
        /// </summary>
        internal static void ProcessTransactionResponse(LastFinancialResultEventArgs args, ref TransactionResponse response, ISettingsService settingsService)
        {
            Fill(response, args.Result, args.ResponseCode, args.RejectionReason, args.TransactionType, args.TotalAmount, args.TipAmount,
                 args.StanAuth, args.Timestamp, args.TruncatedPan, args.CardIssuerName, args.VerificationMethod);
        }

        /// <summary>The terminal prints one receipt for the transaction; it is both the customer's and the merchant's copy.</summary>
        internal static void ProcessReceipt(PrintTextEventArgs args, ref TransactionResponse response)
        {
            // The same text is built twice, so the two receipts hold equal lines but are separate
            // objects, each with its own receipt type.
            response.CustomerReceipt = ToReceipt(args.PrintText, ReceiptType.Customer);
            response.MerchantReceipt = ToReceipt(args.PrintText, ReceiptType.Merchant);
        }

        internal static void ProcessReport(PrintTextEventArgs args, ref ReportResponse response)
        {
            // Lines are appended rather than replaced, so successive print events for one report
            // accumulate in order. The response's Receipt must already exist.
            response.Receipt.Lines.AddRange(ToReceipt(args.PrintText, response.Receipt.ReceiptType).Lines);
        }

        private static void Fill(TransactionResponse response, int result, string responseCode, string rejectionReason, int transactionType,
                                 int totalAmount, int tipAmount, string stanAuth, string timestamp, string truncatedPan, string issuer, int verification)
        {
            // Either offline decline code overrides the result. A TransactionOK result with such a
            // code still ends as Declined, and any other result is Declined whatever the code.
            bool offlineDeclined = responseCode == ResponseCodeEnum.OfflineDeclined1 || responseCode == ResponseCodeEnum.OfflineDeclined2;
            response.AuthorizationStatus = result == TransactionResultEnum.TransactionOK && !offlineDeclined
                ? AuthorizationStatus.Approved : AuthorizationStatus.Declined;
            // The rejection reason is shown when present; when it is null or empty, the raw
            // response code is shown instead.
            response.EftMessage = string.IsNullOrEmpty(rejectionReason) ? responseCode : rejectionReason;
            response.TransactionType = ToTransactionType(transactionType);
            // Amounts arrive in minor units, so 12550 becomes 125.50.
            response.AmountBreakdown.TotalAmount = totalAmount / 100m;
            response.AmountBreakdown.TipAmount = tipAmount / 100m;
            // One value fills both ids.
            response.Ids.EFTTransactionId = stanAuth;
            response.Ids.AdditionalId = stanAuth;
            response.Ids.TransactionDateTime = timestamp;
            response.CardDetails.CardNumber = truncatedPan;
            response.CardDetails.CardIssuer = issuer;
            // Only PIN and Signature map through; any other verification code becomes None.
            response.VerificationMethod = verification == VerificationCodeEnum.PIN ? EFTVerificationMethod.PIN
                : verification == VerificationCodeEnum.Signature ? EFTVerificationMethod.Signature : EFTVerificationMethod.None;
        }

        private static TransactionType ToTransactionType(int type)
        {
            // Each listed code maps to its own type, and any other value falls through to
            // Purchase.
            switch (type)
            {
                case 0x31: return TransactionType.Refund;
                case 0x32: return TransactionType.Void;
                case 0x34: return TransactionType.PreAuth;
                case 0x35: return TransactionType.FinalizePreAuth;
                case 0x36: return TransactionType.UpdatePreAuth;
                case 0x37: return TransactionType.CancelPreAuth;
                default: return TransactionType.Purchase;
            }
        }

        /// <summary>
        /// Carriage returns are removed before splitting on line feeds, so "A\r\nB\r\n" gives the
        /// lines A, B and a final empty line. A null text throws.
        /// </summary>
        private static Receipt ToReceipt(string text, ReceiptType type) => new Receipt(type, true)
        {
            Lines = text.Replace("\r", "").Split('\n').Select(l => new ReceiptLine { Line = l }).ToList()
        };
    }
}
