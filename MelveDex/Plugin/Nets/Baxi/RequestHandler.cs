/*
 * Turns the plugin's EFT domain requests into BBS.BAXI argument objects for the terminal. Each
 * money operation goes through Transfer, which sets the transaction type, the operator ID, the
 * total in minor units and a JSON optional-data string carrying the transaction reference.
 * Purchase-style requests then add cashback or an offline flag on top. Administration calls go
 * through Administration, which carries only an administration code and the operator ID. The class
 * holds no state, so its methods can be called in any order.
 */
using System;
using BBS.BAXI;
using MelveDex.Domain.EFT;
using Newtonsoft.Json;

namespace MelveDex.Plugin.Nets.Baxi
{
    /// <summary>
    /// Builds the BAXI requests: amount transfers as TransferAmountArgs (amounts in minor units), terminal
    /// administration as AdministrationArgs; every request carries the operator ID.
    /// </summary>
    static class RequestHandler
    {
        // TransferAmount types (Type1), the force-offline marker (Type3) and the administration codes.
        private const int Purchase = 0x30, ReturnOfGoods = 0x31, Reversal = 0x32, CashbackAmount = 0x33, PreAuthorisation = 0x34,
            Adjustment = 0x35, IncrementalAuthorisation = 0x36, PreAuthorisationReversal = 0x37, ForceOffline = 0x46;
        /// <summary>
        /// Administration codes passed as AdmCode, such as Settlement or the X and Z reports.
        /// </summary>
        private const int Settlement = 0x3130, Cancel = 0x3132, XReport = 0x3136, ZReport = 0x3137,
            LastReceipt = 0x313C, LastFinancialResult = 0x313D;

        internal static TransferAmountArgs CreatePurchaseRequest(PurchaseRequest request, string operID)
        {
            // Validation runs before any args are built from the request.
            new Validation().ValidatePurchaseRequest(request);
            var args = Transfer(Purchase, request, operID, request.TransactionId);
            // Amount1 keeps the full total and the cashback part is sent separately: a total of
            // 150.00 with cashback of 50.00 gives Amount1 15000, Type2 0x33 and Amount2 5000. Zero
            // or negative cashback leaves Type2 and Amount2 unset.
            if (request.AmountBreakdown.CashbackAmount > 0)
            {
                args.Type2 = CashbackAmount;
                args.Amount2 = MinorUnits(request.AmountBreakdown.CashbackAmount);
            }
            return args;
        }

        internal static TransferAmountArgs CreateForceOfflineRequest(PurchaseRequest request, string operID)
        {
            // Reuses the whole purchase build, including validation and cashback, and only marks
            // the request offline through Type3.
            var args = CreatePurchaseRequest(request, operID);
            args.Type3 = ForceOffline;
            return args;
        }

        internal static TransferAmountArgs CreateRefundRequest(RefundRequest request, string operID) =>
            Transfer(ReturnOfGoods, request, operID, request.TransactionId);

        /// <summary>
        /// The reversal points at the original EFT transaction ID. When OriginalIds is null, the
        /// reference passed on is null.
        /// </summary>
        internal static TransferAmountArgs CreateVoidRequest(VoidRequest request, string operID) =>
            Transfer(Reversal, request, operID, request.OriginalIds?.EFTTransactionId);

        internal static TransferAmountArgs CreatePreAuthRequest(PurchaseRequest request, string operID)
        {
            new Validation().ValidatePurchaseRequest(request);
            return Transfer(PreAuthorisation, request, operID, request.TransactionId);
        }

        /// <summary>
        /// Pre-authorisation follow-ups (adjust, increment and reverse) reference the original
        /// AdditionalId rather than the EFT transaction ID.
        /// </summary>
        internal static TransferAmountArgs CreateFinalizePreAuthRequest(FinalizePreAuthRequest request, string operID) =>
            Transfer(Adjustment, request, operID, request.OriginalIds.AdditionalId);

        internal static TransferAmountArgs CreateUpdatePreAuthRequest(PurchaseRequest request, string operID) =>
            Transfer(IncrementalAuthorisation, request, operID, request.OriginalIds.AdditionalId);

        internal static TransferAmountArgs CreateCancelPreAuthRequest(VoidRequest request, string operID) =>
            Transfer(PreAuthorisationReversal, request, operID, request.OriginalIds.AdditionalId);

        internal static AdministrationArgs CreateGetLastTransactionRequest(string operID) => Administration(LastFinancialResult, operID);

        internal static AdministrationArgs CreateGetLastReceiptRequest(string operID) => Administration(LastReceipt, operID);

        internal static AdministrationArgs CreateGetXReportRequest(string operID) => Administration(XReport, operID);

        internal static AdministrationArgs CreateGetZReportRequest(string operID) => Administration(ZReport, operID);

        internal static AdministrationArgs CreateSettlementRequest(string operID) => Administration(Settlement, operID);

        internal static AdministrationArgs CreateCancelRequest(string operID) => Administration(Cancel, operID);

        /// <summary>The transaction reference travels in the optional data ({"od":{...,"txnref":...}}).</summary>
        private static TransferAmountArgs Transfer(int type, BaseRequest request, string operID, string txnref)
        {
            var optionalData = new BaxiOptionalData();
            optionalData.SetTxnref(txnref);
            return new TransferAmountArgs
            {
                OperID = operID,
                Type1 = type,
                Amount1 = MinorUnits(request.AmountBreakdown.TotalAmount),
                OptionalData = JsonConvert.SerializeObject(optionalData, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore })
            };
        }

        private static AdministrationArgs Administration(int admCode, string operID) =>
            new AdministrationArgs { AdmCode = admCode, OperID = operID };

        /// <summary>
        /// Scales by 100 and rounds half away from zero: 12.345 becomes 1234.5 and then 1235, and
        /// -0.005 becomes -1. A result beyond int range makes the cast throw OverflowException.
        /// </summary>
        private static int MinorUnits(decimal amount) => (int)Math.Round(amount * 100m, MidpointRounding.AwayFromZero);
    }
}
