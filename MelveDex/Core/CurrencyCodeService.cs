using System;
using MelveDex.Domain;

namespace MelveDex.Core
{
    /// <summary>Reads a currency from the ISO 4217 code that a POS or a terminal gives, alphabetic ("EUR") or numeric ("978").</summary>
    public class CurrencyCodeService
    {
        public static CurrencyCodeService Instance { get; } = new CurrencyCodeService();

        public CurrencyCode GetCurrencyCode(string code)
        {
            if (string.IsNullOrWhiteSpace(code)) return CurrencyCode.Unknown;
            if (int.TryParse(code, out int number))
                return Enum.IsDefined(typeof(CurrencyCode), number) && number > 0 ? (CurrencyCode)number : CurrencyCode.Unknown;
            return Enum.TryParse(code.Trim(), true, out CurrencyCode currency) && (int)currency > 0 ? currency : CurrencyCode.Unknown;
        }
    }
}
