/*
 * Rejects purchase requests that use features this terminal integration does not accept: a tip,
 * tax, surcharge or point amount above zero, or a non-empty token. The checks run in that order,
 * and the first that fails throws an EFTArgumentException with UnsupportedRequest naming the
 * offending field. Amounts of zero or below pass. A null request or AmountBreakdown fails with a
 * NullReferenceException before any check.
 */
using MelveDex.Domain.EFT;

namespace MelveDex.Plugin.Nets.Baxi
{
    internal class Validation
    {
        internal void ValidatePurchaseRequest(PurchaseRequest request)
        {
            if (request.AmountBreakdown.TipAmount > 0)
            {
                throw new EFTArgumentException(EFTException.EFTErrorCode.UnsupportedRequest, ParamName.TipAmount, "Tips are not supported in Nets Baxi requests. To use tips, configure the terminal to allow tips and use the terminal to handle tips.");
            }
            if (request.AmountBreakdown.TaxAmount > 0)
            {
                throw new EFTArgumentException(EFTException.EFTErrorCode.UnsupportedRequest, ParamName.TaxAmount, "Tax amount is not supported in Nets Baxi.");
            }
            if (request.AmountBreakdown.SurchargeAmount > 0)
            {
                throw new EFTArgumentException(EFTException.EFTErrorCode.UnsupportedRequest, ParamName.SurchargeAmount, "Surcharge is not supported in Nets Baxi.");
            }
            if (request.AmountBreakdown.PointAmount > 0)
            {
                throw new EFTArgumentException(EFTException.EFTErrorCode.UnsupportedRequest, ParamName.PointAmount, "Points are not supported in Nets Baxi.");
            }
            if (!string.IsNullOrEmpty(request.Token))
            {
                throw new EFTArgumentException(EFTException.EFTErrorCode.UnsupportedRequest, ParamName.Token, "Tokens are not supported in Nets Baxi.");
            }
        }
    }
}
