/*
 * Copies the interop object's values at one moment into read-only properties, so later calls on
 * that object do not change a response already built. Receipts are read as lists of lines using
 * each voucher's line count. ToString serializes to JSON, and JsonIgnore leaves out the customer
 * and merchant receipts, the message, track data, PIN block and cryptogram. DAL builds a snapshot
 * after each step sequence, and ResponseHandler reads it.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using System.Text.RegularExpressions;
using Interop.SCTCLiente;

namespace MelveDex.Plugin.Transbank.Standard
{
    internal class SPDHData
    {
        public short ValidaUltimosDigitos { get; }
        public string UltimosDigitos { get; }
        public string BinTarjeta { get; }
        public string CodigoAutorizacion { get; }
        public string GlosaTarjeta { get; }
        public string NumeroUnico { get; }
        public decimal MontoCuota { get; }
        public short CantidadCuotas { get; }
        public string TipoCuotas { get; }
        public string CodigoOperacion { get; }
        public short LineasVoucherPromocion { get; }
        [JsonIgnore]
        public short LineasVoucherCliente { get; }
        [JsonIgnore]
        public short LineasVoucherComercio { get; }
        public List<string> VoucherPromocion { get; }
        [JsonIgnore]
        public List<string> VoucherCliente { get; }
        [JsonIgnore]
        public List<string> VoucherComercio { get; }
        /// <summary>
        /// The only settable property. It stays null when the terminal message is empty, because
        /// the constructor assigns it only for non-empty text.
        /// </summary>
        [JsonIgnore]
        public string MensajeRespuesta { get; set; }
        [JsonIgnore]
        public short LineasCopiaVoucherComercio { get; }
        [JsonIgnore]
        public short LineasCopiaVoucherCliente { get; }
        [JsonIgnore]
        public List<string> CopiaVoucherComercio { get; }
        [JsonIgnore]
        public List<string> CopiaVoucherCliente { get; }
        [JsonIgnore]
        public string Track2 { get; }
        public string TipoLectura { get; }
        [JsonIgnore]
        public string PinBlock { get; }
        [JsonIgnore]
        public string Criptograma { get; }

        public SPDHData(ISpdh40 spdh40)
        {
            // Removes every < and > and trims the text, so "  <OK>  " becomes OK.
            if (!string.IsNullOrEmpty(spdh40.get_ValorTexto(Parameters.Message)))
            {
                var message = spdh40.get_ValorTexto(Parameters.Message);
                message = Regex.Replace(message, @"[<>]", string.Empty);
                message = message.Trim();
                this.MensajeRespuesta = message;
            }
            this.ValidaUltimosDigitos = spdh40.get_ValorEntero("ValidaUltimosDigitos");
            this.UltimosDigitos = spdh40.get_ValorTexto(Parameters.LastFourDigits);
            this.BinTarjeta = spdh40.get_ValorTexto("BinTarjeta");
            this.CodigoAutorizacion = spdh40.get_ValorTexto(Parameters.AuthorizationCode);
            this.GlosaTarjeta = spdh40.get_ValorTexto(Parameters.CardName);
            this.NumeroUnico = spdh40.get_ValorTexto(Parameters.UniqueNumber);
            // The amount arrives in cents and is divided by 100. Casting to decimal before
            // dividing keeps the fraction: 150050 becomes 1500.50.
            this.MontoCuota = (decimal)spdh40.get_ValorEnteroLargo("MontoCuota") / 100;
            this.CantidadCuotas = spdh40.get_ValorEntero("CantidadCuotas");
            this.TipoCuotas = spdh40.get_ValorTexto("TipoCuotas");
            this.CodigoOperacion = spdh40.get_ValorTexto(Parameters.OperationCode);
            this.Track2 = spdh40.get_ValorTexto("Track2");
            this.TipoLectura = spdh40.get_ValorTexto("TipoLectura");
            this.PinBlock = spdh40.get_ValorTexto("PinBlock");
            this.Criptograma = spdh40.get_ValorTexto("Criptograma");

            // Each line count is read before its voucher, because GetVoucher needs the count to
            // know how many lines to fetch.
            this.LineasVoucherPromocion = spdh40.get_ValorEntero("LineasVoucherPromocion");
            this.VoucherPromocion = GetVoucher(this.LineasVoucherPromocion, "VoucherPromocion", spdh40);
            this.LineasVoucherCliente = spdh40.get_ValorEntero(Parameters.CustomerReceiptLines);
            this.VoucherCliente = GetVoucher(this.LineasVoucherCliente, Parameters.CustomerReceipt, spdh40);
            this.LineasVoucherComercio = spdh40.get_ValorEntero(Parameters.MerchantReceiptLines);
            this.VoucherComercio = GetVoucher(this.LineasVoucherComercio, Parameters.MerchantReceipt, spdh40);
            this.LineasCopiaVoucherComercio = spdh40.get_ValorEntero("LineasCopiaVoucherComercio");
            this.CopiaVoucherComercio = GetVoucher(this.LineasCopiaVoucherComercio, "CopiaVoucherComercio", spdh40);
            this.LineasCopiaVoucherCliente = spdh40.get_ValorEntero("LineasCopiaVoucherCliente");
            this.CopiaVoucherCliente = GetVoucher(this.LineasCopiaVoucherCliente, "CopiaVoucherCliente", spdh40);
        }

        public override string ToString()
        {
            return JsonConvert.SerializeObject(this);
        }

        /// <summary>
        /// Requests the same parameter name length times and adds each non-null result, so the list
        /// can be shorter than length. A length of 0 or less returns null rather than an empty
        /// list.
        /// </summary>
        private List<string> GetVoucher(
            int length,
            string parameter,
            ISpdh40 spdh40)
        {
            if (length > 0)
            {
                var result = new List<string>();
                for (var i = 0; i < length; i++)
                {
                    string _value = spdh40.get_ValorTexto(parameter);
                    if (_value != null)
                        result.Add(_value);
                }
                return result;
            }
            return null;
        }
    }
}
