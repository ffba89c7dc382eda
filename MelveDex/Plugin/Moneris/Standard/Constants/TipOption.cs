/*
 * SetTip codes; RequestConstructor.GetTipOption returns these same four literals from the
 * TipOption setting.
 */
namespace MelveDex.Plugin.Moneris.Standard.Constants
{
    public class TipOption
    {
        public const string ByDollarAmount = "TB";
        public const string Disabled = "TF";
        public const string ByPercentage = "TC";
        public const string ByAmountOrPercentage = "TH";
    }
}
