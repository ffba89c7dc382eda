/*
 * Sends JSON requests to the terminal endpoint and turns the terminal's response codes into typed
 * exceptions. ProcessRequestAsync POSTs a prepared request to the URL held in the
 * MonerisHostIpPort setting and returns the raw reply text. GetReceiptAsync fetches a receipt URL
 * the same way. Both turn any failure into an EAException with ConnectionFailure. ValidateReponse
 * judges a parsed ValidateResponse. ThrowTransactionException and ThrowValidationException map a
 * code to an EFTException or EAException and never return normally.
 */
using MelveDex.Domain;
using MelveDex.Domain.EFT;
using MelveDex.Domain.ExternalAccessoryManagement;
using MelveDex.Plugin.Moneris.Standard.Model.Response;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace MelveDex.Plugin.Moneris.Standard.Dal
{
    internal class MonerisDAL
    {
        /// <summary>
        /// Logs the request with its ApiToken value masked and posts it as the body, using the
        /// MonerisTimeout setting in milliseconds as the timeout. The reply is logged unmasked
        /// before it is returned.
        /// </summary>
        public async Task<string> ProcessRequestAsync(ISettingsService settingsService, string request)
        {
            PluginLogger.Log(LoggingLevel.Debug, $"Moneris POST request: \r\n {MaskApiToken(request)}");

            try
            {
                // ServicePointManager is static, so these two lines change Expect100Continue and
                // restrict the protocol to TLS 1.2 for every HttpWebRequest in the process.
                ServicePointManager.Expect100Continue = true;
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                string responseString;
                HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(settingsService.GetValueString(SettingType.MonerisHostIpPort));
                httpWebRequest.Method = "POST";
                httpWebRequest.ContentType = "application/json";
                httpWebRequest.Timeout = settingsService.GetValueInt(SettingType.MonerisTimeout);

                // The body must be fully written and the stream closed before GetResponse, which
                // sends the request and blocks this thread until a reply arrives or the timeout
                // expires.
                using (var streamWriter = new StreamWriter(httpWebRequest.GetRequestStream()))
                {
                    streamWriter.Write(request);
                    streamWriter.Flush();
                    streamWriter.Close();
                }

                using (var httpResponse = (HttpWebResponse)httpWebRequest.GetResponse())
                {
                    // The reply is decoded as ASCII, so any byte above 0x7F comes out as '?'.
                    using (var streamReader = new StreamReader(httpResponse.GetResponseStream(), Encoding.ASCII))
                    {
                        responseString = await streamReader.ReadToEndAsync();
                    }

                    // A non-OK status is logged with its description. The exception thrown here is
                    // itself caught by the handler below and wrapped again.
                    if (httpResponse.StatusCode != HttpStatusCode.OK)
                    {
                        PluginLogger.Log(LoggingLevel.Error, "ProcessRequest error: " + httpResponse.StatusDescription);
                        throw new EAException(EAException.EAErrorCode.ConnectionFailure, "Could not communicate with the terminal");
                    }
                }
                PluginLogger.Log(LoggingLevel.Debug, $"Moneris POST response: \r\n {responseString}");
                return responseString;
            }
            catch (System.Exception excp)
            {
                // Every failure lands here, whether from WebRequest.Create, the network, a timeout
                // or the status check. It is logged by message and rethrown as a ConnectionFailure
                // EAException with the original as inner exception.
                PluginLogger.Log(LoggingLevel.Error, "ProcessRequest error: " + excp.Message);
                throw new EAException(EAException.EAErrorCode.ConnectionFailure, "Could not communicate with the terminal", excp);
            }
        }

        /// <summary>
        /// Fetches a receipt with a GET on the given URL and decodes it as UTF-8, unlike
        /// ProcessRequestAsync. Nothing is logged on success.
        /// </summary>
        public async Task<string> GetReceiptAsync(ISettingsService settingsService, string receiptUrl)
        {
            try
            {
                ServicePointManager.Expect100Continue = true;
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                string responseString;
                HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(receiptUrl);
                httpWebRequest.Method = "GET";
                httpWebRequest.Timeout = settingsService.GetValueInt(SettingType.MonerisTimeout);

                using (var httpResponse = (HttpWebResponse)await httpWebRequest.GetResponseAsync())
                {

                    using (var streamReader = new StreamReader(httpResponse.GetResponseStream(), Encoding.UTF8))
                    {
                        responseString = await streamReader.ReadToEndAsync();
                    }

                    if (httpResponse.StatusCode != HttpStatusCode.OK)
                    {
                        PluginLogger.Log(LoggingLevel.Error, "GetReceiptAsync error: " + httpResponse.StatusDescription);
                        throw new EAException(EAException.EAErrorCode.ConnectionFailure, "Could not communicate with the terminal");
                    }
                }

                return responseString;
            }
            catch (System.Exception excp)
            {
                PluginLogger.Log(LoggingLevel.Error, "GetReceiptAsync error: " + excp.Message);
                throw new EAException(EAException.EAErrorCode.ConnectionFailure, "Could not communicate with the terminal", excp);
            }
        }

        /// <summary>
        /// Every branch throws, so a call never returns normally. Most codes give an EFTException,
        /// but 160, 903 and 906 give an EAException, so callers must catch both types. An unknown
        /// or null code falls to the default EFTException Unknown. Example: "613" shares the "151"
        /// branch and yields UnsupportedOperation.
        /// </summary>
        public void ThrowTransactionException(string errorCode)
        {
            PluginLogger.Log(LoggingLevel.Error, "Response code: " + errorCode);

            switch (errorCode)
            {
                case "101":
                    throw new EFTException(EFTException.EFTErrorCode.InvalidData, "Invalid transaction request parameter such as Amount.");

                case "103":
                    throw new EFTException(EFTException.EFTErrorCode.InvalidData, "Invalid entry method.");

                case "150":
                    throw new EFTException(EFTException.EFTErrorCode.UnsupportedOperation, "Transaction not allowed.");

                case "151":
                case "613":
                    throw new EFTException(EFTException.EFTErrorCode.UnsupportedOperation, "Card Type not supported.");

                case "152":
                    throw new EFTException(EFTException.EFTErrorCode.InvalidData, "Refund Limit exceeded: Transaction not allowed.");

                case "160":
                    throw new EAException(EAException.EAErrorCode.ConnectionFailure, "Transaction Not Allowed: Re-initialization required.");

                case "190":
                    throw new EFTException(EFTException.EFTErrorCode.UnsupportedOperation, "A card swiped at the ECR and included in the ECR request had a service code of either “2xx” or “6xx”.");

                case "400":
                    throw new EFTException(EFTException.EFTErrorCode.Timeout, "Transaction timed out while waiting");

                case "401":
                    throw new EFTException(EFTException.EFTErrorCode.Unknown, "The CANCEL key was pressed in response to a cardholder prompt on the terminal.");

                case "450":
                    throw new EFTException(EFTException.EFTErrorCode.TerminalError, "One or more master keys have been corrupted.");

                case "607":
                    throw new EFTException(EFTException.EFTErrorCode.CardError, "EMV card removed prior to completion of the transaction.");

                case "608":
                    throw new EFTException(EFTException.EFTErrorCode.UnsupportedOperation, "Process declined by card");

                // 903 and 906 are handled in ThrowValidationException as well, where 903 becomes
                // SynchronisationFailure instead of Timeout. Which method is called therefore
                // decides the error code for the same number.
                case "903":
                case "906":
                    throw new EAException(EAException.EAErrorCode.Timeout, "Connection to the terminal timed out.");

                default:
                    throw new EFTException(EFTException.EFTErrorCode.Unknown, "Unexpected error occurred");

            }
        }

        /// <summary>
        /// The message is only logged; the thrown exceptions carry fixed text. Codes 900 to 908
        /// give EAException, except 901 and 902, which give InvalidData EFTExceptions. Any other
        /// code gives an EFTException Unknown, whereas 900 gives an EAException Unknown.
        /// </summary>
        public void ThrowValidationException(string responseCode, string message)
        {
            var logMessage = "Response Code " + responseCode + ": " + message;
            PluginLogger.Log(LoggingLevel.Error, logMessage);

            switch (responseCode)
            {

                case "900":
                    throw new EAException(EAException.EAErrorCode.Unknown, "Unexpected error occurred");

                case "901":
                    throw new EFTException(EFTException.EFTErrorCode.InvalidData, "Could not parse the request");

                case "902":
                    throw new EFTException(EFTException.EFTErrorCode.InvalidData, "Invalid request value");

                case "903":
                    throw new EAException(EAException.EAErrorCode.SynchronisationFailure, "Could not establish connection with the terminal");

                case "904":
                    throw new EAException(EAException.EAErrorCode.TerminalBusy, "Terminal is busy");

                case "905":
                    throw new EAException(EAException.EAErrorCode.Config, "Invalid postback URL in settings");

                case "906":
                    throw new EAException(EAException.EAErrorCode.Timeout, "Connection to the terminal timed out");

                case "907":
                    throw new EAException(EAException.EAErrorCode.ConnectionLost, "Connection to the terminal was interrupted");

                case "908":
                    throw new EAException(EAException.EAErrorCode.NoConnection, "Could not connect to cloud service");

                default:
                    throw new EFTException(EFTException.EFTErrorCode.Unknown, "Unexpected error occurred");

            }
        }

        public bool ValidateReponse(ValidateResponse validateResponse)
        {
            // Both conditions must hold. Error must not equal exactly "true", so "True", empty and
            // null all pass. ResponseCode must be exactly "001". Example: Error "false" with
            // ResponseCode "001" returns true, while ResponseCode "1" returns false.
            if (validateResponse.Receipt.Error != "true" && validateResponse.Receipt.ResponseCode == "001") { return true; }
            return false;
        }

        private static string MaskApiToken(string request)
        {
            // The regex captures the key "ApiToken" (any case), the colon with optional spaces,
            // and the opening quote. It then replaces everything up to the next quote with ***.
            // Example: {"ApiToken":"abc123","A":1} becomes {"ApiToken":"***","A":1}. A null
            // request stays null.
            return request == null ? null : Regex.Replace(request, "(\"ApiToken\"\\s*:\\s*\")[^\"]*", "$1***", RegexOptions.IgnoreCase);
        }
    }
}
