namespace MelriVik.NAV.Posoph
{
    /// <summary>
    /// The OPOS fiscal printer constants that FiscalPrinterImpl uses; the values are those of the
    /// fiscal printer control's own constants.
    /// </summary>
    public static class LSOPOSPOSConstantsDLL
    {
        public const long FPTR_RT_CASH_IN = 1;
        public const long FPTR_RT_CASH_OUT = 2;
        public const long FPTR_RT_SALES = 4;
        public const long FPTR_AT_AMOUNT_DISCOUNT = 1;
    }
}
