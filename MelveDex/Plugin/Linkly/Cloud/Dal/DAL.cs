/*
 * Sends the plugin's JSON requests to the Linkly Cloud endpoints over two HttpClient instances and
 * returns the raw response text. One client handles pairing and token calls. The other handles
 * transaction, status, reprint and settlement calls for a session, each carrying a bearer token.
 * Every call logs its request and response after MaskSensitiveData hides credential fields, and
 * turns failures into EAException or EFTException. A transaction that gets a timeout-like status
 * enters a recovery loop that polls the status endpoint. The fields httpStatusCode and
 * httpStatusMessage carry the last failed poll's result into the loop's final error.
 */
using MelveDex.Core;
using MelveDex.Domain;
using MelveDex.Domain.EFT;
using MelveDex.Domain.ExternalAccessoryManagement;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

namespace MelveDex.Plugin.Linkly.Cloud.Dal
{
    /// <summary>
    /// Linkly Cloud external accessory DAL
    /// </summary>
    internal class DAL
    {
        /// <summary>
        /// Read on every request to build endpoint URIs. It comes from GetSettingsService, while
        /// the constructor reads the initial base addresses through eaManagement.settingsService.
        /// </summary>
        private readonly SettingsService settingsService;
        
        /// <summary>
        /// Written only by ProcessTransactionStatusRequestAsync when throwException is false. Read
        /// by the recovery loop in ProcessTransactionRequestAsync to build its final error text.
        /// </summary>
        private string httpStatusCode;
        /// <summary>
        /// Holds the status name after a failed poll, or the exception message when the poll itself
        /// threw. In the thrown case httpStatusCode keeps whatever it held before.
        /// </summary>
        private string httpStatusMessage;
        private HttpClient authClientProperty; 
        private HttpClient apiClientProperty;
        private KeyValueStoreService keyValueStore;

        /// <summary>
        /// The getter only warns when the configured authentication URL no longer matches the
        /// client's BaseAddress. It keeps returning the client made in the constructor and never
        /// replaces it.
        /// </summary>
        private HttpClient authClient {
            get { 
                // Uri equality compares the parsed address, not the object reference. A new Uri is
                // built from the current setting on every access.
                if (authClientProperty.BaseAddress != new Uri(settingsService.GetValueString(SettingType.AuthenticationUrl)))
                {
                    PluginLogger.Log(LoggingLevel.Warn, "Authentication endpoint change deteceted, pairing is required to apply changes.");
                }

                return authClientProperty;
            }
            set {
                authClientProperty = value;
            
            } 
        }
        
        /// <summary>
        /// Same check as authClient, but against the ApiUrl setting. It warns and still returns the
        /// original client.
        /// </summary>
        private HttpClient apiClient {
            get {
                if (apiClientProperty.BaseAddress != new Uri(settingsService.GetValueString(SettingType.ApiUrl)))
                {
                    PluginLogger.Log(LoggingLevel.Warn, "Transaction endpoint change deteceted, pairing is required to apply changes.");
                }
                
                return apiClientProperty;
            }
            set {
                apiClientProperty = value;
            }
        }
        /// <summary>
        /// Initialise the DAL object
        /// </summary>
        /// <param name="eaManagement">external accessory management</param>
        public DAL(EAManagement eaManagement)
        {
            // A null eaManagement cannot supply settings or the key-value store, so construction
            // logs and throws instead of leaving the clients unset.
            if (eaManagement != null)
            {
                // BaseAddress is fixed here from the settings current at construction. The
                // property getters later compare against it to detect a changed setting.
                this.authClient = new HttpClient { BaseAddress = new Uri(eaManagement.settingsService.GetValueString(SettingType.AuthenticationUrl)) }; 
                this.apiClient = new HttpClient { BaseAddress = new Uri(eaManagement.settingsService.GetValueString(SettingType.ApiUrl)) };
                this.settingsService = (SettingsService)eaManagement.GetSettingsService();
                // Used only to blank the stored connection token after a 401 from the transaction
                // endpoint.
                this.keyValueStore = eaManagement.keyValueStoreService;
                return;
            }
            PluginLogger.Log(LoggingLevel.Error, "Unknown EA management");
            throw new EAException(EAException.EAErrorCode.Internal, "Unknown EA management");
        }

        /// <summary>
        /// Process pair request with Linkly
        /// </summary>
        /// <param name="request">Pair request</param>
        /// <returns>Linkly API response</returns>
        public async Task<string> ProcessPairRequestAsync(string request)
        {
            PluginLogger.Log(LoggingLevel.Verbose, "ProcessPairRequestAsync()");
            // Masking works on a parsed copy, so the body posted below is still the unmasked
            // request.
            PluginLogger.Log(LoggingLevel.Info, string.Format("POST request: \r\n {0}", MaskSensitiveData(request)));

            try
            {
                // Accept headers live on a client shared by both auth calls, so they are cleared
                // before adding JSON to keep the header from repeating.
                this.authClient.DefaultRequestHeaders.Accept.Clear();
                this.authClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                HttpContent contentPair = new StringContent(request, Encoding.UTF8, "application/json");

                var requestUri = new Uri(new Uri(this.settingsService.GetValueString(SettingType.AuthenticationUrl)), "pairing/cloudpos");

                HttpResponseMessage response = await this.authClient.PostAsync(requestUri, contentPair);

                string responseJson;

                if (response != null && response.IsSuccessStatusCode)
                {
                    responseJson = await response.Content.ReadAsStringAsync();
                } else
                {
                    PluginLogger.Log(LoggingLevel.Error, string.Format("Pair error ReasonPhrase: {0}", response.ReasonPhrase));
                    throw new EAException(EAException.EAErrorCode.Pair, "Could not pair with the terminal: " + response.ReasonPhrase);
                }

                PluginLogger.Log(LoggingLevel.Info, string.Format("POST response: \r\n {0}", MaskSensitiveData(responseJson)));

                return responseJson;
            }
            catch (EngineException)
            {
                // EngineException instances, including any raised in the try body if they derive
                // from it, leave unchanged instead of being wrapped again by the catches below.
                throw;
            }
            catch (HttpRequestException endpointEx)
            {
                PluginLogger.Log(LoggingLevel.Info, string.Format("ProcessPairRequestAsync exception: {0}", endpointEx));
                // Transport failures such as DNS or connection errors map to the Pair error code.
                // Anything else unexpected maps to Unknown below.
                throw new EAException(EAException.EAErrorCode.Pair, "Could not pair with the terminal", endpointEx);
            }
            catch (Exception ex)
            {
                PluginLogger.Log(LoggingLevel.Info, string.Format("ProcessPairRequestAsync exception: {0}", ex));
                throw new EAException(EAException.EAErrorCode.Unknown, "Could not pair with the terminal", ex);
            }
        }

        /// <summary>
        /// Process token request with Linkly
        /// </summary>
        /// <param name="request">Token request</param>
        /// <returns>Linkly API response</returns>
        public async Task<string> ProcessTokenRequestAsync(string request)
        {
            PluginLogger.Log(LoggingLevel.Verbose, "ProcessTokenRequestAsync()");
            PluginLogger.Log(LoggingLevel.Info, string.Format("POST request: \r\n {0}", MaskSensitiveData(request)));

            try
            {
                this.authClient.DefaultRequestHeaders.Accept.Clear();
                this.authClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                HttpContent contentToken = new StringContent(request, Encoding.UTF8, "application/json");

                // Resolved against the authentication URL the same way as the pairing path, so the
                // trailing-slash rule applies here too.
                var requestUri = new Uri(new Uri(this.settingsService.GetValueString(SettingType.AuthenticationUrl)), "tokens/cloudpos");

                HttpResponseMessage response = await this.authClient.PostAsync(requestUri, contentToken);

                string responseJson;

                if (response != null && response.IsSuccessStatusCode)
                {
                    responseJson = await response.Content.ReadAsStringAsync();
                } else
                {
                    PluginLogger.Log(LoggingLevel.Error, string.Format("ProcessTokenRequestAsync error ReasonPhrase: {0}", response.ReasonPhrase));
                    // An HTTP error status here raises EFTException with the Message code, while a
                    // transport failure below raises EAException with the Token code.
                    throw new EFTException(EFTException.EFTErrorCode.Message, "Could not get token: " + response.ReasonPhrase);
                }

                PluginLogger.Log(LoggingLevel.Info, string.Format("POST response: \r\n {0}", MaskSensitiveData(responseJson)));

                return responseJson;
            }
            catch (EngineException)
            {
                throw;
            }
            catch (HttpRequestException endpointEx)
            {
                PluginLogger.Log(LoggingLevel.Info, string.Format("ProcessTokenRequestAsync exception: {0}", endpointEx));
                throw new EAException(EAException.EAErrorCode.Token, "Could not get token", endpointEx);
            }
            catch (Exception ex)
            {
                PluginLogger.Log(LoggingLevel.Info, string.Format("ProcessTokenRequestAsync exception: {0}", ex));
                throw new EFTException(EFTException.EFTErrorCode.Unknown, "Could not get token", ex);
            }
        }

        /// <summary>
        /// Process transaction request with Linkly
        /// </summary>
        /// <param name="request">Transaction request</param>
        /// <param name="sessionId">Linkly session ID</param>
        /// <param name="token">Authentication token for this request</param>
        /// <returns>Linkly API response</returns>
        public async Task<string> ProcessTransactionRequestAsync(string request, string sessionId, string token)
        {
            PluginLogger.Log(LoggingLevel.Verbose, "ProcessTransactionRequestAsync()");
            PluginLogger.Log(LoggingLevel.Info, string.Format("POST request: \r\n {0}", MaskSensitiveData(request)));

            try 
            {
                apiClient.DefaultRequestHeaders.Accept.Clear();
                apiClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                // Authorization is set on the shared apiClient, so each call overwrites the token
                // left by the previous call.
                apiClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
                HttpContent content = new StringContent(request, Encoding.UTF8, "application/json");

                var requestUri = this.settingsService.GetValueString(SettingType.ApiUrl) + "sessions/" + sessionId + "/transaction";
                HttpResponseMessage response = await apiClient.PostAsync(requestUri, content);

                var responseJson = string.Empty;
                if (response != null && response.IsSuccessStatusCode)
                {
                    responseJson = await response.Content.ReadAsStringAsync();
                }
                else if (EnterRecoveryMode((int)response.StatusCode))
                {
                    // Reached for 408 and 5xx statuses, as decided by EnterRecoveryMode. The loop
                    // asks the status endpoint for the outcome instead of failing at once.
                    PluginLogger.Log(LoggingLevel.Info, string.Format("Recovery mode started: \r\n {0}", DateTime.Now.ToString()));

                    // The deadline is checked only before each wait. The last wait and poll can
                    // therefore finish after the 180 seconds have passed.
                    var endTime = DateTime.Now.AddSeconds(180);
                    var delayInSecond = 0;

                    // Exits on the first non-empty status body or once the deadline has passed.
                    // Waits run 0, 1000, 2000, 4000 ms and so on, so about 127 seconds of waiting
                    // have passed before the 128-second wait starts.
                    while (string.IsNullOrEmpty(responseJson) && DateTime.Now < endTime)
                    {
                        //wait
                        await Task.Delay(delayInSecond);

                        // The wait is updated after sleeping, so the first poll runs immediately
                        // and the doubling starts from one second on the next pass.
                        if (delayInSecond == 0)
                        {
                            delayInSecond = 1000;
                        } else
                        {
                            delayInSecond = delayInSecond * 2; 
                        }
                        
                        // Passing false makes a failed poll return an empty string and record its
                        // status in the shared fields, instead of throwing out of the loop.
                        responseJson = await ProcessTransactionStatusRequestAsync(sessionId, token, false);
                    }

                    //if recovery mode was unsuccessful, raise an error
                    if (string.IsNullOrEmpty(responseJson))
                    {
                        // Reports the last failed poll's status, or its exception message, not the
                        // original transaction response.
                        PluginLogger.Log(LoggingLevel.Error, this.httpStatusCode + " " + this.httpStatusMessage);
                        throw new EFTException(EFTException.EFTErrorCode.Unknown, this.httpStatusCode + " " + this.httpStatusMessage);
                    }
                }
                else
                {
                    // A 401 is not a recovery status, so it lands in this branch.
                    if (response.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        PluginLogger.Log(LoggingLevel.Info, "Unauthorized token");
                        // Blanks the saved connection token so the stored value can no longer be
                        // used.
                        keyValueStore.AddOrUpdateString(SettingType.ConnectionToken.ToString(), string.Empty);

                        // The literal "401" is returned in place of a JSON body. Callers must
                        // check for it before parsing.
                        return "401";
                    }

                    PluginLogger.Log(LoggingLevel.Error, string.Format("Failed while processing transaction request: {0}", ((int)response.StatusCode) + response.StatusCode.ToString()));
                    // Any other failure, such as 400 or 404, fails at once. The message joins the
                    // code and name with no separator, e.g. "404NotFound".
                    throw new EFTException(EFTException.EFTErrorCode.TERMINAL_ERROR, string.Format("Failed while processing transaction request: {0}", ((int)response.StatusCode) + response.StatusCode.ToString()));
                }

                PluginLogger.Log(LoggingLevel.Info, string.Format("POST response: \r\n {0}", MaskSensitiveData(responseJson)));

                return responseJson;
            }
            catch (EngineException)
            {
                throw;
            }
            catch (HttpRequestException endpointEx)
            {
                PluginLogger.Log(LoggingLevel.Info, string.Format("ProcessTokenRequestAsync exception: {0}", endpointEx));
                throw new EAException(EAException.EAErrorCode.Token, "Failed while processing transaction request", endpointEx);
            }
            catch (Exception ex)
            {
                PluginLogger.Log(LoggingLevel.Info, string.Format("ProcessTokenRequestAsync exception: {0}", ex));
                throw new EFTException(EFTException.EFTErrorCode.Unknown, "Failed while processing transaction request", ex);
            }
        }

        /// <summary>
        /// Query for the latest transaction status
        /// </summary>
        /// <param name="sessionId">Linkly session ID</param>
        /// <param name="token">Authentication token for this request</param>
        /// <param name="throwException">True if we want to throw an exception on an unsuccessful status code</param>
        /// <returns>Latest transaction status</returns>
        public async Task<string> ProcessTransactionStatusRequestAsync(string sessionId, string token, bool throwException)
        {
            PluginLogger.Log(LoggingLevel.Verbose, "ProcessTransactionStatusRequestAsync()");
            // Only the session ID is logged, because a GET has no body to mask.
            PluginLogger.Log(LoggingLevel.Info, string.Format("GET request: \r\n{0}", sessionId));

            try
            {
                apiClient.DefaultRequestHeaders.Accept.Clear();
                apiClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                apiClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
                HttpContent content = new StringContent("", Encoding.UTF8, "application/json");

                var requestUri = this.settingsService.GetValueString(SettingType.ApiUrl) + "sessions/" + sessionId + "/transaction";
                // Same path as the transaction POST, queried with GET to read the latest outcome
                // for the session.
                HttpResponseMessage response = await apiClient.GetAsync(requestUri);

                var responseJson = string.Empty;
                if (response != null && response.IsSuccessStatusCode)
                {
                    responseJson = await response.Content.ReadAsStringAsync();
                }
                else if (!throwException)
                {
                    // Stored for the recovery loop in ProcessTransactionRequestAsync. An empty
                    // string signals "no result yet" to that loop.
                    this.httpStatusCode = ((int)response.StatusCode).ToString();
                    this.httpStatusMessage = response.StatusCode.ToString();
                    responseJson = string.Empty;
                }
                else
                {
                    PluginLogger.Log(LoggingLevel.Error, string.Format("ProcessTransactionStatusRequestAsync exception: {0}", ((int)response.StatusCode).ToString() + " " + response.StatusCode.ToString()));
                    throw new EFTException(EFTException.EFTErrorCode.Unknown, string.Format("Failed while processing transaction status: {0}", ((int)response.StatusCode).ToString() + " " + response.StatusCode.ToString()));
                }

                PluginLogger.Log(LoggingLevel.Info, string.Format("GET response: \r\n {0}", MaskSensitiveData(responseJson)));

                return responseJson;
            }
            catch (EngineException)
            {
                throw;
            }
            catch (Exception ex)
            {
                PluginLogger.Log(LoggingLevel.Error, string.Format("ProcessTransactionStatusRequestAsync exception: {0}", ex));
                // With throwException false, transport or parsing errors also produce an empty
                // result, so the recovery loop keeps polling until its deadline.
                if (!throwException)
                {
                    this.httpStatusMessage = ex.Message;
                    return string.Empty;
                }
                throw new EFTException(EFTException.EFTErrorCode.Unknown, "Failed while processing transaction status", ex);
            }
        }

        /// <summary>
        /// Process reprint request with Linkly
        /// </summary>
        /// <param name="request">Reprint request</param>
        /// <param name="sessionId">Linkly session ID</param>
        /// <param name="token">Authentication token for this request</param>
        /// <returns>Linkly API response</returns>
        public async Task<string> ProcessReprintRequestAsync(string request, string sessionId, string token)
        {
            PluginLogger.Log(LoggingLevel.Verbose, "ProcessReprintRequestAsync()");
            PluginLogger.Log(LoggingLevel.Info, string.Format("POST request: \r\n {0}", MaskSensitiveData(request)));

            try
            {
                apiClient.DefaultRequestHeaders.Accept.Clear();
                apiClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                apiClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
                HttpContent content = new StringContent(request, Encoding.UTF8, "application/json");

                // Same concatenation rule as the transaction path: ApiUrl must end with "/".
                var requestUri = this.settingsService.GetValueString(SettingType.ApiUrl) + "sessions/" + sessionId + "/reprintreceipt";
                HttpResponseMessage response = await apiClient.PostAsync(requestUri, content);

                string responseJson;

                if (response != null && response.IsSuccessStatusCode)
                {
                    responseJson = await response.Content.ReadAsStringAsync();
                }
                else
                {
                    PluginLogger.Log(LoggingLevel.Error, "Failed when processing reprint request: " + response.ReasonPhrase);
                    // Reprint failures use ReasonPhrase and the FailReprint code, unlike the
                    // status-code text used by settlement.
                    throw new EAException(EAException.EAErrorCode.FailReprint, "Failed when processing reprint request: " + response.ReasonPhrase);
                }

                PluginLogger.Log(LoggingLevel.Info, string.Format("POST response: \r\n {0}", MaskSensitiveData(responseJson)));

                return responseJson;
            }
            catch (EngineException)
            {
                throw;
            }
            catch (Exception ex)
            {
                PluginLogger.Log(LoggingLevel.Error, string.Format("ProcessReprintRequestAsync exception: {0}", ex));
                throw new EAException(EAException.EAErrorCode.Unknown, "Failed when processing reprint request", ex);
            }
        }

        /// <summary>
        /// Process settlement request with Linkly
        /// </summary>
        /// <param name="request">Settlement request</param>
        /// <param name="sessionId">Linkly session ID</param>
        /// <param name="token">Authentication token for this request</param>
        /// <returns>Linkly API response</returns>
        public async Task<string> ProcessSettlementRequestAsync(string request, string sessionId, string token)
        {
            PluginLogger.Log(LoggingLevel.Verbose, "ProcessSettlementRequestAsync()");
            PluginLogger.Log(LoggingLevel.Info, string.Format("POST request: \r\n {0}", MaskSensitiveData(request)));

            try
            {
                apiClient.DefaultRequestHeaders.Accept.Clear();
                apiClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                apiClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
                HttpContent content = new StringContent(request, Encoding.UTF8, "application/json");

                // Posts to the session's settlement path, with the same trailing-slash requirement
                // on ApiUrl.
                var requestUri = this.settingsService.GetValueString(SettingType.ApiUrl) + "sessions/" + sessionId + "/settlement";
                HttpResponseMessage response = await apiClient.PostAsync(requestUri, content);

                string responseJson;

                if (response != null && response.IsSuccessStatusCode)
                {
                    responseJson = await response.Content.ReadAsStringAsync();
                }
                else
                {
                    PluginLogger.Log(LoggingLevel.Error, "Failed when processing settlement request: " + ((int)response.StatusCode).ToString() + " " + response.StatusCode.ToString());
                    // The message carries the numeric code and name, e.g. "503
                    // ServiceUnavailable".
                    throw new EFTException(EFTException.EFTErrorCode.Message, "Failed when processing settlement request: " + ((int)response.StatusCode).ToString() + " " + response.StatusCode.ToString());
                }

                PluginLogger.Log(LoggingLevel.Info, string.Format("POST response: \r\n {0}", MaskSensitiveData(responseJson)));

                return responseJson;
            }
            catch (EngineException)
            {
                throw;
            }
            catch (Exception ex)
            {
                PluginLogger.Log(LoggingLevel.Error, $"ProcessSettlementRequestAsync exception: {ex}");
                throw new EFTException(EFTException.EFTErrorCode.Unknown, "Failed when processing settlement request", ex);
            }
        }

        /// <summary>
        /// Returns true for 202, 408 and any status from 500 to 599 inclusive. For example, 503
        /// gives true, while 401 and 404 give false.
        /// </summary>
        private bool EnterRecoveryMode(int errorCode)
        {
            switch (errorCode)
            {
                //Accepted, Request Timeout
                case 202:
                case 408:
                    return true;
            }

            //500 - 599 status codes are HTTP Server errors so enter recovery mode
            if(errorCode >= 500 && errorCode <= 599)
            {
                // Covers the whole server-error range, so statuses the HttpStatusCode enum does
                // not name are included too.
                return true;
            }

            return false;
        }
        /// <summary>
        /// Mask sensitive data from incoming log string
        /// </summary>
        /// <param name="logString">Raw log string</param>
        /// <returns>Masked log string</returns>
        private string MaskSensitiveData(string logString)
        {
            // Null or empty input is returned as-is, because JObject.Parse would fail on it.
            if (string.IsNullOrEmpty(logString))
            {
                return logString;
            }

            // The default HashSet comparer is case-sensitive, so "Password" or "Token" would not
            // match these entries.
            var propsToMask = new HashSet<string>()
            {
                "username",
                "password",
                "secret",
                "token",
                "AuthorizationHeader",
                "authCode",
                "pan"
            };

            // The input must be a JSON object. A JSON array or non-JSON text makes Parse throw.
            var jsonObject = JObject.Parse(logString);

            // Descendants searches nested objects and arrays too, so a matching property at any
            // depth is masked.
            var matchingProperties = jsonObject.Descendants()
                .OfType<JProperty>()
                .Where(p => propsToMask.Contains(p.Name));

            foreach (var prop in matchingProperties)
            {
                // Replaces the whole value, whether it is a string, number or nested object, with
                // the same four-asterisk string.
                prop.Value = "****";
            }

            // JObject.ToString writes indented JSON, so logged text is reformatted rather than
            // matching the original layout.
            return jsonObject.ToString();
        }
    }
}
