/*
 * Builds the fixed-width request strings sent to the UnionPay terminal from the plugin's domain
 * requests. Each public builder creates a UnionRequest, whose constructor pre-fills every field
 * with padding, and then overwrites only the fields its transaction needs. It then calls
 * ConstructRequest to concatenate them, logs the raw text and the per-field layout, and returns
 * the characters. Payment, refund and void builders go through CreateBaseRequest for the amount,
 * LRC value and transaction id. Reprint, lookup and Z-report builders start from a bare
 * UnionRequest, and the private helpers pad, justify and validate values so each fills its slot.
 */
using System;

using MelveDex.Core;
using MelveDex.Domain;
using MelveDex.Domain.EFT;

namespace MelveDex.Plugin.UnionPay
{
    internal class RequestHandler
    {
        /// <summary>
        /// Bank card payment: only the amount, LRC value, transaction id and payment type code
        /// differ from the defaults. ApplicationType stays at its default "00", which equals the
        /// BankCard code.
        /// </summary>
        public static char[] CreatePurchaseRequest(PurchaseRequest request)
        {
            PluginLogger.Log(LoggingLevel.Debug, "PurchaseRequest: " + request.ToString());

            CheckIfAmountIsMissing(request.AmountBreakdown);

            var uRequest = CreateBaseRequest(request);
            uRequest.TransactionType = GetTransactionType(TransactionType.Payment).ToCharArray();

            var pay = uRequest.ConstructRequest();
            PluginLogger.Log(LoggingLevel.Debug, "Raw purchase request: " + pay);
            uRequest.LogInfo();
            return pay.ToCharArray();
        }

        public static char[] CreateQRPurchaseRequest(PurchaseRequest request)
        {
            PluginLogger.Log(LoggingLevel.Debug, "QRPurchaseRequest: " + request.ToString());

            CheckIfAmountIsMissing(request.AmountBreakdown);

            var uRequest = CreateBaseRequest(request);

            uRequest.ApplicationType = RequestItems.ApplicationType.QRCode.ToCharArray();

            // Right-pads the QR code with spaces to at least 50 characters so it fills the QRInfo
            // slot. This also changes QRCode on the caller's request object.
            while (request.QRCode.Length < 50)
            {
                request.QRCode += " ";
            }

            // QRInfo is replaced rather than written into, so the field's length becomes the
            // padded code's length.
            uRequest.QRInfo = request.QRCode.ToCharArray();
            uRequest.TransactionType = GetTransactionType(TransactionType.Payment).ToCharArray();

            var pay = uRequest.ConstructRequest();
            PluginLogger.Log(LoggingLevel.Debug, "Raw QR purchase request: " + pay);
            uRequest.LogInfo();
            return pay.ToCharArray();
        }

        /// <summary>
        /// Differs from CreateRefundRequest only in setting the QR ApplicationType.
        /// </summary>
        public static char[] CreateQRRefundRequest(RefundRequest request)
        {
            PluginLogger.Log(LoggingLevel.Debug, "QRRefundRequest: " + request.ToString());

            CheckIfAmountIsMissing(request.AmountBreakdown);

            var uRequest = CreateBaseRequest(request);
            uRequest.ApplicationType = RequestItems.ApplicationType.QRCode.ToCharArray();
            uRequest.TransactionType = GetTransactionType(TransactionType.Refund).ToCharArray();
            // The original terminal transaction id is zero-padded to 12 characters, or becomes 12
            // spaces when absent. FixIdLength throws if the id is longer than 12.
            uRequest.OriginalEFTTransactionId = FixIdLength(
                request.OriginalIds?.EFTTransactionId, 12, ParamName.OriginalEFTTransactionId)
                .ToCharArray();
            // The original date goes out as yyyyMMdd in local time. A missing or unparseable value
            // throws ParseError.
            uRequest.OriginalTransactionDate = FormatDateFromUTC(
                request.OriginalIds?.TransactionDateTime).ToCharArray();

            var qrRefundRequest = uRequest.ConstructRequest();
            PluginLogger.Log(LoggingLevel.Debug, "Raw QR refund request: " + qrRefundRequest);
            uRequest.LogInfo();
            return qrRefundRequest.ToCharArray();
        }

        /// <summary>
        /// A QR void identifies the original by its trace id, which ProcessResponse stored with a
        /// QR suffix. The suffix is stripped here before padding.
        /// </summary>
        public static char[] CreateQRVoidRequest(VoidRequest request)
        {
            PluginLogger.Log(LoggingLevel.Debug, "QRVoidRequest: " + request.ToString());

            // Voids skip CheckIfAmountIsMissing, but CreateBaseRequest still rejects a null
            // AmountBreakdown and encodes the total.
            var uRequest = CreateBaseRequest(request);
            uRequest.ApplicationType = RequestItems.ApplicationType.QRCode.ToCharArray();
            uRequest.TransactionType = GetTransactionType(TransactionType.Void).ToCharArray();
            var traceId = request.OriginalIds?.AdditionalId;

            // Remove QR from the traceId
            if (traceId.Contains("QR"))
            {
                // Drops the last two characters, the QR suffix appended by ProcessResponse. This
                // writes back to request.OriginalIds.AdditionalId, which the next statement reads.
                request.OriginalIds.AdditionalId = traceId.Remove(traceId.Length - 2);
            }
            // Trace ids are padded to 6 characters, so "1234" becomes "001234" and a missing id
            // becomes six spaces.
            uRequest.OriginalDocumentNumber = FixIdLength(request.OriginalIds?.AdditionalId, 6, ParamName.OriginalDocumentNumber).ToCharArray();

            var qrVoidRequest = uRequest.ConstructRequest();
            PluginLogger.Log(LoggingLevel.Debug, "Raw QR Void request: " + qrVoidRequest);
            uRequest.LogInfo();
            return qrVoidRequest.ToCharArray();
        }

        public static char[] CreateRefundRequest(RefundRequest request)
        {
            PluginLogger.Log(LoggingLevel.Debug, "RefundRequest: " + request.ToString());

            CheckIfAmountIsMissing(request.AmountBreakdown);

            var uRequest = CreateBaseRequest(request);
            uRequest.TransactionType = GetTransactionType(TransactionType.Refund).ToCharArray();
            uRequest.OriginalEFTTransactionId = FixIdLength(
                request.OriginalIds?.EFTTransactionId, 12, ParamName.OriginalEFTTransactionId)
                .ToCharArray();
            uRequest.OriginalTransactionDate = FormatDateFromUTC(
                request.OriginalIds?.TransactionDateTime).ToCharArray();

            var refundRequest = uRequest.ConstructRequest();
            PluginLogger.Log(LoggingLevel.Debug, "Raw refund request: " + refundRequest);
            uRequest.LogInfo();
            return refundRequest.ToCharArray();
        }

        public static char[] CreateVoidRequest(VoidRequest request)
        {
            PluginLogger.Log(LoggingLevel.Debug, "VoidRequest: " + request.ToString());

            var uRequest = CreateBaseRequest(request);
            uRequest.TransactionType = GetTransactionType(TransactionType.Void).ToCharArray();
            // Bank card voids use AdditionalId as it is, since no QR suffix is expected.
            uRequest.OriginalDocumentNumber = FixIdLength(request.OriginalIds?.AdditionalId, 6, ParamName.OriginalDocumentNumber).ToCharArray();

            var voidRequest = uRequest.ConstructRequest();
            PluginLogger.Log(LoggingLevel.Debug, "Raw void request: " + voidRequest);
            uRequest.LogInfo();
            return voidRequest.ToCharArray();
        }

        /// <summary>
        /// Reprint sends no amount or ids. The document number is six zeros instead of the default
        /// spaces, and ApplicationType stays bank card.
        /// </summary>
        public static char[] CreateReprintRequest()
        {
            var uRequest = new UnionRequest();
            uRequest.LRCcheck = CreateLRC();
            uRequest.TransactionType = RequestItems.UMSTransactionType.Reprint.ToCharArray();
            uRequest.OriginalDocumentNumber = "000000".ToCharArray();

            var reprintRequest = uRequest.ConstructRequest();
            PluginLogger.Log(LoggingLevel.Debug, "Raw reprint request: " + reprintRequest);
            uRequest.LogInfo();
            return reprintRequest.ToCharArray();
        }

        /// <summary>
        /// Use this to find original transaction when reprinting the paper
        /// The transaction is identified by its TransactionId, an AdditionalId containing QR marks a QR transaction
        /// </summary>
        public static char[] CreateGetTransactionRequest(TransactionIdentification ids)
        {
            var uRequest = new UnionRequest();
            uRequest.LRCcheck = CreateLRC();
            uRequest.TransactionType = RequestItems.UMSTransactionType.GetTransaction.ToCharArray();
            // Only the transaction id is set from ids; amount and original ids keep their padding.
            uRequest.TransactionId = FrontOfArray(ids.TransactionId, uRequest.TransactionId);
            // The == true comparison treats a null AdditionalId as a bank card lookup.
            if (ids.AdditionalId?.Contains("QR") == true)
            {
                PluginLogger.Log(LoggingLevel.Debug, "Getting a QR Transaction");
                uRequest.ApplicationType = RequestItems.ApplicationType.QRCode.ToCharArray();
            }
            else
            {
                PluginLogger.Log(LoggingLevel.Debug, "Getting a Bank Card Transaction");
                uRequest.ApplicationType = RequestItems.ApplicationType.BankCard.ToCharArray();
            }

            var reprintRequest = uRequest.ConstructRequest();
            PluginLogger.Log(LoggingLevel.Debug, "Raw reprint request: " + reprintRequest);
            uRequest.LogInfo();
            return reprintRequest.ToCharArray();
        }

        /// <summary>
        /// Bank card settlement sets only the LRC value and the settlement type code.
        /// </summary>
        public static char[] CreateZReportRequest()
        {
            var uRequest = new UnionRequest();
            uRequest.LRCcheck = CreateLRC();
            uRequest.TransactionType = RequestItems.UMSTransactionType.Settlement.ToCharArray();
            var ZReportRequest = uRequest.ConstructRequest();
            PluginLogger.Log(LoggingLevel.Debug, "Raw BankCard Z-report request: " + ZReportRequest);
            uRequest.LogInfo();
            return ZReportRequest.ToCharArray();
        }

        /// <summary>
        /// Same settlement request as CreateZReportRequest but with the QR ApplicationType.
        /// </summary>
        public static char[] CreateQRZReportRequest()
        {
            var uRequest = new UnionRequest();
            uRequest.LRCcheck = CreateLRC();
            uRequest.TransactionType = RequestItems.UMSTransactionType.Settlement.ToCharArray();
            uRequest.ApplicationType = RequestItems.ApplicationType.QRCode.ToCharArray();
            var ZReportRequest = uRequest.ConstructRequest();
            PluginLogger.Log(LoggingLevel.Debug, "Raw QR Z-report request: " + ZReportRequest);
            uRequest.LogInfo();
            return ZReportRequest.ToCharArray();
        }

        /// <summary>
        /// Fills the fields shared by all amount-bearing requests; a null AmountBreakdown is
        /// refused.
        /// </summary>
        private static UnionRequest CreateBaseRequest(BaseRequest payRequest)
        {
            var uRequest = new UnionRequest();

            if (payRequest.AmountBreakdown == null)
            {
                throw new EFTArgumentException(EFTException.EFTErrorCode.MissingRequestParam, ParamName.AmountBreakdown,
                    "AmountBreakdown can't be null");
            }

            // ValidateAmountBreakdown only logs warnings. Surcharge, cashback, tax and tip are
            // never encoded; only TotalAmount reaches the request.
            ValidateAmountBreakdown(payRequest.AmountBreakdown);
            uRequest.Amount = HandleAmount(payRequest.AmountBreakdown.TotalAmount, uRequest.Amount);
            uRequest.LRCcheck = CreateLRC();

            // TransactionId is left-justified over the 50-space default, and more than 50
            // characters throws.
            uRequest.TransactionId = FrontOfArray(payRequest.TransactionId, uRequest.TransactionId);

            return uRequest;
        }

        /// <summary>
        /// Each of the four extra amounts above zero produces one warning, and nothing is rejected.
        /// </summary>
        private static void ValidateAmountBreakdown(AmountBreakdown ab)
        {
            if (ab.SurchargeAmount > 0)
            {
                PluginLogger.Log(LoggingLevel.Warning, "Surcharge amount sent in, this is not sent to the terminal. " +
                    "Only TotalAmount is sent to the terminal.");
            }
            if (ab.CashbackAmount > 0)
            {
                PluginLogger.Log(LoggingLevel.Warning, "Cashback amount sent in, this is not sent to the terminal. " +
                    "Only TotalAmount is sent to the terminal.");
            }
            if (ab.TaxAmount > 0)
            {
                PluginLogger.Log(LoggingLevel.Warning, "Tax amount sent in, this is not sent to the terminal. " +
                    "Only TotalAmount is sent to the terminal.");
            }
            if (ab.TipAmount > 0)
            {
                PluginLogger.Log(LoggingLevel.Warning, "Tip amount sent in, this is not sent to the terminal. " +
                    "Only TotalAmount is sent to the terminal.");
            }
        }

        /// <summary>
        /// Maps the three domain transaction types the builders use to terminal codes. Any other
        /// type is logged and throws ParseError.
        /// </summary>
        private static string GetTransactionType(TransactionType type)
        {
            switch (type)
            {
                case TransactionType.Payment:
                    return RequestItems.UMSTransactionType.Payment;
                case TransactionType.Refund:
                    return RequestItems.UMSTransactionType.Refund;
                case TransactionType.Void:
                    return RequestItems.UMSTransactionType.Void;
                default:
                    PluginLogger.Log(LoggingLevel.Error, "Unable to convert the Transaction type " + type.ToString());
                    throw new EFTException(EFTException.EFTErrorCode.ParseError, "Could not parse the request");
            }
        }

        /// <summary>
        /// Accepts any text DateTime.Parse understands, converts it to local time and returns eight
        /// digits: the year, then month and day each padded to two digits. A null or unparseable
        /// value is logged and rethrown as ParseError.
        /// </summary>
        private static string FormatDateFromUTC(string date)
        {
            try
            {
                var dt = DateTime.Parse(date).ToLocalTime();
                return dt.Year.ToString() + dt.Month.ToString("00") + dt.Day.ToString("00");
            }
            catch (Exception e)
            {
                PluginLogger.Log(LoggingLevel.Error, "Unable to parse the date from client, value: " + date);
                throw new EFTException(EFTException.EFTErrorCode.ParseError, "Could not parse the request", e);
            }
        }

        /// <summary>
        /// Supplies the three characters for the LRCcheck slot from Helpers.GetRandomDigits(3),
        /// with one call per request built.
        /// </summary>
        private static char[] CreateLRC()
        {
            return Helpers.GetRandomDigits(3).ToCharArray();
        }

        /// <summary>
        /// Converts the total to minor units and right-justifies it into the 12-character Amount
        /// array, which is filled in place and returned.
        /// </summary>
        private static char[] HandleAmount(decimal amount, char[] array)
        {
            // Soft check for the amount, the terminal will return a response code if amount is too high
            AmountService.ValidateAmountExceedingUIntValue(ParamName.Amount, amount);

            // Terminal require that the settled amount must have 2 decimal places
            var minorUnits = (int)(amount * 100);

            // The int cast truncates, so 12.345 becomes 1234. BackOfArray then turns "1234" into
            // "000000001234" over the zero-filled default.
            return BackOfArray(minorUnits.ToString(), array);
        }

        /// <summary>
        /// Rejects a null breakdown with MissingRequestParam, then leaves the TotalAmount check to
        /// AmountService.ValidateIsMissing.
        /// </summary>
        private static void CheckIfAmountIsMissing(AmountBreakdown ab)
        {
            if (ab == null)
            {
                throw new EFTArgumentException(EFTException.EFTErrorCode.MissingRequestParam, ParamName.AmountBreakdown,
                    $"AmountBreakdown can't be null");
            }

            AmountService.ValidateIsMissing(ParamName.Amount, ab.TotalAmount);
        }

        /// <summary>
        /// Writes value into the last value.Length slots and leaves earlier slots as they were.
        /// With a 12-character array and "50", only slots 10 and 11 are written.
        /// </summary>
        private static char[] BackOfArray(string value, char[] array)
        {
            int j = array.Length - value.Length;
            foreach (char c in value)
            {
                array[j] = c;
                j++;
            }

            return array;
        }

        /// <summary>
        /// Copies the value to the front of the array,
        /// will throw exception if the value exceeds 50 characters
        /// </summary>
        private static char[] FrontOfArray(string value, char[] array)
        {
            if (value.Length > 50)
            {
                throw new EFTArgumentException(EFTException.EFTErrorCode.MissingRequestParam, ParamName.TransactionId,
                    $"TransactionId can not exceed {50} characters.");
            }

            // Characters past value.Length keep the array's existing padding, so "AB" over the
            // 50-space default yields AB followed by 48 spaces.
            for (int i = 0; i < value.Length; i++)
            {
                array[i] = value[i];
            }

            return array;
        }

        /// <summary>
        /// Normalises an optional id to exactly length characters. Longer ids are logged and throw,
        /// shorter ones get zeros prepended, and null or empty becomes all spaces.
        /// </summary>
        private static string FixIdLength(string id, int length, ParamName param)
        {
            if (!string.IsNullOrEmpty(id))
            {
                if (id.Length > length)
                {
                    PluginLogger.Log(LoggingLevel.Error, "ID " + param.ToString() + " is too long: " + id);
                    throw new EFTArgumentException(EFTException.EFTErrorCode.MissingRequestParam, param,
                        param.ToString() + " is too long, it needs to be " + length + " long");
                }

                // id must be length
                if (id.Length < length)
                {
                    PluginLogger.Log(LoggingLevel.Debug, "id is too short adding 0 in front");

                    while (id.Length < length)
                    {
                        id = id.Insert(0, "0");
                    }
                }
            }
            else
            {
                // A missing id becomes length spaces, the same blank padding UnionRequest uses as
                // the default for its id slots.
                id = string.Empty;

                while (id.Length < length)
                {
                    id = id.Insert(0, " ");
                }
            }
            return id;
        }
    }
}
