/*
 * Runs card transactions on the payment terminal through one ISpdh40 interop object, whose named
 * values carry state from one call to the next. Open opens the port and starts the day, and Close
 * ends the day and closes the port. Each SendAndReceive overload starts a transaction and writes
 * amount, staff and receipt values into the object. CompleteTransaction then reads the card,
 * processes, and finalizes or cancels. The object's values are copied into an SPDHData snapshot
 * and returned in a TransbankResponse, together with each step's short result code, for
 * ResponseHandler to turn into a domain response.
 */
using MelveDex.Domain;
using MelveDex.Domain.EFT;
using Interop.SCTCLiente;
using MelveDex.Domain.ExternalAccessoryManagement;
using System.Text;

namespace MelveDex.Plugin.Transbank.Standard
{
    internal class DAL
    {
        /// <summary>
        /// The one interop object shared by every method. Values written by one call are read by
        /// later calls, so two transactions interleaved on the same DAL would overwrite each
        /// other's values.
        /// </summary>
        private ISpdh40 spdh40;
        /// <summary>
        /// Supplies the port, the baud rate and the switch that decides whether the receipt number
        /// is sent.
        /// </summary>
        private ISettingsService settingsService;

        public DAL(ISettingsService settingsService)
        {
            // Created here rather than passed in, so each DAL owns its own terminal object;
            // nothing talks to the device until Open.
            this.spdh40 = new Spdh40Class();
            this.settingsService = settingsService;
        }

        /// <summary>
        /// Sends a purchase. The tender type picks credit or debit, and the transaction amount
        /// written to the terminal leaves out the tip, which is written as its own value.
        /// </summary>
        public TransbankResponse SendAndReceive(PurchaseRequest purchaseRequest)
        {
            var saleType = GetSaleType(purchaseRequest.TenderType);
            // Amounts go to the terminal in cents with the tip taken out: a total of 12.50 with a
            // tip of 2.00 gives 1250 − 200 = 1050.
            var electronicPaymentAmount = GetAmount(purchaseRequest.AmountBreakdown.TotalAmount) - GetAmount(purchaseRequest.AmountBreakdown.TipAmount);
            var tipAmount = GetAmount(purchaseRequest.AmountBreakdown.TipAmount);
            var result = new TransbankResponse(TransactionType.Purchase);
            // The start result is stored on the response. The values below are written after the
            // start and before CompleteTransaction reads the card.
            result.InitializeTransactionResult = InitiateTransaction(Commands.Sale, saleType);
            this.spdh40.set_ValorEnteroLargoLargo(Parameters.TransactionAmount, electronicPaymentAmount);
            // Because the tip is sent separately, the terminal receives the net amount and the tip
            // rather than the total.
            this.spdh40.set_ValorEnteroLargo(Parameters.TipAmount, tipAmount);
            if (!string.IsNullOrEmpty(purchaseRequest.StaffId))
            {
                // short.Parse throws on a non-numeric or out-of-range id; RequestValidation
                // rejects such ids earlier with TryParse.
                var staffId = short.Parse(purchaseRequest.StaffId);
                this.spdh40.set_ValorEntero(Parameters.StaffID, staffId);
            }
            // When this setting is on, the request's TransactionId is sent as the receipt number,
            // so it must parse as an int or int.Parse throws.
            if (settingsService.GetValueBool(SettingType.ExtAccessoryBoletaNumber))
            {
                var boletaNumber = int.Parse(purchaseRequest.TransactionId);
                this.spdh40.set_ValorEnteroLargo(Parameters.ReceiptNumber, boletaNumber);
            }
            result = CompleteTransaction(purchaseRequest, result);
            return result;
        }

        /// <summary>
        /// Sends a refund using the reversal sale type and the full total, with no tip split. The
        /// original sale is identified by its unique number when one is given.
        /// </summary>
        public TransbankResponse SendAndReceive(RefundRequest refundRequest)
        {
            var amount = GetAmount(refundRequest.AmountBreakdown.TotalAmount);
            var result = new TransbankResponse(TransactionType.Refund);

            InitiateTransaction(Commands.Sale, SaleTypes.Reversal);
            if (!string.IsNullOrEmpty(refundRequest.StaffId))
            {
                var staffId = short.Parse(refundRequest.StaffId);
                this.spdh40.set_ValorEntero(Parameters.StaffID, staffId);
            }
            // Without an original EFTTransactionId no unique number is written; validation only
            // logs that case.
            if (!string.IsNullOrEmpty(refundRequest.OriginalIds?.EFTTransactionId))
            {
                this.spdh40.set_ValorTexto(Parameters.UniqueNumber, refundRequest.OriginalIds.EFTTransactionId);
            }
            if (settingsService.GetValueBool(SettingType.ExtAccessoryBoletaNumber))
            {
                var boletaNumber = int.Parse(refundRequest.TransactionId);
                this.spdh40.set_ValorEnteroLargo(Parameters.ReceiptNumber, boletaNumber);
            }
            this.spdh40.set_ValorEnteroLargoLargo(Parameters.TransactionAmount, amount);

            result = CompleteTransaction(refundRequest, result);
            return result;
        }

        /// <summary>
        /// Writes exactly the same sequence as a refund: reversal type, staff, unique number,
        /// receipt number and full amount. Only the TransactionType on the response differs.
        /// </summary>
        public TransbankResponse SendAndReceive(VoidRequest voidRequest)
        {
            var amount = GetAmount(voidRequest.AmountBreakdown.TotalAmount);
            var result = new TransbankResponse(TransactionType.Void);

            InitiateTransaction(Commands.Sale, SaleTypes.Reversal);
            if (!string.IsNullOrEmpty(voidRequest.StaffId))
            {
                var staffId = short.Parse(voidRequest.StaffId);
                this.spdh40.set_ValorEntero(Parameters.StaffID, staffId);
            }
            if (!string.IsNullOrEmpty(voidRequest.OriginalIds?.EFTTransactionId))
            {
                this.spdh40.set_ValorTexto(Parameters.UniqueNumber, voidRequest.OriginalIds.EFTTransactionId);
            }
            if (settingsService.GetValueBool(SettingType.ExtAccessoryBoletaNumber))
            {
                var boletaNumber = int.Parse(voidRequest.TransactionId);
                this.spdh40.set_ValorEnteroLargo(Parameters.ReceiptNumber, boletaNumber);
            }
            this.spdh40.set_ValorEnteroLargoLargo(Parameters.TransactionAmount, amount);

            result = CompleteTransaction(voidRequest, result);
            return result;
        }

        /// <summary>
        /// Runs no terminal command. It snapshots whatever values the interop object still holds
        /// from earlier calls and logs them.
        /// </summary>
        public TransbankResponse GetLastResponse()
        {
            var result = new TransbankResponse(TransactionType.GetLastResponse);
            result.SPDHData = new SPDHData(this.spdh40);
            LogValues();
            
            PluginLogger.Log(LoggingLevel.Information, string.Format("TransbankResponse: {0}", result));
            return result;
        }

        /// <summary>
        /// The card is read first, and processing runs only when the read returns 0. A process
        /// result of 0 leads to FinalizarTransaccion; any other process result, or a failed read,
        /// leads to CancelarTransaccion. SPDHData is captured before finalize or cancel, so the
        /// response shows the values as they stood after processing, or after the read.
        /// </summary>
        private TransbankResponse CompleteTransaction(BaseRequest baseRequest, TransbankResponse transbankResponse)
        {
            var readCardResult = ReadCard();
            transbankResponse.ReadCardResult = readCardResult;
            // Zero means success for each step. ResponseHandler approves only when both the read
            // result and the process result are 0.
            if (readCardResult == 0)
            {
                transbankResponse.ProcessTransactionResult = ProcessTransaction();
                transbankResponse.SPDHData = new SPDHData(this.spdh40);
                if (transbankResponse.ProcessTransactionResult == 0)
                {
                    transbankResponse.FinalizeTransactionResult = FinalizeTransaction();
                }
                else
                {
                    transbankResponse.CancelTransactionResult = CancelTransaction();
                }
            }
            else
            {
                // On a failed read the snapshot is still taken, so the response can report the
                // terminal's message and card fields.
                transbankResponse.SPDHData = new SPDHData(this.spdh40);
                transbankResponse.CancelTransactionResult = CancelTransaction();
            }

            PluginLogger.Log(LoggingLevel.Information, string.Format("TransbankResponse: {0}", transbankResponse));
            return transbankResponse;
        }

        /// <summary>
        /// Returns true only when both Abrir and IniciarDia return 0. A non-zero Abrir returns
        /// early, so IniciarDia is not attempted.
        /// </summary>
        public bool Open()
        {
            PluginLogger.Log(LoggingLevel.Fine, "Open()");
            // The port and baud rate must fit in a short. The cast keeps only the low 16 bits, so
            // a setting of 65536 becomes 0.
            var puerto = (short)this.settingsService.GetValueInt(SettingType.ExtAccessoryPINPadPort);
            var baudrate = (short)this.settingsService.GetValueInt(SettingType.ExtAccessoryBaudRate);
            var result = this.spdh40.Abrir(puerto, baudrate);
            PluginLogger.Log(LoggingLevel.Information, string.Format("Abrir({0},{1})", puerto, baudrate));
            // The terminal message is read after Abrir only so that it can be logged.
            var mensajeRespuesta = this.spdh40.get_ValorTexto(Parameters.Message);
            PluginLogger.Log(LoggingLevel.Information, string.Format("OpenResult: {0} - Message: {1}", result, mensajeRespuesta));
            if (result != 0)
            {
                return false;
            }

            PluginLogger.Log(LoggingLevel.Fine, "IniciarDia()");
            var result2 = this.spdh40.IniciarDia();
            PluginLogger.Log(LoggingLevel.Information, string.Format("IniciarDia() - Result: {0}", result2));
            if (result2 != 0)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Runs FinalizarDia and then Cerrar whatever the results. Both results are only logged;
        /// nothing is returned to the caller.
        /// </summary>
        public void Close()
        {
            PluginLogger.Log(LoggingLevel.Fine, "FinalizarDia()");
            var result = this.spdh40.FinalizarDia();
            PluginLogger.Log(LoggingLevel.Information, string.Format("FinalizarDia() - Result: {0}", result));
            PluginLogger.Log(LoggingLevel.Fine, "Cerrar()");
            var result2 = this.spdh40.Cerrar();
            PluginLogger.Log(LoggingLevel.Information, string.Format("Cerrar() - Result: {0}", result2));
        }

        /// <summary>
        /// Wraps IniciarTransaccion with logging and passes its short result back unchanged.
        /// </summary>
        private short InitiateTransaction(string commandType, short saleType)
        {
            PluginLogger.Log(LoggingLevel.Fine, string.Format("IniciarTransaccion('{0}', {1})", commandType, saleType));
            var result = this.spdh40.IniciarTransaccion(commandType, saleType);
            PluginLogger.Log(LoggingLevel.Information, string.Format("IniciarTransaccion() - Result: {0}", result));
            return result;
        }

        /// <summary>
        /// A result of -1 skips the value dump; any other result, success or failure, logs the
        /// current values.
        /// </summary>
        private short ReadCard()
        {
            PluginLogger.Log(LoggingLevel.Fine, "LeerTarjeta()");
            var result = this.spdh40.LeerTarjeta();
            PluginLogger.Log(LoggingLevel.Information, string.Format("LeerTarjeta() - Result: {0}", result));
            if (result != -1)
            {
                LogValues();
            }
            return result;
        }

        private short ReadCMRCard()
        {
            PluginLogger.Log(LoggingLevel.Fine, "LeerOnUsCifrado()");
            var result = this.spdh40.LeerOnUsCifrado();
            PluginLogger.Log(LoggingLevel.Information, string.Format("LeerOnUsCifrado() - Result: {0}", result));
            LogValues();
            return result;
        }

        /// <summary>
        /// Logs the values after processing, whatever the result.
        /// </summary>
        private short ProcessTransaction()
        {
            PluginLogger.Log(LoggingLevel.Fine, "ProcesarTransaccion()");
            var result = this.spdh40.ProcesarTransaccion();
            PluginLogger.Log(LoggingLevel.Information, string.Format("ProcesarTransaccion() - Result: {0}", result));
            LogValues();
            return result;
        }

        /// <summary>
        /// Values logged after finalizing are not in the SPDHData snapshot, which
        /// CompleteTransaction captured before this call.
        /// </summary>
        private short FinalizeTransaction()
        {
            PluginLogger.Log(LoggingLevel.Fine, "FinalizarTransaccion()");
            var result = this.spdh40.FinalizarTransaccion();
            PluginLogger.Log(LoggingLevel.Information, string.Format("FinalizarTransaccion() - Result: {0}", result));
            LogValues();
            return result;
        }

        /// <summary>
        /// Unlike the other steps, cancelling does not dump the values.
        /// </summary>
        private short CancelTransaction()
        {
            PluginLogger.Log(LoggingLevel.Fine, "CancelarTransaccion()");
            var result = this.spdh40.CancelarTransaccion();
            PluginLogger.Log(LoggingLevel.Information, string.Format("CancelarTransaccion() - Result: {0}", result));
            return result;
        }

        /// <summary>
        /// Only DebitCard maps to the debit sale type; every other tender type is sent as credit.
        /// </summary>
        private short GetSaleType(TenderType tenderType)
        {
            if (tenderType == TenderType.DebitCard)
            {
                return SaleTypes.Debit;
            }
            else
            {
                return SaleTypes.Credit;
            }
        }

        /// <summary>
        /// Converts to cents, truncating toward zero: 12.345 gives 1234. Casting a decimal outside
        /// int range throws OverflowException, which is why RequestValidation caps amounts first.
        /// </summary>
        private int GetAmount(decimal amount)
        {
            return (int)(amount * 100);
        }

        /// <summary>
        /// Writes a fixed set of named values as one Information log entry. Some names come from
        /// Parameters and others are literals. Track2, PinBlock and Criptograma, which SPDHData
        /// reads, are not logged.
        /// </summary>
        private void LogValues()
        {
            var builder = new StringBuilder();
            builder.AppendLine("SPDH values:");
            builder.AppendLine($"BinTarjeta[{this.spdh40.get_ValorTexto("BinTarjeta")}]");
            builder.AppendLine($"CantidadCuotas[{this.spdh40.get_ValorEntero("CantidadCuotas")}]");
            builder.AppendLine($"CodigoAutorizacion[{this.spdh40.get_ValorTexto(Parameters.AuthorizationCode)}]");
            builder.AppendLine($"CodigoOperacion[{this.spdh40.get_ValorTexto(Parameters.OperationCode)}]");
            builder.AppendLine($"Dependiente[{this.spdh40.get_ValorEntero("Dependiente")}]");
            builder.AppendLine($"GlosaTarjeta[{this.spdh40.get_ValorTexto(Parameters.CardName)}]");
            builder.AppendLine($"LineasCopiaVoucherCliente[{this.spdh40.get_ValorEntero("LineasCopiaVoucherCliente")}]");
            builder.AppendLine($"LineasCopiaVoucherComercio[{this.spdh40.get_ValorEntero("LineasCopiaVoucherComercio")}]");
            builder.AppendLine($"LineasVoucherPromocion[{this.spdh40.get_ValorEntero("LineasVoucherPromocion")}]");
            builder.AppendLine($"LineasVoucherCliente[{this.spdh40.get_ValorEntero("LineasVoucherCliente")}]");
            builder.AppendLine($"LineasVoucherComercio[{this.spdh40.get_ValorEntero("LineasVoucherComercio")}]");
            builder.AppendLine($"MarcaTarjeta[{this.spdh40.get_ValorTexto("MarcaTarjeta")}]");
            builder.AppendLine($"MensajeRespuesta[{this.spdh40.get_ValorTexto(Parameters.Message)}]");
            builder.AppendLine($"MontoCuota[{this.spdh40.get_ValorEnteroLargo("MontoCuota")}]");
            builder.AppendLine($"MontoMinimoCredito[{this.spdh40.get_ValorEnteroLargo("MontoMinimoCredito")}]");
            builder.AppendLine($"MontoMinimoDebito[{this.spdh40.get_ValorEnteroLargo("MontoMinimoDebito")}]");
            builder.AppendLine($"MontoMinimoDolar[{this.spdh40.get_ValorEnteroLargo("MontoMinimoDolar")}]");
            builder.AppendLine($"MontoOnus[{this.spdh40.get_ValorEnteroLargo("MontoOnus")}]");
            builder.AppendLine($"MontoOriginal[{this.spdh40.get_ValorEnteroLargo("MontoOriginal")}]");
            builder.AppendLine($"MontoPropina[{this.spdh40.get_ValorEnteroLargo("MontoPropina")}]");
            builder.AppendLine($"MontoTransaccion[{this.spdh40.get_ValorEnteroLargo(Parameters.TransactionAmount)}]");
            builder.AppendLine($"MontoVuelto[{this.spdh40.get_ValorEnteroLargo("MontoVuelto")}]");
            builder.AppendLine($"NumeroBoleta[{this.spdh40.get_ValorEnteroLargo("NumeroBoleta")}]");
            builder.AppendLine($"NumeroTransaccion[{this.spdh40.get_ValorEnteroLargo("NumeroTransaccion")}]");
            builder.AppendLine($"NumeroUnico[{this.spdh40.get_ValorTexto("NumeroUnico")}]");
            builder.AppendLine($"TipoCuotas[{this.spdh40.get_ValorTexto("TipoCuotas")}]");
            builder.AppendLine($"TipoLectura[{this.spdh40.get_ValorTexto("TipoLectura")}]");
            builder.AppendLine($"UltimosDigitos[{this.spdh40.get_ValorTexto(Parameters.LastFourDigits)}]");
            builder.AppendLine($"ValidaUltimosDigitos[{this.spdh40.get_ValorEntero("ValidaUltimosDigitos")}]");

            PluginLogger.Log(LoggingLevel.Information, builder.ToString());
        }
    }
}
