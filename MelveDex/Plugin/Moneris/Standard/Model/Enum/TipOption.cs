/*
 * Setting values that GetTipOption parses by name and maps to tip codes.
 */
using System;

namespace MelveDex.Plugin.Moneris.Standard.Model.Enum
{
    public enum TipOption
    {
        ByAmountOrPercentage,
        ByDollarAmount,
        ByPercentage,
        Disabled
    }
}
