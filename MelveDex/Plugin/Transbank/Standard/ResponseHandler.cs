/*
 * Turns a TransbankResponse from DAL into the domain TransactionResponse. Amounts, tender type and
 * transaction id come from the original request. Identifiers, receipts, card details, the message
 * and the verification method come from the SPDHData snapshot. The authorization status depends on
 * the step result codes and the message, while the result code depends on the message text alone.
 * The last-transaction variant has no request, so it fills only the terminal-side fields and uses
 * the copy receipts.
 */
using System.Collections.Generic;
using MelveDex.Domain;
using MelveDex.Domain.EFT;

namespace MelveDex.Plugin.Transbank.Standard
{
    internal static class ResponseHandler
    {
        internal static TransactionResponse ProcessTransactionResponse(TransbankResponse transbankResponse, BaseRequest baseRequest)
        {
            PluginLogger.Log(LoggingLevel.Fine, "ProcessTransactionResponse()");

            var response = new TransactionResponse();
            response.AmountBreakdown = baseRequest.AmountBreakdown;
            response.TenderType = baseRequest.TenderType;
            response.TransactionType = transbankResponse.TransactionType;
            // EFTTransactionId is the terminal's unique number, which later refunds and voids send
            // back as UniqueNumber. AdditionalId is the JSON of the snapshot's non-ignored fields.
            response.Ids = new TransactionIdentification()
            {
                TransactionId = baseRequest.TransactionId,
                EFTTransactionId = transbankResponse.SPDHData.NumeroUnico,
                AdditionalId = transbankResponse.SPDHData.ToString()
            };

            // Receipts are built only when the line count is positive. SPDHData leaves a voucher
            // list null when its count is 0, and GetReceipt would fail iterating a null list.
            if (transbankResponse.SPDHData.LineasVoucherCliente > 0)
            {
                response.CustomerReceipt = GetReceipt(transbankResponse.SPDHData.VoucherCliente, ReceiptType.Customer);
            }

            if (transbankResponse.SPDHData.LineasVoucherComercio > 0)
            {
                response.MerchantReceipt = GetReceipt(transbankResponse.SPDHData.VoucherComercio, ReceiptType.Merchant);
            }

            if (transbankResponse.SPDHData.LineasVoucherPromocion > 0)
            {
                response.AdditionalReceipts.Add(GetReceipt(transbankResponse.SPDHData.VoucherPromocion, ReceiptType.Promotional));
            }

            response.EftMessage = transbankResponse.SPDHData.MensajeRespuesta;
            response.CardDetails.CardIssuer = transbankResponse.SPDHData.GlosaTarjeta;
            response.CardDetails.CardNumber = MaskCardNumber(transbankResponse.SPDHData.BinTarjeta, transbankResponse.SPDHData.UltimosDigitos);
            response.VerificationMethod = GetVerificationMethod(transbankResponse.SPDHData.TipoLectura);
            // The result code is set separately from the status, so an approved transaction whose
            // message contains error still gets Failed.
            response.ResultCode = GetResultCode(transbankResponse.SPDHData.MensajeRespuesta);
            // Approved needs both the read result and the process result to be 0. Otherwise a
            // message containing lowercase cancel (matched case-sensitively here) gives Cancelled,
            // and anything else gives Rejected. For example, read 0, process 5 and message
            // Operacion cancelada give Cancelled.
            if (transbankResponse.ReadCardResult == 0 && transbankResponse.ProcessTransactionResult == 0)
            {
                response.AuthorizationStatus = AuthorizationStatus.Approved;
            }
            else if (transbankResponse.SPDHData.MensajeRespuesta.Contains("cancel"))
            {
                response.AuthorizationStatus = AuthorizationStatus.Cancelled;
            }
            else
            {
                response.AuthorizationStatus = AuthorizationStatus.Rejected;
            }

            return response;
        }

        /// <summary>
        /// Used with DAL.GetLastResponse. It fills no amounts, tender type or transaction id, and
        /// takes the customer and merchant receipts from the copy vouchers.
        /// </summary>
        internal static TransactionResponse ProcessLastTransactionResponse(TransbankResponse transbankResponse)
        {
            PluginLogger.Log(LoggingLevel.Fine, "ProcessLastTransactionResponse()");

            var response = new TransactionResponse();
            response.TransactionType = transbankResponse.TransactionType;
            response.Ids = new TransactionIdentification()
            {
                EFTTransactionId = transbankResponse.SPDHData.NumeroUnico,
                AdditionalId = transbankResponse.SPDHData.ToString()
            };

            if (transbankResponse.SPDHData.LineasCopiaVoucherCliente > 0)
            {
                response.CustomerReceipt = GetReceipt(transbankResponse.SPDHData.CopiaVoucherCliente, ReceiptType.Customer);
            }

            if (transbankResponse.SPDHData.LineasCopiaVoucherComercio > 0)
            {
                response.MerchantReceipt = GetReceipt(transbankResponse.SPDHData.CopiaVoucherComercio, ReceiptType.Merchant);
            }

            if (transbankResponse.SPDHData.LineasVoucherPromocion > 0)
            {
                response.AdditionalReceipts.Add(GetReceipt(transbankResponse.SPDHData.VoucherPromocion, ReceiptType.Promotional));
            }

            response.EftMessage = transbankResponse.SPDHData.MensajeRespuesta;
            response.CardDetails.CardIssuer = transbankResponse.SPDHData.GlosaTarjeta;
            response.CardDetails.CardNumber = MaskCardNumber(transbankResponse.SPDHData.BinTarjeta, transbankResponse.SPDHData.UltimosDigitos);
            response.VerificationMethod = GetVerificationMethod(transbankResponse.SPDHData.TipoLectura);
            response.ResultCode = GetResultCode(transbankResponse.SPDHData.MensajeRespuesta);
            if (transbankResponse.ReadCardResult == 0 && transbankResponse.ProcessTransactionResult == 0)
            {
                response.AuthorizationStatus = AuthorizationStatus.Approved;
            }
            else if (transbankResponse.SPDHData.MensajeRespuesta.Contains("cancel"))
            {
                response.AuthorizationStatus = AuthorizationStatus.Cancelled;
            }
            else
            {
                response.AuthorizationStatus = AuthorizationStatus.Rejected;
            }

            return response; 
        }

        /// <summary>
        /// Lowercases the message and returns Failed if it contains any listed substring; any other
        /// message counts as Success. For example, Transaccion CANCELADA becomes transaccion
        /// cancelada, matches cancel and gives Failed.
        /// </summary>
        private static ResultCode GetResultCode(string mensajeRespuesta)
        {
            var lowerCaseMessage = mensajeRespuesta.ToLower();
            if (//error messages
                lowerCaseMessage.Contains("error") ||
                lowerCaseMessage.Contains("la transaccion no permite reversa") ||
                lowerCaseMessage.Contains("no coincida con la tarjeta de primer") ||
                lowerCaseMessage.Contains("tarjeta no permitida para el modo seleccionado") ||
                lowerCaseMessage.Contains("si existe elimina contexto del disco") ||
                lowerCaseMessage.Contains("operacion rechazada por el pinpad") ||
                lowerCaseMessage.Contains("reversa pendiente de envio") ||
                lowerCaseMessage.Contains("venta no existe") ||
                lowerCaseMessage.Contains("cancel") ||
                lowerCaseMessage.Contains("tarjeta invalida") ||
                lowerCaseMessage.Contains("monto anulacion no valido"))
            {
                return ResultCode.Failed;
            }
            else
            {
                return ResultCode.Success;
            }
        }

        /// <summary>
        /// Wraps each string, in order, as one ReceiptLine and logs the assembled text;
        /// receiptLines must not be null.
        /// </summary>
        private static Receipt GetReceipt(List<string> receiptLines, ReceiptType receiptType)
        {
            var receipt = new Receipt(receiptType);

            foreach (var line in receiptLines)
            {
                receipt.Lines.Add(new ReceiptLine()
                {
                    Line = line
                });
            }
            PluginLogger.Log(LoggingLevel.Information, string.Format("{0} receipt:\n{1}", receiptType, receipt.GetReceiptText()));

            return receipt;
        }

        /// <summary>
        /// Maps the reading-type code. 03, 04, null and any unlisted code all fall to NotDefined.
        /// </summary>
        private static EFTVerificationMethod GetVerificationMethod(string tipoLectura)
        {
            switch (tipoLectura)
            {
                case "00":
                    return EFTVerificationMethod.NoneOfTheAbove;                    
                case "01":
                    return EFTVerificationMethod.SignatureVerification;
                case "02":
                    return EFTVerificationMethod.OfflinePIN;
                case "03":
                case "04":
                default:
                    return EFTVerificationMethod.NotDefined;
            }
        }

        /// <summary>
        /// Joins the first and last digits around six asterisks: 123456 and 7890 give
        /// 123456******7890. If either part is null or empty the result is empty, and the lengths
        /// of the parts are not checked.
        /// </summary>
        private static string MaskCardNumber(string firstSixDigits, string lastFourDigits)
        {
            var result = string.Empty;

            if (!string.IsNullOrEmpty(firstSixDigits) && !string.IsNullOrEmpty(lastFourDigits))
            {
                result += firstSixDigits + "******" + lastFourDigits;
            }

            return result;
        }
    }
}
