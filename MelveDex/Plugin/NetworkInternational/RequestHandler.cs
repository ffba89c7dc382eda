/*
 * Builds the text commands sent to the payment server, as a header optionally followed by a body.
 * Purchase, refund, void and updateTransaction messages serialize a Body class to JSON and join it
 * to the header with a space through Info.FullMessage. Report and result requests put their
 * argument in parentheses directly after the header. Status, cancel and firmware update requests
 * are the bare header. Amounts are sent as whole minor units via ParseAmount, and purchase and
 * void throw EFTArgumentException on invalid input before any message is built.
 */
using MelveDex.Core;
using MelveDex.Domain;
using MelveDex.Domain.EFT;
using Newtonsoft.Json;

namespace MelveDex.Plugin.NetworkInternational
{
    /// <summary>
    /// This class creates all request messages that the plugin uses.
    /// </summary>
    public class RequestHandler
    {
        /// <summary>
        /// Creates a Purchase request
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        /// <exception cref="EFTArgumentException"></exception>
        public static string CreatePurchaseRequest(PurchaseRequest request)
        {
            // The breakdown is checked first because every later step reads its fields.
            if (request.AmountBreakdown is null)
            {
                PluginLogger.Log(LoggingLevel.Error, "AmountBreakdown needs to have a value");
                throw new EFTArgumentException(EFTException.EFTErrorCode.MissingParameter, ParamName.AmountBreakdown, "AmountBreakdown needs to have a value");
            }

            // The total is validated before the unsupported extras are looked at.
            AmountService.ValidateIsMissing(ParamName.TotalAmount, request.AmountBreakdown.TotalAmount);
            // Any positive tip or cashback rejects the whole purchase with NotSupportedByPlugin;
            // zero or negative values pass and are never sent, since only the total goes into the
            // message.
            if (request.AmountBreakdown.TipAmount > 0)
            {
                throw new EFTArgumentException(EFTException.EFTErrorCode.NotSupportedByPlugin, ParamName.TipAmount, "Gratuity is not supported by Network International");
            }
            if (request.AmountBreakdown.CashbackAmount > 0)
            {
                throw new EFTArgumentException(EFTException.EFTErrorCode.NotSupportedByPlugin, ParamName.CashbackAmount, "Cashback is not supported by Network International");
            }

            // A new Requests per call gives fresh Info objects, so setting Body here does not
            // touch any other message.
            Requests msg = new Requests();
            // ResponseHandler maps these same type strings back to TenderType and TransactionType,
            // so they must stay in step.
            Body.StartTransaction purchase = new Body.StartTransaction
            {
                amount = ParseAmount(request.AmountBreakdown.TotalAmount),
                sourceid = request.TransactionId,
                type = request.TenderType == TenderType.Alipay ? "eposAlipaySale" : "eposSale"
            };

            // Example: total 12.34, transaction id "T1", card tender gives startTransaction
            // {"sourceid":"T1","amount":"1234","type":"eposSale"}.
            msg.StartTransaction.Body = JsonConvert.SerializeObject(purchase);

            return msg.StartTransaction.FullMessage;
        }

        /// <summary>
        /// Creates a sign confirmation request
        /// </summary>
        /// <returns></returns>
        public static string CreateUpdateTransactionRequest(string parameter, string parameterValue)
        {
            // Used to answer a server prompt such as a signature confirmation; null arguments are
            // serialized as JSON null.
            Requests msg = new Requests();

            Body.UpdateTransaction updateParameter = new Body.UpdateTransaction
            {
                parameter = parameter,                
                parameterValue = parameterValue                
            };

            // Result looks like updateTransaction
            // {"parameter":"signature","parameterValue":"..."}.
            msg.UpdateTransaction.Body = JsonConvert.SerializeObject(updateParameter);

            return msg.UpdateTransaction.FullMessage;
        }

        /// <summary>
        /// Creates a refund request
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public static string CreateRefundRequest(RefundRequest request)
        {
            Requests msg = new Requests();
            // The refund links to the original sale through its EFTTransactionId, which is null
            // when OriginalIds is null and is then serialized as null.
            Body.StartRefund refund = new Body.StartRefund
            {
                amount = ParseAmount(request.AmountBreakdown.TotalAmount),
                sourceid = request.TransactionId,
                type = request.TenderType == TenderType.Alipay ? "eposAlipayRefund" : "eposRefund",
                refundApprovalCode = request.OriginalIds?.EFTTransactionId,
            };

            msg.StartTransaction.Body = JsonConvert.SerializeObject(refund);

            return msg.StartTransaction.FullMessage;
        }

        /// <summary>
        /// Creates a void request
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        /// <exception cref="EFTArgumentException"></exception>
        public static string CreateVoidRequest(VoidRequest request)
        {
            if (request.AmountBreakdown is null)
            {
                PluginLogger.Log(LoggingLevel.Error, "AmountBreakdown needs to have a value");
                throw new EFTArgumentException(EFTException.EFTErrorCode.MissingParameter, ParamName.AmountBreakdown, "AmountBreakdown needs to have a value");
            }
            AmountService.ValidateIsMissing(ParamName.TotalAmount, request.AmountBreakdown.TotalAmount);
            // A void references the original TransactionId, not the EFTTransactionId a refund
            // uses, and cannot be sent without it.
            if (string.IsNullOrEmpty(request.OriginalIds?.TransactionId))
            {
                throw new EFTArgumentException(EFTException.EFTErrorCode.MissingParameter, ParamName.EFTTransactionIdentification, "Missing original transaction id");
            }

            Requests msg = new Requests();
            Body.StartVoid voidTran = new Body.StartVoid
            {
                amount = ParseAmount(request.AmountBreakdown.TotalAmount),
                sourceid = request.TransactionId,
                type = request.TenderType == TenderType.Alipay ? "eposAlipayVoid" : "eposVoid",
                voidOriginalId = request.OriginalIds?.TransactionId
            };

            // Sent under the same startTransaction header as purchases; only the type and
            // voidOriginalId tell the server it is a void.
            msg.StartTransaction.Body = JsonConvert.SerializeObject(voidTran);

            return msg.StartTransaction.FullMessage;
        }

        /// <summary>
        /// Creates a Z-report request
        /// </summary>
        /// <returns></returns>
        public static string CreateZRequest()
        {
            // Gives "report(Z)", with no space or JSON body.
            return Header.Report + "(Z)";
        }

        /// <summary>
        /// Creates a X-report request
        /// </summary>
        /// <returns></returns>
        public static string CreateXRequest()
        {
            // Gives "report(X)"; ResponseHandler picks the receipt type from the type field in the
            // reply.
            return Header.Report + "(X)";
        }

        /// <summary>
        /// Creates a status request
        /// </summary>
        /// <returns></returns>
        public static string CreateGetStatusRequest()
        {
            // Gives "getStatus()".
            return Header.GetStatus;
        }

        /// <summary>
        /// Creates a transaction request
        /// </summary>
        /// <param name="sourceId"></param>
        /// <returns></returns>
        public static string CreateGetTransactionRequest(string sourceId)
        {
            // Example: sourceId "T1" gives "getResult(T1)"; a null id gives "getResult()" because
            // concatenation treats null as empty.
            var body = "(" + sourceId + ")";
            return Header.GetResult + body;
        }

        /// <summary>
        /// Creates a cancel request
        /// </summary>
        /// <returns></returns>
        public static string CreateCancelRequest()
        {
            // Gives "cancelTransaction()", which carries no transaction id.
            return Header.CancelTransaction;
        }

        /// <summary>
        /// Creates a update FW request
        /// </summary>
        /// <returns></returns>
        public static string CreateUpdatePedRequest()
        {
            // Gives "updatePed()".
            return Header.UpdatePed;
        }

        /// <summary>
        /// Parses the amount to int.
        /// </summary>
        /// <param name="amount"></param>
        /// <returns></returns>
        /// <exception cref="EFTArgumentException"></exception>
        private static string ParseAmount(decimal amount)
        {
            // Converts major units to minor units, for example 12.34 becomes 1234.
            var res = amount * 100;
            if (res > int.MaxValue)
            {
                PluginLogger.Log(LoggingLevel.Error, $"Parsing amount {amount} failed");
                // The limit applies to the scaled value, so the largest accepted amount is
                // 21,474,836.47.
                throw new EFTArgumentException(EFTException.EFTErrorCode.MissingParameter, ParamName.TotalAmount, $"Amount exceeds the max value");
            }

            // The int cast truncates extra decimals, for example 12.345 becomes 1234.5 and is sent
            // as "1234".
            return ((int)res).ToString();
        }
    }
}
