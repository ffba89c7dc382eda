/*
 * Names of terminal values that DAL and SPDHData pass to the interop get_ and set_ calls. Each
 * string must match the name the interop object expects. Some other value names are passed as
 * literals in those files instead.
 */
namespace MelveDex.Plugin.Transbank.Standard
{
    internal static class Parameters
    {
        internal static string TransactionAmount = "MontoTransaccion";
        internal static string OnUsAmount = "MontoOnus";
        internal static string Message = "MensajeRespuesta";
        internal static string TransactionCode = "Codigo";
        internal static string AuthorizationCode = "CodigoAutorizacion";
        internal static string OperationCode = "CodigoOperacion";
        internal static string UniqueNumber = "NumeroUnico";
        internal static string CardName = "GlosaTarjeta";
        internal static string LastFourDigits = "UltimosDigitos";
        internal static string CustomerReceiptLines = "LineasVoucherCliente";
        /// <summary>
        /// Customer receipt text is read under this name, once per line, using the count held in
        /// CustomerReceiptLines.
        /// </summary>
        internal static string CustomerReceipt = "VoucherCliente";
        internal static string MerchantReceiptLines = "LineasVoucherComercio";
        internal static string MerchantReceipt = "VoucherComercio";
        internal static string TipAmount = "MontoPropina";
        internal static string StaffID = "Dependiente";
        internal static string ReceiptNumber = "NumeroBoleta";
    }
}
