/*
 * Sale type codes passed to IniciarTransaccion; refunds and voids share Reversal.
 */
namespace MelveDex.Plugin.Transbank.Standard
{
    internal static class SaleTypes
    {
        internal static short Credit = 1;
        internal static short Debit = 2;
        internal static short Reversal = 3;
    }
}
