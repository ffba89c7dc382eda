using System.Globalization;
using MelveDex.Domain.EFT;

namespace MelveDex.Core
{
    /// <summary>Reads amounts and checks those of a request; a wrong amount is an argument error about its parameter.</summary>
    public static class AmountService
    {
        public static decimal ParseAmount(string amount) => decimal.Parse(amount, NumberStyles.Number, CultureInfo.InvariantCulture);

        /// <summary>An amount that a terminal takes in its smallest unit must fit an unsigned 32-bit number.</summary>
        public static void ValidateAmountExceedingUIntValue(ParamName paramName, decimal amount)
        {
            if (amount * 100 > uint.MaxValue)
                throw new EFTArgumentException(EFTException.EFTErrorCode.InvalidAmount, paramName, $"{paramName} {amount} is too large.");
        }

        /// <summary>An amount that the plug-in does not take must be zero.</summary>
        public static void ValidateAmountNotIncluded(ParamName paramName, decimal amount)
        {
            if (amount != 0)
                throw new EFTArgumentException(EFTException.EFTErrorCode.NotSupported, paramName, $"{paramName} is not supported.");
        }

        public static void ValidateAmountNotNegative(ParamName paramName, decimal amount)
        {
            if (amount < 0)
                throw new EFTArgumentException(EFTException.EFTErrorCode.InvalidAmount, paramName, $"{paramName} must not be negative.");
        }

        public static void ValidateIsMissing(ParamName paramName, decimal amount)
        {
            if (amount == 0)
                throw new EFTArgumentException(EFTException.EFTErrorCode.MandatoryFieldMissing, paramName, $"{paramName} is missing.");
        }
    }

    /// <summary>Reads the value of a verification that the POS answered.</summary>
    public static class VerificationService
    {
        public static bool ParseBoolean(object value) => value is bool b ? b : bool.Parse(value.ToString());

        public static decimal ParseDecimal(object value) => System.Convert.ToDecimal(value, CultureInfo.InvariantCulture);

        public static int ParseInt(object value) => System.Convert.ToInt32(value, CultureInfo.InvariantCulture);
    }

    /// <summary>Checks a request against what the plug-in supports before it goes to the terminal.</summary>
    public static class RequestValidationService
    {
        public static void ValidatePurchaseRequest(PurchaseRequest request, IEFT eft, Logger logger)
        {
            ValidateAmounts(request, eft);
            if (request.AmountBreakdown.CashbackAmount > 0 && !eft.IsCashbackFromPOS)
                throw new EFTArgumentException(EFTException.EFTErrorCode.NotSupported, ParamName.CashbackAmount, "Cashback is not supported.");
            if (request.AmountBreakdown.TipAmount > 0 && !eft.IsTipFromPOS)
                throw new EFTArgumentException(EFTException.EFTErrorCode.NotSupported, ParamName.TipAmount, "A tip is not supported.");
        }

        public static void ValidateRefundRequest(RefundRequest request, IEFT eft, Logger logger)
        {
            ValidateAmounts(request, eft);
            if (string.IsNullOrEmpty(request.OriginalIds?.EFTTransactionId) && !eft.IsStandaloneRefund)
                throw new EFTArgumentException(EFTException.EFTErrorCode.MissingParameter, ParamName.OriginalEFTTransactionId, "A refund needs the original transaction.");
        }

        public static void ValidateVoidRequest(VoidRequest request, IEFT eft, Logger logger)
        {
            if (string.IsNullOrEmpty(request.OriginalIds?.EFTTransactionId) && !eft.IsVoidAny)
                throw new EFTArgumentException(EFTException.EFTErrorCode.MissingParameter, ParamName.OriginalEFTTransactionId, "A void needs the original transaction.");
        }

        private static void ValidateAmounts(BaseRequest request, IEFT eft)
        {
            // A request without an amount (a recall by its reference) is the terminal's to answer.
            AmountService.ValidateAmountNotNegative(ParamName.TotalAmount, request.AmountBreakdown.TotalAmount);
        }
    }
}
