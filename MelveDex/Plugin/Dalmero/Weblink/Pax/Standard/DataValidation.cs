using MelveDex.Core;
using MelveDex.Domain;
using MelveDex.Domain.EFT;

namespace MelveDex.Plugin.Dalmero.Weblink.Pax.Standard
{
    /// <summary>
    /// Checks a request before its body is built: the amounts it sends must not be negative. A reversal carries no
    /// amount, so it has nothing to check.
    /// </summary>
    static class DataValidation
    {
        public static void VerifyRequestData(BaseRequest request, ISettingsService settingsService)
        {
            PluginLogger.Log(LoggingLevel.Verbose, "VerifyRequestData()");
            if (request is PurchaseRequest || request is RefundRequest)
            {
                AmountService.ValidateAmountNotNegative(ParamName.TotalAmount, request.AmountBreakdown.TotalAmount);
                AmountService.ValidateAmountNotNegative(ParamName.TipAmount, request.AmountBreakdown.TipAmount);
                AmountService.ValidateAmountNotNegative(ParamName.CashbackAmount, request.AmountBreakdown.CashbackAmount);
            }
        }
    }
}
