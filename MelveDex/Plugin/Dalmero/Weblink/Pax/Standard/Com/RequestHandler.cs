/*
 * Builds the RestSharp requests sent to the terminal's web service: pairing, starting a
 * transaction, cancelling, fetching a transaction, reports and status. Every URL is the configured
 * base URL joined directly to a path, with the terminal id as the tid query parameter, so the
 * stored base URL must end with a slash for the path to be well formed. All requests except
 * pairing carry a bearer token read from the key-value store. Transaction requests are validated
 * first and then get a JSON body whose shape depends on the request's runtime type, with amounts
 * multiplied by 100.
 */
using System;
using MelveDex.Domain.ExternalAccessoryManagement;
using RestSharp;
using MelveDex.Core;
using MelveDex.Domain;
using MelveDex.Domain.EFT;
using SettingType = MelveDex.Domain.ExternalAccessoryManagement.SettingType;

namespace MelveDex.Plugin.Dalmero.Weblink.Pax.Standard.Com
{
    internal class RequestHandler
    {
        /// <summary>
        /// Sends no Authorization header, since pairing is the call whose response supplies the
        /// auth token (see ResponseHandler.ProcessPairResponse).
        /// </summary>
        public static IRestRequest CreatePairRequest(string pairingCode, ISettingsService settingsService)
        {
            return new RestRequest(settingsService.GetValueString(SettingType.DalmeroUrl) + "pair?tid=" + settingsService.GetValueString(SettingType.TerminalId) +
                                    "&pairingCode=" + pairingCode, Method.GET, DataFormat.Json);
        }

        public static IRestRequest CreateTransactionRequest(BaseRequest request, ISettingsService settingsService, KeyValueStoreService keyValueStoreService)
        {
            // Concatenating the bool gives "True" or "False" in the query string.
            var restRequest = new RestRequest(settingsService.GetValueString(SettingType.DalmeroUrl) + "transaction?tid=" + settingsService.GetValueString(SettingType.TerminalId) +
                                    "&disablePrinting=" + settingsService.GetValueBool(SettingType.DisablePrinting), Method.POST, DataFormat.Json);
            // The token is stored under the name of the DalmeroAuthToken setting; if it is absent,
            // the "" default leaves the header as just "Bearer ".
            restRequest.AddHeader("Authorization", "Bearer " + keyValueStoreService.GetString(SettingType.DalmeroAuthToken.ToString(), ""));

            if (request is PurchaseRequest)
            {
                DataValidation.VerifyRequestData(request, settingsService);
                // AmountTrans is the total without tip and cashback, so the three parts add back
                // to the total: total 25.00, tip 3.00 and cashback 2.00 send AmountTrans 2000,
                // AmountGratuity 300 and AmountCashback 200.
                var requestObject = new
                {
                    TransType = "SALE",
                    AmountTrans = (request.AmountBreakdown.TotalAmount - (request.AmountBreakdown.TipAmount + request.AmountBreakdown.CashbackAmount))
                        * 100,
                    AmountGratuity = request.AmountBreakdown.TipAmount * 100,
                    AmountCashback = request.AmountBreakdown.CashbackAmount * 100,
                    Language = GetLanguage(settingsService),
                    Id = request.TransactionId,
                };

                restRequest.AddJsonBody(requestObject);
                // The anonymous object's ToString lists its property names and values; only the
                // sale body is logged.
                PluginLogger.Log(LoggingLevel.Info, "raw request: " + requestObject.ToString());
            }
            else if (request is RefundRequest)
            {
                DataValidation.VerifyRequestData(request, settingsService);

                // A refund sends the whole total, with no tip, cashback or language fields.
                var requestObject = new
                {
                    TransType = "REFUND",
                    AmountTrans = request.AmountBreakdown.TotalAmount * 100,
                    Id = request.TransactionId
                };

                restRequest.AddJsonBody(requestObject);
            }
            else
            {
                // Any request that is neither a PurchaseRequest nor a RefundRequest is sent as a
                // reversal whose body has only the type, with no id or amount.
                DataValidation.VerifyRequestData(request, settingsService);

                var requestObject = new
                {
                    TransType = "REVERSAL",
                };

                restRequest.AddJsonBody(requestObject);
            }

            return restRequest;
        }

        public static IRestRequest CreateCancelRequest(ISettingsService settingsService, KeyValueStoreService keyValueStoreService)
        {
            // Cancel is a DELETE on the transaction path, carrying only the terminal id and no
            // body.
            var restRequest = new RestRequest(settingsService.GetValueString(SettingType.DalmeroUrl) + "transaction?tid=" + settingsService.GetValueString(SettingType.TerminalId), Method.DELETE, DataFormat.Json);
            restRequest.AddHeader("Authorization", "Bearer " + keyValueStoreService.GetString(SettingType.DalmeroAuthToken.ToString(), ""));

            return restRequest;
        }

        /// <summary>
        /// The uti is the transaction identifier that
        /// ResponseHandler.ProcessTransactionResponse(IRestResponse) returns.
        /// </summary>
        public static IRestRequest CreateGetTransactionRequest(string uti, ISettingsService settingsService, KeyValueStoreService keyValueStoreService)
        {
            var restRequest = new RestRequest(settingsService.GetValueString(SettingType.DalmeroUrl) + "transaction?tid=" + settingsService.GetValueString(SettingType.TerminalId)
                + "&uti=" + uti, Method.GET, DataFormat.Json);
            restRequest.AddHeader("Authorization", "Bearer " + keyValueStoreService.GetString(SettingType.DalmeroAuthToken.ToString(), ""));

            return restRequest;
        }

        public static IRestRequest CreateReportRequest(ReceiptType reportType, ISettingsService settingsService, KeyValueStoreService keyValueStoreService)
        {
            // The report type is sent as its enum name; ResponseHandler compares the returned type
            // against ReceiptType.EOD.ToString().
            var restRequest = new RestRequest(settingsService.GetValueString(SettingType.DalmeroUrl) + "reports?tid=" + settingsService.GetValueString(SettingType.TerminalId)
                                    + "&disablePrinting=" + settingsService.GetValueBool(SettingType.DisablePrinting) + "&reportType=" + reportType.ToString(), Method.GET, DataFormat.Json);
            restRequest.AddHeader("Authorization", "Bearer " + keyValueStoreService.GetString(SettingType.DalmeroAuthToken.ToString(), ""));

            return restRequest;
        }

        public static IRestRequest CreateStatusRequest(ISettingsService settingsService, KeyValueStoreService keyValueStoreService)
        {
            var restRequest = new RestRequest(settingsService.GetValueString(SettingType.DalmeroUrl) + "status?tid=" + settingsService.GetValueString(SettingType.TerminalId), Method.GET, DataFormat.Json);
            restRequest.AddHeader("Authorization", "Bearer " + keyValueStoreService.GetString(SettingType.DalmeroAuthToken.ToString(), ""));

            return restRequest;
        }

        /// <summary>
        /// Matches the configured language against each known language's name or code and builds
        /// code_CODE, for example code "en" gives "en_EN"; the first match wins, and "is_IS" is
        /// returned when nothing matches.
        /// </summary>
        private static string GetLanguage(ISettingsService settingsService)
        {
            var pluginLanguage = settingsService.GetValueString(SettingType.Language);
            foreach (var language in LanguageService.GetLangList())
            {
                if (pluginLanguage == language.Name || pluginLanguage == language.Code)
                {
                    return language.Code + "_" + language.Code.ToUpper();
                }
            }

            return "is_IS";
        }
    }
}
