// Stand-in for Interop.SCTCLiente (Spdh40Class), the Transbank SPDH 4.0 PIN pad driver that the Transbank Standard
// plug-in (041) uses and these machines lack. It simulates the PIN pad in process: the answers are computed from the
// staged request values (the amount is echoed; over 1000.00 is declined; the rest is approved with an authorization
// code and a unique number of its own; a reversal must name an approved sale and not exceed its amount).
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Interop.SCTCLiente
{
    public interface ISpdh40
    {
        short Abrir(short puerto, short baudrate);
        short Cerrar();
        short IniciarDia();
        short FinalizarDia();
        short IniciarTransaccion(string comando, short tipo);
        short LeerTarjeta();
        short LeerOnUsCifrado();
        short ProcesarTransaccion();
        short FinalizarTransaccion();
        short CancelarTransaccion();
        string get_ValorTexto(string nombre);
        void set_ValorTexto(string nombre, string valor);
        short get_ValorEntero(string nombre);
        void set_ValorEntero(string nombre, short valor);
        int get_ValorEnteroLargo(string nombre);
        void set_ValorEnteroLargo(string nombre, int valor);
        void set_ValorEnteroLargoLargo(string nombre, long valor);
    }

    public class Spdh40Class : ISpdh40
    {
        private const long Limit = 100000; // 1000.00 in hundredths
        private static readonly object JournalLock = new object();
        private static readonly Dictionary<string, long> Journal = new Dictionary<string, long>(); // unique number -> open amount
        private static readonly Random Random = new Random();

        private readonly Dictionary<string, object> values = new Dictionary<string, object>();
        private readonly Dictionary<string, List<string>> vouchers = new Dictionary<string, List<string>>();
        private readonly Dictionary<string, int> cursors = new Dictionary<string, int>();
        private bool open, dayStarted, inTransaction, cardRead;
        private short saleType;

        public short Abrir(short puerto, short baudrate)
        {
            if (puerto <= 0 || (baudrate != 9600 && baudrate != 19200))
            {
                Message("Error al abrir puerto COM" + puerto);
                return -1;
            }
            open = true;
            Message("Puerto COM" + puerto + " abierto a " + baudrate);
            return 0;
        }

        public short Cerrar()
        {
            if (!open) return -1;
            open = dayStarted = inTransaction = false;
            return 0;
        }

        public short IniciarDia()
        {
            if (!open) return -1;
            dayStarted = true;
            return 0;
        }

        public short FinalizarDia()
        {
            if (!dayStarted) return -1;
            dayStarted = false;
            return 0;
        }

        public short IniciarTransaccion(string comando, short tipo)
        {
            if (!dayStarted || comando != "Venta" || tipo < 1 || tipo > 3) return -1;
            // A new transaction clears the request values and the answer of the last one, but keeps its copies.
            foreach (var key in new List<string>(values.Keys))
                if (!key.StartsWith("LineasCopia", StringComparison.Ordinal)) values.Remove(key);
            vouchers.Remove("VoucherCliente");
            vouchers.Remove("VoucherComercio");
            saleType = tipo;
            inTransaction = true;
            cardRead = false;
            return 0;
        }

        public short LeerTarjeta()
        {
            if (!inTransaction) return -1;
            if (Number("MontoTransaccion") <= 0)
            {
                Message("<Error: monto no valido>");
                return 2;
            }
            var debit = saleType == 2;
            values["BinTarjeta"] = debit ? "601933" : "450799";
            values["UltimosDigitos"] = (Number("MontoTransaccion") % 10000).ToString("0000", CultureInfo.InvariantCulture);
            values["GlosaTarjeta"] = debit ? "REDCOMPRA" : "VISA";
            values["MarcaTarjeta"] = debit ? "RC" : "VI";
            values["TipoLectura"] = debit ? "02" : "00";
            cardRead = true;
            return 0;
        }

        public short LeerOnUsCifrado() => LeerTarjeta();

        public short ProcesarTransaccion()
        {
            if (!cardRead) return -1;
            var amount = Number("MontoTransaccion");
            var tip = Number("MontoPropina");
            string unique;
            if (saleType == 3)
            {
                var original = Text("NumeroUnico");
                lock (JournalLock)
                {
                    if (string.IsNullOrEmpty(original) || !Journal.TryGetValue(original, out var open))
                    {
                        Message("<Venta no existe>");
                        return 10;
                    }
                    if (amount > open)
                    {
                        Message("<Monto anulacion no valido>");
                        return 11;
                    }
                    Journal[original] = open - amount;
                }
                unique = original;
            }
            else
            {
                if (amount + tip > Limit)
                {
                    Message("<Rechazada: monto excede el limite>");
                    return 5;
                }
                unique = Random.Next(100000000, 999999999).ToString(CultureInfo.InvariantCulture);
                lock (JournalLock) Journal[unique] = amount + tip;
            }
            var auth = ((amount * 7919 + tip * 31 + Random.Next(1000)) % 1000000).ToString("000000", CultureInfo.InvariantCulture);
            values["CodigoAutorizacion"] = auth;
            values["CodigoOperacion"] = Random.Next(1000, 9999).ToString(CultureInfo.InvariantCulture);
            values["NumeroUnico"] = unique;
            Message(saleType == 3 ? "<Anulacion aprobada>" : "<Aprobado>");
            var kind = saleType == 3 ? "ANULACION" : saleType == 2 ? "VENTA DEBITO" : "VENTA CREDITO";
            var lines = new List<string>
            {
                kind,
                "TARJETA " + Text("BinTarjeta") + "******" + Text("UltimosDigitos"),
                "MONTO $" + Format(amount),
            };
            if (tip > 0) lines.Add("PROPINA $" + Format(tip));
            lines.Add("COD. AUTORIZACION " + auth);
            lines.Add("NUMERO UNICO " + unique);
            SetVoucher("VoucherCliente", lines);
            SetVoucher("VoucherComercio", new List<string>(lines) { "FIRMA: ____________" });
            return 0;
        }

        public short FinalizarTransaccion()
        {
            if (!inTransaction) return -1;
            inTransaction = false;
            SetVoucher("CopiaVoucherCliente", Voucher("VoucherCliente"));
            SetVoucher("CopiaVoucherComercio", Voucher("VoucherComercio"));
            return 0;
        }

        public short CancelarTransaccion()
        {
            if (!inTransaction) return -1;
            inTransaction = false;
            return 0;
        }

        // Voucher keys give their lines one by one; reading the line count starts the voucher over.
        public string get_ValorTexto(string nombre)
        {
            if (vouchers.TryGetValue(nombre, out var lines))
            {
                cursors.TryGetValue(nombre, out var i);
                if (i >= lines.Count) return null;
                cursors[nombre] = i + 1;
                return lines[i];
            }
            return Text(nombre);
        }

        public void set_ValorTexto(string nombre, string valor) => values[nombre] = valor;
        public short get_ValorEntero(string nombre)
        {
            if (nombre.StartsWith("Lineas", StringComparison.Ordinal)) cursors[nombre.Substring(6)] = 0;
            return (short)Number(nombre);
        }
        public void set_ValorEntero(string nombre, short valor) => values[nombre] = (long)valor;
        public int get_ValorEnteroLargo(string nombre) => (int)Number(nombre);
        public void set_ValorEnteroLargo(string nombre, int valor) => values[nombre] = (long)valor;
        public void set_ValorEnteroLargoLargo(string nombre, long valor) => values[nombre] = valor;

        private void Message(string text) => values["MensajeRespuesta"] = text;
        private string Text(string nombre) => values.TryGetValue(nombre, out var v) ? Convert.ToString(v, CultureInfo.InvariantCulture) : string.Empty;
        private long Number(string nombre) => values.TryGetValue(nombre, out var v) && long.TryParse(Convert.ToString(v, CultureInfo.InvariantCulture), out var n) ? n : 0;
        private static string Format(long hundredths) => (hundredths / 100m).ToString("0.00", CultureInfo.InvariantCulture);
        private List<string> Voucher(string nombre) => vouchers.TryGetValue(nombre, out var l) ? l : new List<string>();

        private void SetVoucher(string nombre, List<string> lines)
        {
            vouchers[nombre] = lines;
            values["Lineas" + nombre] = (long)lines.Count;
            cursors[nombre] = 0;
        }
    }
}
