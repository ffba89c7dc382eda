/*
 * Builds the raw request strings sent to the terminal, which TcpClient encodes as ASCII. Each
 * request starts with a two-character code from TransactionType. Zero or more fields follow, each
 * made of the 0x1C field separator, a three-character tag and its value. Amounts are sent as whole
 * cents. Every builder logs the finished string at Debug level and returns it for the caller to
 * send through DAL.SendAsync.
 */
using MelveDex.Core;
using MelveDex.Domain;
using MelveDex.Domain.EFT;
using System;

namespace MelveDex.Plugin.LanleNia.Standard
{
    internal class RequestHandler
    {
        // Enables the POS transaction id to be sent to terminal
        public static bool UseUniquePOSId { get; set; }

        /// <summary>
        /// Example: a total of 12.34 with cashback of 5.00 gives "00", separator, "0011234",
        /// separator, "106500". The cashback field (tag 106) and tip field (tag 105) are added only
        /// when their amount is above zero.
        /// </summary>
        public static string CreateRequest(PurchaseRequest melveDexRequest)
        {
            var amount = ConvertAmount(melveDexRequest.AmountBreakdown.TotalAmount);
            string rawRequest = $"{TransactionType.Purchase}{Separators.FieldSeparator}001{amount}";

            if (melveDexRequest?.AmountBreakdown?.CashbackAmount > 0)
            {
                var cashback = ConvertAmount(melveDexRequest.AmountBreakdown.CashbackAmount);
                rawRequest += $"{Separators.FieldSeparator}106{cashback}";
            }

            if (melveDexRequest?.AmountBreakdown?.TipAmount > 0)
            {
                var tip = ConvertAmount(melveDexRequest.AmountBreakdown.TipAmount);
                rawRequest += $"{Separators.FieldSeparator}105{tip}";
            }

            // UseUniquePOSId is static, so it applies to every request from every terminal in the
            // process. It defaults to false, which leaves the invoice field (tag 004) out.
            if (UseUniquePOSId && !string.IsNullOrEmpty(melveDexRequest.TransactionId))
            {
                rawRequest += $"{Separators.FieldSeparator}004{melveDexRequest.TransactionId}";
            }

            PluginLogger.Log(LoggingLevel.Debug, "Raw Request: " + rawRequest);
            return rawRequest;
        }

        public static string CreateRequest(RefundRequest melveDexRequest)
        {
            var amount = ConvertAmount(melveDexRequest.AmountBreakdown.TotalAmount);
            // Same layout as a purchase, but without cashback or tip fields.
            string rawRequest = TransactionType.Refund + Separators.FieldSeparator + "001" + amount;

            if (UseUniquePOSId && !string.IsNullOrEmpty(melveDexRequest.TransactionId))
            {
                rawRequest += Separators.FieldSeparator + Tag.Invoice + melveDexRequest.TransactionId;
            }

            PluginLogger.Log(LoggingLevel.Debug, "Raw Request: " + rawRequest);
            return rawRequest;
        }

        /// <summary>
        /// The void string carries no amount. It identifies the original transaction only through
        /// the auth code field below; without an original id the whole request is just "05".
        /// </summary>
        public static string CreateRequest(VoidRequest melveDexRequest)
        {
            var amount = ConvertAmount(melveDexRequest.AmountBreakdown.TotalAmount);
            var rawRequest = TransactionType.Void;

            if (!string.IsNullOrEmpty(melveDexRequest.OriginalIds?.EFTTransactionId))
            {
                rawRequest += $"{Separators.FieldSeparator}{Tag.AuthCode}{melveDexRequest.OriginalIds.EFTTransactionId}";
            }

            PluginLogger.Log(LoggingLevel.Debug, "Raw Request: " + rawRequest);
            return rawRequest;
        }

        public static string CreateGetTransactionRequest()
        {
            string rawRequest = TransactionType.RecallTransaction;    // Get Last Transaction
            PluginLogger.Log(LoggingLevel.Debug, "Raw Request: " + rawRequest);
            return rawRequest;
        }

        public static string CreatePreAuthRequest(PurchaseRequest melveDexRequest)
        {
            var amount = ConvertAmount(melveDexRequest.AmountBreakdown.TotalAmount);
            string rawRequest = TransactionType.PreAuth + Separators.FieldSeparator + "001" + amount;

            if (UseUniquePOSId && !string.IsNullOrEmpty(melveDexRequest.TransactionId))
            {
                rawRequest += $"{Separators.FieldSeparator}{Tag.Invoice}{melveDexRequest.TransactionId}";
            }

            PluginLogger.Log(LoggingLevel.Debug, "Raw Request: " + rawRequest);
            return rawRequest;
        }

        /// <summary>
        /// Fields are added in the order invoice, amount, auth code. A zero total leaves the amount
        /// field out.
        /// </summary>
        public static string CreateFinalizePreAuthRequest(FinalizePreAuthRequest melveDexRequest)
        {
            string rawRequest = TransactionType.Completion;

            if (UseUniquePOSId && !string.IsNullOrEmpty(melveDexRequest.TransactionId))
            {
                rawRequest += $"{Separators.FieldSeparator}{Tag.Invoice}{melveDexRequest.TransactionId}";
            }

            if (melveDexRequest.AmountBreakdown.TotalAmount > 0)
            {
                var amount = ConvertAmount(melveDexRequest.AmountBreakdown.TotalAmount);
                rawRequest += $"{Separators.FieldSeparator}001{amount}";
            }

            // This is the EFT transaction id that ResponseHandler took from tag 400 (AuthId), sent
            // back here under tag 005.
            if (!string.IsNullOrEmpty(melveDexRequest.OriginalIds?.EFTTransactionId))
            {
                rawRequest += $"{Separators.FieldSeparator}{Tag.AuthCode}{melveDexRequest.OriginalIds.EFTTransactionId}";
            }

            PluginLogger.Log(LoggingLevel.Debug, "Raw Request: " + rawRequest);
            return rawRequest;
        }

        public static string CreateSettlementRequest()
        {
            string rawRequest = TransactionType.Settlement;     // End of day signal
            PluginLogger.Log(LoggingLevel.Debug, "Raw Request: " + rawRequest);
            return rawRequest;
        }

        public static string CreateReprintRequest()
        {
            string rawRequest = TransactionType.Reprint;
            PluginLogger.Log(LoggingLevel.Debug, "Raw Request: " + rawRequest);
            return rawRequest;
        }

        /// <summary>
        /// Converts to whole cents. Decimal.ToInt32 drops any fraction, so 12.345 becomes 1234, and
        /// it throws OverflowException for totals above 21474836.47.
        /// </summary>
        private static string ConvertAmount(decimal amount)
        {
            return Decimal.ToInt32(amount * 100).ToString();
        }
    }
}
