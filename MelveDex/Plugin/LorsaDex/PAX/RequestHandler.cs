/*
 * Talks to a payment terminal service over REST for purchases, refunds and voids. It logs in with
 * the configured credentials to get a JWT, starts a transaction, polls its state until it is no
 * longer pending, then fetches and returns the transaction details. The caller passes a login
 * result into each call; a fresh login is made when it is missing, and a 401 on most requests
 * leads to a token refresh or a new login, then one retry. Settings are checked before each
 * network step, and error bodies become EFT or EA exceptions chosen by their numeric code.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using MelveDex.Core;
using MelveDex.Domain;
using MelveDex.Domain.EFT;
using MelveDex.Domain.ExternalAccessoryManagement;
using MelveDex.Plugin.LorsaDex.PAX.Requests;
using MelveDex.Plugin.LorsaDex.PAX.Responses;
using Newtonsoft.Json;
using RestSharp;
using RestSharp.Authenticators;

namespace MelveDex.Plugin.LorsaDex.PAX
{
    // loginInfo is the info retrived from the authentication call to PAX
    // it contains the token and refresh token
    internal class RequestHandler
    {
        /// <summary>
        /// RequestUrl and CheckSettings read the settings again on each call, so endpoint or
        /// credential changes apply to the next request; eam receives the connection status changes
        /// from LoginAsync.
        /// </summary>
        private readonly ISettingsService settingsService;
        private readonly EAManagement eam;

        private readonly int timeout = 0;

        public RequestHandler(EAManagement eam)
        {
            settingsService = eam.SettingsService;
            this.eam = eam;
            // The configured response timeout is in seconds and is stored in milliseconds, e.g. 30
            // gives 30000. It is read only once here, so later changes to the setting do not reach
            // this instance. A value of 0 gives a delay that is already complete, so any request
            // not yet finished when awaited counts as timed out.
            timeout = settingsService.GetValueInt(SettingType.ResponseTimeout) * 1000;
        }

        /// <summary>
        /// Posts the application id, login id and password as JSON to the auth endpoint. On 200 it
        /// reports Connected and returns the deserialized token pair; any other status reports
        /// Disconnected and throws ConnectionError. A local timeout throws from ExecuteAsync before
        /// either status is reported.
        /// </summary>
        public async Task<Responses.Login> LoginAsync()
        {
            // Fails fast with an EAConfiguration error naming the first empty credential, before
            // any request is built.
            CheckSettings();
            
            RequestUrl requestUrl = new RequestUrl(settingsService);
            RestClient client = new RestClient(requestUrl.AuthEndpoint);
            RestRequest restRequest = new RestRequest(requestUrl.Login, Method.POST);

            // set body
            Requests.Login loginRequest = new Requests.Login();
            loginRequest.applicationId = settingsService.GetValueString(SettingType.ApplicationId);
            loginRequest.loginId = settingsService.GetValueString(SettingType.Username);
            loginRequest.password = settingsService.GetValueString(SettingType.Password);

            restRequest.AddHeader("Content-type", "application/json");
            restRequest.AddJsonBody(loginRequest);

            IRestResponse response = await ExecuteAsync(restRequest, client);

            if (response.StatusCode == HttpStatusCode.OK) // success
            {
                eam.OnConnectionStatusChanged(ConnectionStatus.Connected);
                PluginLogger.Log(LoggingLevel.Information, "Response from Log(): status code " + response.StatusCode);
                // The body is not checked further; an empty body deserializes to null, and that
                // null is returned.
                return JsonConvert.DeserializeObject<Responses.Login>(response.Content);
            }
            else
            {
                eam.OnConnectionStatusChanged(ConnectionStatus.Disconnected);

                PluginLogger.Log(LoggingLevel.Error, "Could not login, response: " + response.Content);
                throw new EAException(EAException.EAErrorCode.ConnectionError, "Could not establish connection with the terminal");
            }
        }

        /// <summary>
        /// Builds a payment with the total in minor units as both the requested and the total
        /// amount and no original transaction, then hands it to StartBasicTransactionAsync, which
        /// starts it and waits for the final details.
        /// </summary>
        public async Task<Details> StartPurchaseTransactionAsync(PurchaseRequest lsRequest, Responses.Login loginInfo)
        {
            ValidateAmount(lsRequest.AmountBreakdown);
            
            Requests.StartTransaction requestBody = new Requests.StartTransaction();
            requestBody.cashierId = "cashierId";
            requestBody.posTransactionId = lsRequest.TransactionId;
            requestBody.currency = lsRequest.AmountBreakdown.CurrencyCode.ToString();
            // The cast drops anything below a minor unit, e.g. 12.345 becomes 1234; ValidateAmount
            // has already run on these amounts.
            requestBody.requestAmount = (int) (lsRequest.AmountBreakdown.TotalAmount * 100);
            requestBody.totalAmount = (int) (lsRequest.AmountBreakdown.TotalAmount * 100);
            requestBody.transactionType = "payment";
            requestBody.originalTransactionId = null;
            return await StartBasicTransactionAsync(requestBody, loginInfo);
        }
        
        /// <summary>
        /// Builds a refund, linked to the original EFT transaction when one is given, with tip
        /// prompting turned off; the rest runs through StartBasicTransactionAsync as for a
        /// purchase.
        /// </summary>
        public async Task<Details> StartRefundTransactionAsync(RefundRequest lsRequest, Responses.Login loginInfo)
        {
            ValidateAmount(lsRequest.AmountBreakdown);
            
            Requests.StartTransaction requestBody = new Requests.StartTransaction();
            requestBody.cashierId = "cashierId";
            requestBody.posTransactionId = lsRequest.TransactionId;
            requestBody.currency = lsRequest.AmountBreakdown.CurrencyCode.ToString();
            // The tip is taken out of the requested amount while totalAmount keeps it, e.g. total
            // 12.00 and tip 2.00 give requestAmount 1000 and totalAmount 1200 (minor units).
            requestBody.requestAmount = (int) (lsRequest.AmountBreakdown.TotalAmount * 100) - (int) (lsRequest.AmountBreakdown.TipAmount * 100);
            requestBody.totalAmount = (int) (lsRequest.AmountBreakdown.TotalAmount * 100);
            requestBody.transactionType = "refund";

            // The original id is sent only when OriginalIds exists and has a non-empty EFT id; a
            // non-numeric id throws from IdToInt with InvalidRequest.
            if (lsRequest.OriginalIds != null && !String.IsNullOrEmpty(lsRequest.OriginalIds.EFTTransactionId))
            {
                requestBody.originalTransactionId = IdToInt(lsRequest.OriginalIds.EFTTransactionId);
            }
            
            requestBody.promptTip = false;
            
            return await StartBasicTransactionAsync(requestBody, loginInfo);
        }

        /// <summary>
        /// Moves an earlier transaction into the Reversing state with a PUT to its state path. It
        /// returns the raw response without checking its status, so the caller must read the status
        /// code and body. There is no polling and no local timeout here; a 401 gets one retry
        /// through HandleUnauthorizedAsync.
        /// </summary>
        public async Task<IRestResponse> StartVoidTransactionAsync(VoidRequest lsRequest, Responses.Login loginInfo)
        {
            ValidateAmount(lsRequest.AmountBreakdown);
            CheckSettings();
            
            // The original EFT id becomes the numeric path segment; an empty id yields 0 and a
            // non-numeric one throws.
            int transactionId = IdToInt(lsRequest.OriginalIds.EFTTransactionId);
            
            RequestUrl requestUrl = new RequestUrl(settingsService);
            RestClient client = new RestClient(requestUrl.Endpoint);

            RestRequest restRequest = new RestRequest(requestUrl.Reverse(transactionId, "Reversing"), Method.PUT);

            loginInfo = await CheckToken(loginInfo);
            client.Authenticator = new JwtAuthenticator(loginInfo.token);
            IRestResponse response = await client.ExecuteAsync(restRequest);
            
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                // token is broken, refresh token and try again
                response = await HandleUnauthorizedAsync(loginInfo, restRequest, client);
            }
            
            PluginLogger.Log(LoggingLevel.Information, "Raw response from void: " + response.Content + " status code: " + response.StatusCode.ToString());
            
            return response;
        }
        
        /// <summary>
        /// Reads the current state of a started transaction, polls until it leaves Pending, then
        /// GETs the transaction details and returns them. The first state request gets one 401
        /// retry, and its body seeds the polling loop, so a transaction already out of Pending
        /// skips polling.
        /// </summary>
        public async Task<Details> PollAndGetResponseAsync(int transactionId, Responses.Login loginInfo)
        {
            PluginLogger.Log(LoggingLevel.Debug, "Getting Transaction Status for ID: " + transactionId.ToString());
            
            CheckSettings();
            
            RequestUrl requestURLs = new RequestUrl(settingsService);
            RestClient client = new RestClient(requestURLs.Endpoint);
            RestRequest restRequest = new RestRequest(requestURLs.TransactionState(transactionId));

            loginInfo = await CheckToken(loginInfo);
            client.Authenticator = new JwtAuthenticator(loginInfo.token);
            
            IRestResponse response = await client.ExecuteAsync(restRequest);
            
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                response = await HandleUnauthorizedAsync(loginInfo, restRequest, client);
            }

            if (response.StatusCode != HttpStatusCode.OK)
            {
                PluginLogger.Log(LoggingLevel.Error, "Could not StartTransaction, response: " + response.Content);
                throw new EAException(EAException.EAErrorCode.ConnectionError, "Failed to Start Transaction");
            }

            // Reuses the same state request and client, so the authenticator set above, or by the
            // 401 retry, stays in place for every poll.
            await Poll(response.Content, restRequest, client);
            
            PluginLogger.Log(LoggingLevel.Information, "Transaction done, calling transaction details");

            // The details are fetched on the same client, which keeps its authenticator, and under
            // the local timeout of ExecuteAsync.
            restRequest = new RestRequest(requestURLs.TransactionDetails(transactionId));
            
            response = await ExecuteAsync(restRequest, client);
            
            // A non-200 details response is reported as an error rather than read as Details.
            if (response.StatusCode != HttpStatusCode.OK)
            {
                PluginLogger.Log(LoggingLevel.Error, "Could not get transaction details, response: " + response.Content);
                throw new EAException(EAException.EAErrorCode.ConnectionError, "Failed to get transaction details");
            }

            Details details = JsonConvert.DeserializeObject<Details>(response.Content);

            PluginLogger.Log(LoggingLevel.Information, "Response: " + details.ToString());

            return details;
        }

        // Polls the terminal while response is pending
        private async Task Poll(string content, RestRequest restRequest, RestClient client)
        {
            // The timeout counts from the last change in the response body, not from each request,
            // because the delay is replaced only when the body differs from the previous one. With
            // a 30 second timeout, for example, a terminal that returns the same Pending body for
            // 30 seconds ends polling with ResponseTimeout even though every request succeeded.
            // The first polled body always differs from the empty prevContent, so it restarts the
            // timer.
            TransactionStatus transactionStatus = JsonConvert.DeserializeObject<TransactionStatus>(content);
            string prevContent = string.Empty;

            Task timeoutTask = Task.Delay(timeout);
            // The state is compared exactly with "Pending"; any other value, including a failure
            // state, ends the loop, and the caller goes on to fetch details.
            while (transactionStatus.transactionState.state == "Pending")
            {
                // A 401 during polling gets a new login and one retry; any other non-200 body
                // ends polling with an error.
                Task<IRestResponse> httpTask = client.ExecuteAsync(restRequest);

                if (await Task.WhenAny(httpTask, timeoutTask) == timeoutTask)
                {
                    PluginLogger.Log(LoggingLevel.Error, "Timeout on MelveDex side in polling");
                    throw new EAException(EAException.EAErrorCode.ResponseTimeout, "Connection timed out");
                }

                IRestResponse response = await httpTask;

                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    // Null makes RefreshToken call LoginAsync; the new token stays on the client's
                    // authenticator for the polls that follow.
                    response = await HandleUnauthorizedAsync(null, restRequest, client);
                }

                if (response.StatusCode != HttpStatusCode.OK)
                {
                    PluginLogger.Log(LoggingLevel.Error, "Polling failed, response: " + response.Content);
                    throw new EAException(EAException.EAErrorCode.ConnectionError, "Failed to get transaction state");
                }

                transactionStatus = JsonConvert.DeserializeObject<TransactionStatus>(response.Content);

                if (prevContent != response.Content)
                {
                    timeoutTask = Task.Delay(timeout);
                    PluginLogger.Log(LoggingLevel.Information, "Polling the terminal, response: " + response.Content);
                }

                prevContent = response.Content;
                // Waits 300 ms between requests; this wait also runs once after the final
                // non-pending response, before returning.
                await Task.Delay(300);
            }
        }

        /// <summary>
        /// Posts the prepared transaction to the terminal's transactions path and retries once
        /// after a token refresh on 401. On 200 it reads the new transaction id and hands it to
        /// PollAndGetResponseAsync for the final details. Any other status is read as an Error body
        /// and turned into an exception.
        /// </summary>
        private async Task<Details> StartBasicTransactionAsync(Requests.StartTransaction requestBody, Responses.Login loginInfo)
        {
            CheckSettings();
            RequestUrl requestURLs = new RequestUrl(settingsService);
            RestClient client = new RestClient(requestURLs.Endpoint);
            RestRequest restRequest = new RestRequest(requestURLs.StartTransaction, Method.POST);

            loginInfo = await CheckToken(loginInfo);
            client.Authenticator = new JwtAuthenticator(loginInfo.token);

            restRequest.AddHeader("Content-type", "application/json");
            restRequest.AddJsonBody(requestBody);
            
            IRestResponse response = await client.ExecuteAsync(restRequest);

            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                // token is broken, refresh token and try again
                loginInfo = await RefreshToken(loginInfo);

                // Unlike in HandleUnauthorizedAsync, the refreshed login is kept in loginInfo here
                // and passed on to polling.
                client.Authenticator = new JwtAuthenticator(loginInfo.token);
                response = await client.ExecuteAsync(restRequest);
            }

            if (response.StatusCode == HttpStatusCode.OK) // success
            {
                PluginLogger.Log(LoggingLevel.Information, "Response from StartTransaction: " + response.Content);
                Responses.StartTransaction info =
                    JsonConvert.DeserializeObject<Responses.StartTransaction>(response.Content);
                
                // Polling and the details request reuse this call's login, so they log in again
                // only if it has no token.
                return await PollAndGetResponseAsync(info.transactionDetails.transactionId, loginInfo);
            }
            else
            {
                PluginLogger.Log(LoggingLevel.Error, "Could not StartTransaction, response: " + response.Content);
                
                // An empty body deserializes to null, which gives the General error with the
                // status code instead of a mapped one.
                Error error = JsonConvert.DeserializeObject<Error>(response.Content);
                
                if (error == null)
                {
                    PluginLogger.Log(LoggingLevel.Error, "Response: " + response.StatusCode + ": " + response.Content);
                    throw new EAException(EAException.EAErrorCode.General, response.StatusCode + ": Unable to parse error response, see log for more information");
                }

                // HandleError only builds the exception; the throw happens here.
                throw HandleError(error);
            }
        }

        /// <summary>
        /// Races the request against a new delay of timeout milliseconds. When the delay wins,
        /// ResponseTimeout is thrown and the request is left running, because no cancellation is
        /// passed to it. Only login and the details request use this; the other calls await the
        /// client directly, and Poll has its own race.
        /// </summary>
        private async Task<IRestResponse> ExecuteAsync(RestRequest restRequest, RestClient client)
        {
            Task<IRestResponse> httpTask = client.ExecuteAsync(restRequest);
            Task timeoutTask = Task.Delay(timeout);

            if (await Task.WhenAny(httpTask, timeoutTask) == timeoutTask)
            {
                PluginLogger.Log(LoggingLevel.Error, "Timeout on MelveDex side");
                throw new EAException(EAException.EAErrorCode.ResponseTimeout, "Connection timed out");
            }

            return await httpTask;
        }
        
        /// <summary>
        /// Gets a new token, by refresh or by a full login when loginInfo or its token is null,
        /// puts it on the client and sends the same request once more. Whatever comes back is
        /// returned, including another 401. The new login is not handed back, so callers keep their
        /// own loginInfo.
        /// </summary>
        private async Task<IRestResponse> HandleUnauthorizedAsync(Responses.Login loginInfo, RestRequest restRequest, RestClient client)
        {
            loginInfo = await RefreshToken(loginInfo);

            client.Authenticator = new JwtAuthenticator(loginInfo.token);
            return await client.ExecuteAsync(restRequest);
        }
        
        /// <summary>
        /// Runs the two AmountService checks on total, tip and cashback in that order, each under
        /// its own ParamName.
        /// </summary>
        private void ValidateAmount(AmountBreakdown amountBreakdown)
        {
            AmountService.ValidateAmountNotNegative(ParamName.FiscalAmount, amountBreakdown.TotalAmount);
            AmountService.ValidateAmountExceedingUIntValue(ParamName.FiscalAmount, amountBreakdown.TotalAmount);
            AmountService.ValidateAmountNotNegative(ParamName.TipAmount, amountBreakdown.TipAmount);
            AmountService.ValidateAmountExceedingUIntValue(ParamName.TipAmount, amountBreakdown.TipAmount);
            AmountService.ValidateAmountNotNegative(ParamName.CashbackAmount, amountBreakdown.CashbackAmount);
            AmountService.ValidateAmountExceedingUIntValue(ParamName.CashbackAmount, amountBreakdown.CashbackAmount);

            // we cannot validate amount breakdown, since we don't have base amount or rut amount in our amountbreakdown
        }

        /// <summary>
        /// Turns an EFT transaction id into the int used in URLs and request bodies: null or empty
        /// gives 0, digits such as "1234" give 1234, and anything Int32.TryParse rejects, including
        /// values above int.MaxValue, throws an InvalidRequest argument error.
        /// </summary>
        private int IdToInt(string id)
        {
            if (String.IsNullOrEmpty(id)) return 0;
            
            int transactionId;
            if (!Int32.TryParse(id, out transactionId))
            {
                PluginLogger.Log(LoggingLevel.Error, "Could not parse EFTTransaction id to int, EFTID: " + id);
                throw new EFTArgumentException(EFTException.EFTErrorCode.InvalidRequest,
                    ParamName.EFTTransactionId, "EFTTransactionId must be a valid number");
            }

            return transactionId; 
        }
        
        /// <summary>
        /// Maps the terminal's numeric error code to an exception type and an error code. Most
        /// cases keep the terminal's message, a few replace it with fixed text, and any unlisted
        /// code becomes a General EFTException with the original message. The exception is
        /// returned, not thrown.
        /// </summary>
        private EngineException HandleError(Error error)
        {
            PluginLogger.Log(LoggingLevel.Error, "Code: " + error.code + "\n Message: " + error.message);
            
            switch (error.code)
            {
                case 23: // "TransactionVoidNotApproved":
                    return new EFTException(EFTException.EFTErrorCode.UnsupportedRequest, error.message);

                case 24: // "TransactionVoidTimePeriodExpired":
                    return new EFTException(EFTException.EFTErrorCode.UnsupportedRequest, error.message);

                case 26: // "TransactionVoidNotFound":
                    return new EFTException(EFTException.EFTErrorCode.ProcessingRequestFailed, "Unable to process the request");

                case 27: // "TransactionRefundExceeded":
                    return new EFTException(EFTException.EFTErrorCode.ProcessingRequestFailed, "Unable to process the request");

                case 28: // "TransactionRefundRejected":
                    return new EFTException(EFTException.EFTErrorCode.ProcessingRequestFailed, "Unable to process the request");

                case 32: // "ReauthJwtTokenExpired":
                    return new EAException(EAException.EAErrorCode.SdkBreach, "Could not authenticate");

                case 33: // "ReauthJwtTokenInvalid":
                    return new EFTException(EFTException.EFTErrorCode.InvalidRequest, error.message);

                case 50: // "TransactionNotApproved":
                    return new EFTException(EFTException.EFTErrorCode.ProcessingRequestFailed, error.message);

                case 61: // "InvalidReversalParams":
                    return new EFTException(EFTException.EFTErrorCode.ProcessingRequestFailed, error.message);

                case 62: // "InvalidReversalState":
                    return new EFTException(EFTException.EFTErrorCode.ProcessingRequestFailed, error.message);

                case 100: // "GetTransactionDataError":
                    return new EAException(EAException.EAErrorCode.CommunicationError, error.message);

                case 101: // "GetTransactionDataTokenizationError":
                    return new EFTException(EFTException.EFTErrorCode.TerminalUnreachable, error.message);

                case 102: // "GetCardUnsupportedCard":
                    return new EAException(EAException.EAErrorCode.Unknown, "Could not communicate with the terminal");

                case 108: // "TransactionDataReauthFailed":
                    return new EAException(EAException.EAErrorCode.SdkBreach, error.message);

                case 111: // "InvalidOriginalTransactionIdentifier":
                    return new EFTException(EFTException.EFTErrorCode.InvalidTransactionReference, error.message);

                case 119: // "TransactionDataTokenizationError":
                    return new EFTException(EFTException.EFTErrorCode.TerminalUnreachable, error.message);

                case 120: // "InvalidOriginalTransactionIdentifier":
                    return new EFTException(EFTException.EFTErrorCode.InvalidTransactionReference, error.message);

                case 121: // "TransactionCancelled":
                    return new EFTException(EFTException.EFTErrorCode.ProcessingRequestFailed, error.message);

                case 122: // "ReauthTokenRejected":
                    return new EAException(EAException.EAErrorCode.SdkBreach, error.message);

                case 126: // "TransactionRejected":
                    return new EAException(EAException.EAErrorCode.EAConfiguration, error.message);

                case 146: // "REAUTH_INPROGRESS":
                    return new EAException(EAException.EAErrorCode.DeviceBusy, error.message);

                case 148: // "REAUTH_FAILED":
                    return new EAException(EAException.EAErrorCode.SdkBreach, "Could not authenticate");

                case 149: // "TERMINAL_BUSY":
                    return new EAException(EAException.EAErrorCode.DeviceBusy, "Terminal is busy");

                case 152: // "MerchantTransactionLimitError":
                    return new EFTException(EFTException.EFTErrorCode.RuleExceeded, error.message);

                case 156: // "CustomerTransactionLimitError":
                    return new EAException(EAException.EAErrorCode.DeviceBusy, error.message);
                
                case 169: // "GetTransactionDataInvalidAccount":
                    return new EAException(EAException.EAErrorCode.EAConfiguration, error.message);

                case 176: // "StartTransactionRejected":
                    return new EFTException(EFTException.EFTErrorCode.ProcessingRequestFailed, error.message);

                case 177: // "StartTransactionFailed":
                    return new EFTException(EFTException.EFTErrorCode.ProcessingRequestFailed, error.message);

                case 178: // "TransactionInProgress":
                    return new EFTException(EFTException.EFTErrorCode.ProcessingRequestFailed, error.message);

                case 200: // "TransactionConflictingCards":
                    return new EFTException(EFTException.EFTErrorCode.ProcessingRequestFailed, error.message);

                default:
                    PluginLogger.Log(LoggingLevel.Error, "Unknown error code");
                    return new EFTException(EFTException.EFTErrorCode.General, error.message);
            }
        }
        
        /// <summary>
        /// Exchanges the stored refresh token for a new login at the auth endpoint; with no login
        /// or no token it falls back to a full LoginAsync. This request has no local timeout race,
        /// and a successful refresh reports no connection status change. A non-200 response throws
        /// ConnectionError with the body in the message.
        /// </summary>
        private async Task<Responses.Login> RefreshToken(Responses.Login loginInfo)
        {
            if (loginInfo == null || loginInfo.token == null)
            {
                return await LoginAsync();
            }

            RequestUrl requestUrl = new RequestUrl(settingsService);
            RestClient client = new RestClient(requestUrl.AuthEndpoint);
            RestRequest restRequest = new RestRequest(requestUrl.RefreshToken, Method.POST);

            // set body
            Refresh refreshRequest = new Refresh();
            refreshRequest.refreshToken = loginInfo.refreshToken;

            restRequest.AddHeader("Content-type", "application/json");
            restRequest.AddJsonBody(refreshRequest);

            IRestResponse response = await client.ExecuteAsync(restRequest);

            if (response.StatusCode == HttpStatusCode.OK) // success
            {
                PluginLogger.Log(LoggingLevel.Information, "Response from Log(): status code " + response.StatusCode);
                return JsonConvert.DeserializeObject<Responses.Login>(response.Content);
            }
            else
            {
                PluginLogger.Log(LoggingLevel.Error, "Could not login, response: " + response.Content);
                throw new EAException(EAException.EAErrorCode.ConnectionError, "Failed to login: " + response.Content);
            }
        }

        /// <summary>
        /// Checks only that a token is present, not whether it has expired; an expired token shows
        /// up as a 401 on the next request, and the callers answer that with a refresh and a retry.
        /// </summary>
        private async Task<Responses.Login> CheckToken(Responses.Login loginInfo)
        {
            // if not logged in, login
            if (loginInfo == null || String.IsNullOrEmpty(loginInfo.token))
            {
                return await LoginAsync();
            }
            
            // token is still valid
            return loginInfo;
        }
        
        /// <summary>
        /// Checks the application id, user name and password in that order and throws
        /// EAConfiguration for the first empty one; RequestUrl checks the endpoints and the
        /// terminal guid separately.
        /// </summary>
        private void CheckSettings()
        {
            string applicationId = settingsService.GetValueString(SettingType.ApplicationId);
            string username = settingsService.GetValueString(SettingType.Username);
            string password = settingsService.GetValueString(SettingType.Password);
            
            if (string.IsNullOrEmpty(applicationId))
            {
                PluginLogger.Log(LoggingLevel.Error, "Application ID is empty");
                throw new EAException(EAException.EAErrorCode.EAConfiguration, "Application ID is empty, please check your settings");
            }
            if (string.IsNullOrEmpty(username))
            {
                PluginLogger.Log(LoggingLevel.Error, "User name is empty");
                throw new EAException(EAException.EAErrorCode.EAConfiguration, "User name is empty, please check your settings");
            }
            if (string.IsNullOrEmpty(password))
            {
                PluginLogger.Log(LoggingLevel.Error, "Password is empty");
                throw new EAException(EAException.EAErrorCode.EAConfiguration, "Password is empty, please check your settings");
            }
        }
    }
}
