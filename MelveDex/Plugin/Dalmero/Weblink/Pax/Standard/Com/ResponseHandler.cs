/*
 * Interprets the terminal service's HTTP responses. ProcessStatusCode classifies a response by
 * status code: finished (true), still in progress on 206 (false, after publishing any new status
 * messages), or failed (throws EAException). The Process methods deserialize JSON into the model
 * types and turn any failure into an EFTException with UnableToReadResponse, logging the original
 * message first. Two pieces of static state are shared by all calls: statusList holds the status
 * descriptions already published, and ProgressUpdateEvent holds the handler from the most recent
 * ProcessStatusCode call.
 */
using System;
using System.Collections.Generic;
using MelveDex.Core;
using MelveDex.Domain;
using MelveDex.Domain.EFT;
using MelveDex.Domain.ExternalAccessoryManagement;
using Newtonsoft.Json;
using RestSharp;
using RestSharp.Serialization.Json;
using Dalmero.Weblink.PAX.Standard.Com.Model;
using Dalmero.Weblink.PAX.Standard.Com.Objects;
using EAErrorCode = MelveDex.Domain.ExternalAccessoryManagement.EAException.EAErrorCode;

namespace MelveDex.Plugin.Dalmero.Weblink.Pax.Standard.Com
{
    internal class ResponseHandler
    {
        /// <summary>
        /// Holds the status descriptions already published, so repeated 206 responses do not
        /// announce them again; it is cleared on 201 and on every error status, but not on 200.
        /// </summary>
        public static List<string> statusList = new List<string>();

        public static event EFTProgressUpdate ProgressUpdateEvent;

        public static void SetProgressUpdateEvent(EFTProgressUpdate ProgressUpdate)
        {
            // Assignment replaces any earlier handler rather than adding to it, so only the
            // delegate passed to the latest ProcessStatusCode call receives updates.
            ProgressUpdateEvent = ProgressUpdate;
            ProgressUpdate += PublishProgressUpdate;
        }

        public static void PublishProgressUpdate(string message)
        {
            // With no handler set, the message is dropped.
            if (ProgressUpdateEvent != null)
                ProgressUpdateEvent(message);
        }

        public static bool ProcessStatusCode(IRestResponse response, EFTProgressUpdate progressUpdate)
        {
            // Runs before the switch so that a 206 publishes through this call's handler.
            SetProgressUpdateEvent(progressUpdate);
            switch (response.StatusCode)
            {
                case System.Net.HttpStatusCode.OK:
                    PluginLogger.Log(LoggingLevel.Verbose, response.Content);
                    return true;
                case System.Net.HttpStatusCode.Created:
                    PluginLogger.Log(LoggingLevel.Verbose, response.Content);
                    statusList.Clear();
                    return true;
                // 206 means the terminal is still working; new status texts are published and
                // false tells the caller the result is not ready.
                case System.Net.HttpStatusCode.PartialContent:
                    DisplayStatusMessage(response);
                    return false;
                case System.Net.HttpStatusCode.BadRequest:
                    statusList.Clear();
                    PluginLogger.Log(LoggingLevel.Verbose, response.Content);
                    throw new EAException(EAErrorCode.InvalidRequest, "Could not parse the request");
                // 402 and 403 both mean the terminal must be paired again and map to the same
                // error.
                case System.Net.HttpStatusCode.PaymentRequired:
                    statusList.Clear();
                    PluginLogger.Log(LoggingLevel.Verbose, response.Content);
                    throw new EAException(EAErrorCode.AuthTokenMissing, "Terminal pairing is required");
                case System.Net.HttpStatusCode.Forbidden:
                    statusList.Clear();
                    PluginLogger.Log(LoggingLevel.Verbose, response.Content);
                    throw new EAException(EAErrorCode.AuthTokenMissing, "Terminal pairing is required");
                case System.Net.HttpStatusCode.RequestTimeout:
                    statusList.Clear();
                    PluginLogger.Log(LoggingLevel.Verbose, response.Content);
                    throw new EAException(EAErrorCode.RequestTimeout, "Connection to the terminal timed out");
                // Any other status, including a failed connection, reports RestSharp's
                // ErrorMessage.
                default:
                    statusList.Clear();
                    PluginLogger.Log(LoggingLevel.Verbose, response.Content);
                    throw new EAException(EAErrorCode.ErrorReadingResponse, response.ErrorMessage);
            }
        }

        /// <summary>
        /// Takes a raw JSON string rather than an IRestResponse, because DisplayStatusMessage
        /// passes one status fragment at a time.
        /// </summary>
        public static DalmeroStatusResponse ProcessStatusResponse(string response)
        {
            try
            {
                return JsonConvert.DeserializeObject<DalmeroStatusResponse>(response);
            }
            catch (Exception e)
            {
                PluginLogger.Log(LoggingLevel.Error, e.Message);
                throw new EFTException(EFTException.EFTErrorCode.UnableToReadResponse, "Could not parse the response from the terminal", e);
            }
        }

        public static string ProcessPairResponse(IRestResponse response)
        {
            try
            {
                var deserialize = new JsonDeserializer().Deserialize<DalmeroPairResponse>(response);
                // The caller must persist this token; RequestHandler reads it from the key-value
                // store under the DalmeroAuthToken name.
                return deserialize.AuthToken;
            }
            catch (Exception e)
            {
                PluginLogger.Log(LoggingLevel.Error, e.Message);
                throw new EFTException(EFTException.EFTErrorCode.UnableToReadResponse, "Could not parse the response from the terminal", e);
            }
        }

        public static string ProcessTransactionResponse(IRestResponse response)
        {
            try
            {
                var deserialize = new JsonDeserializer().Deserialize<DalmeroBaseResponse>(response);
                // Returns only the uti, which identifies the transaction in
                // CreateGetTransactionRequest.
                return deserialize.Uti;
            }
            catch (Exception e)
            {
                PluginLogger.Log(LoggingLevel.Error, e.Message);
                throw new EFTException(EFTException.EFTErrorCode.UnableToReadResponse, "Could not parse the response from the terminal", e);
            }
        }

        public static TransactionResponse ProcessTransactionResponse(IRestResponse response, BaseRequest request)
        {
            try
            {
                var dalmeroResponse = new JsonDeserializer().Deserialize<DalmeroBaseResponse>(response);
                var transactionResponse = new TransactionResponse();
                // An Approval code passes and an Error code throws; because the throw is inside
                // this try, the catch below wraps it again as UnableToReadResponse, with the
                // original as the inner exception. Other codes are only recorded in EftMessage.
                if (dalmeroResponse.ResponseCode != null)
                {
                    ProcessDalmeroResponseCode(dalmeroResponse);
                    transactionResponse.EftMessage = "DalmeroResponseCode: " + dalmeroResponse.ResponseCode;
                }

                transactionResponse.Ids.TransactionId = request.TransactionId;
                transactionResponse.Ids.EFTTransactionId = dalmeroResponse.Uti;
                transactionResponse.Ids.AdditionalId = dalmeroResponse.RetrievalReferenceNumber;
                transactionResponse.AmountBreakdown.CurrencyCode = CurrencyCodeService.Instance.GetCurrencyCode(dalmeroResponse.TransCurrencyCode);
                // Reverses the request's split: 2000 + (300 + 200) = 2500, divided by 100 gives a
                // total of 25.
                transactionResponse.AmountBreakdown.TotalAmount = (dalmeroResponse.AmountTrans + (dalmeroResponse.AmountGratuity + dalmeroResponse.AmountCashback)) / 100;
                transactionResponse.AmountBreakdown.CashbackAmount = dalmeroResponse.AmountCashback / 100;
                transactionResponse.AmountBreakdown.TipAmount = dalmeroResponse.AmountGratuity / 100;
                transactionResponse.CardDetails.CardIssuer = GetCardIssuer(dalmeroResponse.CardTypeExtra, dalmeroResponse.CardScheme);
                transactionResponse.CardDetails.CardExpiryDate = dalmeroResponse.CardExpiryDate;
                transactionResponse.CardDetails.CardNumber = dalmeroResponse.CardPan;
                transactionResponse.TransactionType = GetTransType(dalmeroResponse.TransType);
                transactionResponse.TenderType = GetTenderType(dalmeroResponse.CardType);
                transactionResponse.VerificationMethod = GetVerificationMethod(dalmeroResponse.CvmPinVerified, dalmeroResponse.CvmSigRequired, dalmeroResponse.CardType);

                // Receipts are set only when the terminal sends them; otherwise the properties
                // keep their default values.
                if (dalmeroResponse.MerchantReceipt != null)
                {
                    transactionResponse.MerchantReceipt = GetReceipt(dalmeroResponse.MerchantReceipt, ReceiptType.Merchant);
                    transactionResponse.MerchantReceipt.Mandatory = ReceiptService.CheckIfMandatoryToPrintCustomerReceipt(transactionResponse);
                }

                if (dalmeroResponse.CardholderReceipt != null)
                {
                    transactionResponse.CustomerReceipt = GetReceipt(dalmeroResponse.CardholderReceipt, ReceiptType.Customer);
                    transactionResponse.CustomerReceipt.Mandatory = ReceiptService.CheckIfMandatoryToPrintCustomerReceipt(transactionResponse);
                }

                // Approved takes precedence over cancelled. Every branch reports
                // ResultCode.Success, so only AuthorizationStatus distinguishes them, and Unknown
                // covers a response with neither flag set.
                if (dalmeroResponse.TransApproved)
                {
                    transactionResponse.ResultCode = ResultCode.Success;
                    transactionResponse.AuthorizationStatus = AuthorizationStatus.Authorized;
                }
                else if (dalmeroResponse.TransCancelled)
                {
                    transactionResponse.ResultCode = ResultCode.Success;
                    transactionResponse.AuthorizationStatus = AuthorizationStatus.Cancelled;
                }
                else
                {
                    transactionResponse.ResultCode = ResultCode.Success;
                    transactionResponse.AuthorizationStatus = AuthorizationStatus.Unknown;
                }

                return transactionResponse;
            }
            catch (Exception e)
            {
                PluginLogger.Log(LoggingLevel.Error, e.Message);
                throw new EFTException(EFTException.EFTErrorCode.UnableToReadResponse, "Could not parse the response from the terminal", e);
            }
        }

        public static ReportResponse ProcessReportResponse(IRestResponse response)
        {
            try
            {
                var dalmeroResponse = new JsonDeserializer().Deserialize<DalmeroReportResponse>(response);
                // The comparison is exact and case-sensitive; any other report type, including
                // null, produces a Report receipt.
                if (dalmeroResponse.ReportType == ReceiptType.EOD.ToString())
                {
                    return new ReportResponse()
                    {
                        Receipt = GetReceipt(dalmeroResponse.Receipt, ReceiptType.EOD),
                    };
                }

                // A null Receipt list makes GetReceipt throw, and the catch turns that into
                // UnableToReadResponse.
                return new ReportResponse()
                {
                    Receipt = GetReceipt(dalmeroResponse.Receipt, ReceiptType.Report)
                };
            }
            catch (Exception e)
            {
                PluginLogger.Log(LoggingLevel.Error, e.Message);
                throw new EFTException(EFTException.EFTErrorCode.UnableToReadResponse, "Could not parse the response from the terminal", e);
            }
        }

        /// <summary>
        /// Maps known numeric card type codes to issuer names; any other code, for example "600",
        /// falls back to the card scheme string as it stands.
        /// </summary>
        private static string GetCardIssuer(string cardTypeExtra, string cardSchema)
        {
            switch (cardTypeExtra)
            {
                case "240": return "VISA Electron";
                case "250": return "Maestro";
                case "400": return "VISA";
                case "500": return "Mastercard";
                case "530": return "Amex";
                default: return cardSchema;
            }
        }

        /// <summary>
        /// Only the Error code throws; every other code returns without effect.
        /// </summary>
        private static void ProcessDalmeroResponseCode(DalmeroBaseResponse dalmeroBaseResponse)
        {
            if (dalmeroBaseResponse.ResponseCode == DalmeroResponseCode.Approval)
            {
                return;
            }
            else if (dalmeroBaseResponse.ResponseCode == DalmeroResponseCode.Error)
            {
                throw new EFTException(EFTException.EFTErrorCode.GeneralError, "DalmeroResponseCode: " + dalmeroBaseResponse.ResponseCode);
            }
        }

        /// <summary>
        /// Sale and cashback both map to Purchase. Comparisons are ordinal and case-sensitive, so
        /// null or any unlisted string gives Unknown.
        /// </summary>
        private static TransactionType GetTransType(string transType)
        {
            if (transType == DalmeroTransactionType.Sale || transType == DalmeroTransactionType.Cashback)
            {
                return TransactionType.Purchase;
            }
            else if (transType == DalmeroTransactionType.Refund)
            {
                return TransactionType.Refund;
            }
            else if (transType == DalmeroTransactionType.Reversal)
            {
                return TransactionType.CancelTransaction;
            }

            return TransactionType.Unknown;
        }

        /// <summary>
        /// Only the exact string "MANUAL" gives CashOrCheck; every other value, null included,
        /// gives CreditCard.
        /// </summary>
        private static TenderType GetTenderType(string cardType)
        {
            if (cardType == "MANUAL")
            {
                return TenderType.CashOrCheck;
            }

            return TenderType.CreditCard;
        }

        /// <summary>
        /// Checked in priority order: a verified PIN wins over a required signature, and MANUAL
        /// applies only when neither is set.
        /// </summary>
        private static EFTVerificationMethod GetVerificationMethod(bool pinVerified, bool signatureRequired, string cardType)
        {
            if (pinVerified)
            {
                return EFTVerificationMethod.Pin;
            }
            else if (signatureRequired)
            {
                return EFTVerificationMethod.Signature;
            }
            else if (cardType == "MANUAL")
            {
                return EFTVerificationMethod.Unknown2;
            }

            return EFTVerificationMethod.None;
        }

        /// <summary>
        /// Each string becomes one receipt line in order, and the joined text is logged for
        /// tracing.
        /// </summary>
        private static Receipt GetReceipt(List<string> dalmeroReceipt, ReceiptType type)
        {
            var receipt = new Receipt(type);
            var receiptString = "";

            foreach (string r in dalmeroReceipt)
            {
                receipt.Lines.Add(new ReceiptLine() { Line = r });
                receiptString += r + "\n";
            }

            PluginLogger.Log(LoggingLevel.Verbose, "Receipt:\n" + receiptString);
            return receipt;
        }

        /// <summary>
        /// Statuses is a string holding a JSON array of objects. All square brackets are removed
        /// and the text is split on "},", which strips the closing brace from every element except
        /// the last. For example [{"a":1},{"a":2}] becomes the fragments {"a":1 and {"a":2}, and
        /// the missing brace is added back below.
        /// </summary>
        private static void DisplayStatusMessage(IRestResponse response)
        {
            // This method has no try block, so deserialization errors here and in
            // ProcessStatusResponse propagate out of ProcessStatusCode.
            var deserialize = new JsonDeserializer().Deserialize<DalmeroBaseResponse>(response);
            var rawStatusList = deserialize.Statuses.Replace("[", string.Empty).Replace("]", string.Empty);
            var splitter = "},";
            var statusListWithoutSquareBrackets = rawStatusList.Split(new string[] { splitter }, StringSplitOptions.RemoveEmptyEntries);

            // If the terminal reports no more statuses than have already been published, nothing
            // is parsed.
            if (statusListWithoutSquareBrackets.Length > statusList.Count)
            {
                foreach (var status in statusListWithoutSquareBrackets)
                {
                    string statusJson;
                    if (!status.Contains("}"))
                    {
                        statusJson = status + "}";
                    }
                    else
                    {
                        statusJson = status;
                    }

                    var statusResponse = ProcessStatusResponse(statusJson);

                    // Only descriptions not seen before are logged, recorded and published, in the
                    // order the terminal listed them.
                    if (!statusList.Contains(statusResponse.StatusDescription))
                    {
                        PluginLogger.Log(LoggingLevel.Info, statusJson);
                        statusList.Add(statusResponse.StatusDescription);
                        PublishProgressUpdate(statusResponse.StatusDescription);
                    }
                }
            }
        }
    }
}
