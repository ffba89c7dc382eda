/*
 * Builds and sends the REST calls to the Shift4 UTG service: purchases, EBT purchases, refunds,
 * voids, transaction lookups, pre-authorizations, their updates and captures. Each call creates a
 * fresh request object from the Requests namespace, which supplies the endpoint, URL, HTTP method
 * and a JSON body template. The call fills that template from the incoming domain request and from
 * settings cached in the constructor, serializes it with Json.NET, logs it and hands it to
 * ExecuteAsync. ExecuteAsync races the HTTP call against the configured timeout. Every call shares
 * the header setup; every call except GetTransactionAsync checks TransactionId first.
 */
using MelveDex.Domain;
using MelveDex.Domain.EFT;
using MelveDex.Domain.ExternalAccessoryManagement;
using MelveDex.Plugin.Shift4.Standard.Requests;
using Newtonsoft.Json;
using RestSharp;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace MelveDex.Plugin.Shift4.Standard
{
    internal class RequestHandler
    {
        private readonly ISettingsService settingsService;
        /// <summary>
        /// Milliseconds, ready for Task.Delay in ExecuteAsync.
        /// </summary>
        private readonly int timeout;
        private readonly int clerkId;
        private readonly string accessToken;
        private readonly string terminalId;
        /// <summary>
        /// Kept as text because it is written both into the JSON ReceiptColumns field and into the
        /// ReceiptColumns header of a void.
        /// </summary>
        private readonly string receiptWidth;
        private readonly string postalCode;

        /// <summary>
        /// Settings are read once, here. A change made to the settings later is seen only by a
        /// newly created handler; the service itself is kept so that each Requests object can read
        /// its own values.
        /// </summary>
        public RequestHandler(ISettingsService settingsService)
        {
            this.settingsService = settingsService;

            // For example, a setting of 120 seconds becomes 120000.
            this.timeout = settingsService.GetValueInt(SettingType.Timeout) * 1000; //To milliseconds
            this.clerkId = settingsService.GetValueInt(SettingType.PosId);
            this.accessToken = settingsService.GetValueString(SettingType.Token);
            this.terminalId = settingsService.GetValueString(SettingType.TerminalId);
            this.receiptWidth = settingsService.GetValueInt(SettingType.ReceiptLineWidth).ToString();
            this.postalCode = settingsService.GetValueString(SettingType.MerchantPostalCode);
        }

        /// <summary>
        /// Card purchase that allows partial approval and includes the tip. The template comes from
        /// Requests.Purchase and is new on each call, so the list additions below never pile up
        /// across calls.
        /// </summary>
        public async Task<IRestResponse> PurchaseAsync(PurchaseRequest lsRequest)
        {
            ValidateRequest(lsRequest);

            Requests.Purchase req = new Requests.Purchase(this.settingsService);
            RestClient client = new RestClient(req.EndPoint);
            RestRequest restRequest = new RestRequest(req.URL, req.Method);
            restRequest = AddDefaultHeaders(restRequest);

            // With no stored card token, the terminal reads the card and the Card block is
            // cleared. With a token, the Card block carries it and the Device block is cleared, so
            // the body names only one source of card data.
            if (String.IsNullOrEmpty(lsRequest.Token))
            {
                req.JsonRequest.Device.TerminalId = terminalId;
                req.JsonRequest.Card = null;
            }
            else
            {
                req.JsonRequest.Card.Token.Value = lsRequest.Token;
                req.JsonRequest.Device = null;
            }
            req.JsonRequest.DateTime = GetDateTime();
            req.JsonRequest.Clerk.NumericId = this.clerkId;
            // The domain TransactionId, already checked to parse as an int, serves as both the
            // invoice and the purchase-card customer reference.
            req.JsonRequest.Transaction.Invoice = lsRequest.TransactionId;
            req.JsonRequest.Transaction.PurchaseCard.CustomerReference = lsRequest.TransactionId;
            req.JsonRequest.Transaction.PurchaseCard.DestinationPostalCode = this.postalCode;
            req.JsonRequest.Transaction.PurchaseCard.ProductDescriptors.Add("LS Pay");
            req.JsonRequest.ReceiptColumns = this.receiptWidth;
            req.JsonRequest.Amount.Total = lsRequest.AmountBreakdown.TotalAmount;
            req.JsonRequest.Amount.Tax = lsRequest.AmountBreakdown.TaxAmount;
            req.JsonRequest.Amount.Tip = lsRequest.AmountBreakdown.TipAmount;
            // Purchase, PreAuth and UpdatePreAuth add this option; the EBT purchase adds an EBT
            // option in its place.
            req.JsonRequest.ApiOptions.Add("ALLOWPARTIALAUTH");
            // The body is serialized to a string first so that the exact text sent can also be
            // logged.
            string body = JsonConvert.SerializeObject(req.JsonRequest);
            restRequest.AddJsonBody(body);
            PluginLogger.Log(LoggingLevel.LogAlways, $"Request: {body}");

            return await ExecuteAsync(restRequest, client);
        }

        /// <summary>
        /// Same body as PurchaseAsync, except that no tip is sent, partial approval is not
        /// requested, and the API option comes from ebtType.
        /// </summary>
        public async Task<IRestResponse> EBTPurchaseAsync(PurchaseRequest lsRequest, string ebtType)
        {
            ValidateRequest(lsRequest);

            Requests.Purchase req = new Requests.Purchase(this.settingsService);
            RestClient client = new RestClient(req.EndPoint);
            RestRequest restRequest = new RestRequest(req.URL, req.Method);
            restRequest = AddDefaultHeaders(restRequest);

            if (String.IsNullOrEmpty(lsRequest.Token))
            {
                req.JsonRequest.Device.TerminalId = terminalId;
                req.JsonRequest.Card = null;
            }
            else
            {
                req.JsonRequest.Card.Token.Value = lsRequest.Token;
                req.JsonRequest.Device = null;
            }
            req.JsonRequest.DateTime = GetDateTime();
            req.JsonRequest.Clerk.NumericId = this.clerkId;
            req.JsonRequest.Transaction.Invoice = lsRequest.TransactionId;
            req.JsonRequest.Transaction.PurchaseCard.CustomerReference = lsRequest.TransactionId;
            req.JsonRequest.Transaction.PurchaseCard.DestinationPostalCode = this.postalCode;
            req.JsonRequest.Transaction.PurchaseCard.ProductDescriptors.Add("LS Pay");
            req.JsonRequest.ReceiptColumns = this.receiptWidth;
            req.JsonRequest.Amount.Total = lsRequest.AmountBreakdown.TotalAmount;
            req.JsonRequest.Amount.Tax = lsRequest.AmountBreakdown.TaxAmount;
            // WITHDRAWAL is sent as "EBTWITHDRAW". Any other ebtType, null included, adds no
            // option, and the request is still sent.
            switch (ebtType)
            {
                case EBTValues.EBTCASH: req.JsonRequest.ApiOptions.Add("EBTCASH"); break;
                case EBTValues.EBTFOOD: req.JsonRequest.ApiOptions.Add("EBTFOOD"); break;
                case EBTValues.EBTWITHDRAWAL: req.JsonRequest.ApiOptions.Add("EBTWITHDRAW"); break;
            }
            string body = JsonConvert.SerializeObject(req.JsonRequest);
            restRequest.AddJsonBody(body);
            PluginLogger.Log(LoggingLevel.LogAlways, $"Request: {body}");

            return await ExecuteAsync(restRequest, client);
        }

        /// <summary>
        /// Refund body: no purchase-card block and no tip. The new TransactionId is the invoice.
        /// </summary>
        public async Task<IRestResponse> RefundAsync(RefundRequest lsRequest)
        {
            ValidateRequest(lsRequest);

            Requests.Refund req = new Requests.Refund(this.settingsService);
            RestClient client = new RestClient(req.EndPoint);
            RestRequest restRequest = new RestRequest(req.URL, req.Method);
            restRequest = AddDefaultHeaders(restRequest);
            if (String.IsNullOrEmpty(lsRequest.Token))
            {
                req.JsonRequest.Device.TerminalId = terminalId;
                req.JsonRequest.Card = null;
            }
            else
            {
                req.JsonRequest.Card.Token.Value = lsRequest.Token;
                req.JsonRequest.Device = null;
            }            
            req.JsonRequest.DateTime = GetDateTime();
            req.JsonRequest.Clerk.NumericId = this.clerkId;
            req.JsonRequest.ReceiptColumns = this.receiptWidth;
            req.JsonRequest.Transaction.Invoice = lsRequest.TransactionId;
            // Links the refund to the earlier sale only when the original EFT id is present and
            // non-empty; otherwise VendorReference stays as the template left it.
            if (lsRequest.OriginalIds != null && !String.IsNullOrEmpty(lsRequest.OriginalIds.EFTTransactionId))
            {
                req.JsonRequest.Transaction.VendorReference = lsRequest.OriginalIds.EFTTransactionId;
            }
            req.JsonRequest.Amount.Total = lsRequest.AmountBreakdown.TotalAmount;
            req.JsonRequest.Amount.Tax = lsRequest.AmountBreakdown.TaxAmount;
            string body = JsonConvert.SerializeObject(req.JsonRequest);
            restRequest.AddJsonBody(body);
            PluginLogger.Log(LoggingLevel.LogAlways, $"Request: {body}");

            return await ExecuteAsync(restRequest, client);
        }

        /// <summary>
        /// A void sends no JSON body. The transaction is named by the Invoice header, which carries
        /// the original EFT id rather than this request's TransactionId. OriginalIds is
        /// dereferenced without a null check, so it must be set.
        /// </summary>
        public async Task<IRestResponse> VoidAsync(VoidRequest lsRequest)
        {
            ValidateRequest(lsRequest);

            Requests.Void req = new Requests.Void(this.settingsService);
            RestClient client = new RestClient(req.EndPoint);
            RestRequest restRequest = new RestRequest(req.URL, req.Method);
            restRequest = AddDefaultHeaders(restRequest);
            restRequest.AddHeader("ReceiptColumns", this.receiptWidth);
            PluginLogger.Log(LoggingLevel.LogAlways, $"Voiding EFTTransactionId: {lsRequest.OriginalIds.EFTTransactionId}");
            restRequest.AddHeader("Invoice", lsRequest.OriginalIds.EFTTransactionId);

            return await ExecuteAsync(restRequest, client);
        }

        /// <summary>
        /// Looks a transaction up by its invoice. Unlike the other calls it skips ValidateRequest,
        /// so TransactionId is sent as given.
        /// </summary>
        public async Task<IRestResponse> GetTransactionAsync(TransactionIdentification ids)
        {
            Requests.GetTransaction req = new Requests.GetTransaction(this.settingsService);
            RestClient client = new RestClient(req.EndPoint);
            RestRequest restRequest = new RestRequest(req.URL, req.Method);
            restRequest = AddDefaultHeaders(restRequest);
            restRequest.AddHeader("Invoice", ids.TransactionId);
            
            return await ExecuteAsync(restRequest, client);
        }

        /// <summary>
        /// Same body as PurchaseAsync, built on the Authorization template and sent without a tip.
        /// </summary>
        public async Task<IRestResponse> PreAuthAsync(PurchaseRequest lsRequest)
        {
            ValidateRequest(lsRequest);

            Requests.Authorization req = new Requests.Authorization(this.settingsService);
            RestClient client = new RestClient(req.EndPoint);
            RestRequest restRequest = new RestRequest(req.URL, req.Method);
            restRequest = AddDefaultHeaders(restRequest);
            if (String.IsNullOrEmpty(lsRequest.Token))
            {
                req.JsonRequest.Device.TerminalId = terminalId;
                req.JsonRequest.Card = null;
            }
            else
            {
                req.JsonRequest.Card.Token.Value = lsRequest.Token;
                req.JsonRequest.Device = null;
            }            
            req.JsonRequest.DateTime = GetDateTime();
            req.JsonRequest.Clerk.NumericId = this.clerkId;
            req.JsonRequest.Transaction.Invoice = lsRequest.TransactionId;
            req.JsonRequest.Transaction.PurchaseCard.CustomerReference = lsRequest.TransactionId;
            req.JsonRequest.Transaction.PurchaseCard.DestinationPostalCode = this.postalCode;
            req.JsonRequest.Transaction.PurchaseCard.ProductDescriptors.Add("LS Pay");
            req.JsonRequest.ReceiptColumns = this.receiptWidth;
            req.JsonRequest.Amount.Total = lsRequest.AmountBreakdown.TotalAmount;
            req.JsonRequest.Amount.Tax = lsRequest.AmountBreakdown.TaxAmount;
            req.JsonRequest.ApiOptions.Add("ALLOWPARTIALAUTH");
            string body = JsonConvert.SerializeObject(req.JsonRequest);
            restRequest.AddJsonBody(body);
            PluginLogger.Log(LoggingLevel.LogAlways, $"Request: {body}");

            return await ExecuteAsync(restRequest, client);
        }

        /// <summary>
        /// Uses the same Authorization template as PreAuthAsync. The invoice is the original
        /// authorization's EFT id, while the customer reference is the new TransactionId.
        /// OriginalIds must be non-null.
        /// </summary>
        public async Task<IRestResponse> UpdatePreAuthAsync(PurchaseRequest lsRequest)
        {
            ValidateRequest(lsRequest);

            Requests.Authorization req = new Requests.Authorization(this.settingsService);
            RestClient client = new RestClient(req.EndPoint);
            RestRequest restRequest = new RestRequest(req.URL, req.Method);
            restRequest = AddDefaultHeaders(restRequest);
            if (String.IsNullOrEmpty(lsRequest.Token))
            {
                req.JsonRequest.Device.TerminalId = terminalId;
                req.JsonRequest.Card = null;
            }
            else
            {
                req.JsonRequest.Card.Token.Value = lsRequest.Token;
                req.JsonRequest.Device = null;
            }                        
            req.JsonRequest.DateTime = GetDateTime();
            req.JsonRequest.Clerk.NumericId = this.clerkId;
            req.JsonRequest.Transaction.Invoice = lsRequest.OriginalIds.EFTTransactionId;
            req.JsonRequest.Transaction.PurchaseCard.CustomerReference = lsRequest.TransactionId;
            req.JsonRequest.Transaction.PurchaseCard.DestinationPostalCode = this.postalCode;
            req.JsonRequest.Transaction.PurchaseCard.ProductDescriptors.Add("LS Pay");
            req.JsonRequest.ReceiptColumns = this.receiptWidth;
            req.JsonRequest.Amount.Total = lsRequest.AmountBreakdown.TotalAmount;
            req.JsonRequest.Amount.Tax = lsRequest.AmountBreakdown.TaxAmount;
            req.JsonRequest.ApiOptions.Add("ALLOWPARTIALAUTH");
            string body = JsonConvert.SerializeObject(req.JsonRequest);
            restRequest.AddJsonBody(body);
            PluginLogger.Log(LoggingLevel.LogAlways, $"Request: {body}");

            return await ExecuteAsync(restRequest, client);
        }

        /// <summary>
        /// Capture of an earlier authorization, identified by the original EFT id. The tip is sent
        /// here, so a tip can be added at capture time. OriginalIds must be non-null.
        /// </summary>
        public async Task<IRestResponse> FinalizeAsync(FinalizePreAuthRequest lsRequest)
        {
            ValidateRequest(lsRequest);

            Requests.Capture req = new Requests.Capture(this.settingsService);
            RestClient client = new RestClient(req.EndPoint);
            RestRequest restRequest = new RestRequest(req.URL, req.Method);
            restRequest = AddDefaultHeaders(restRequest);

            if (String.IsNullOrEmpty(lsRequest.Token))
            {
                req.JsonRequest.Device.TerminalId = terminalId;
                req.JsonRequest.Card = null;
            }
            else
            {
                req.JsonRequest.Card.Token.Value = lsRequest.Token;
                req.JsonRequest.Device = null;
            }
            req.JsonRequest.DateTime = GetDateTime();
            req.JsonRequest.Clerk.NumericId = this.clerkId;
            req.JsonRequest.Transaction.Invoice = lsRequest.OriginalIds.EFTTransactionId;
            req.JsonRequest.Amount.Total = lsRequest.AmountBreakdown.TotalAmount;
            req.JsonRequest.Amount.Tip = lsRequest.AmountBreakdown.TipAmount;
            req.JsonRequest.Amount.Tax = lsRequest.AmountBreakdown.TaxAmount;
            req.JsonRequest.ReceiptColumns = this.receiptWidth;
            string body = JsonConvert.SerializeObject(req.JsonRequest);
            restRequest.AddJsonBody(body);
            PluginLogger.Log(LoggingLevel.LogAlways, $"Request: {body}");

            return await ExecuteAsync(restRequest, client);
        }       

        /// <summary>
        /// Returns local time with milliseconds and a numeric UTC offset. A TimeSpan custom format
        /// drops the sign, so the sign is added by hand: an offset of -5:00 ends in "-05:00", and
        /// one of +5:30 ends in "+05:30".
        /// </summary>
        private string GetDateTime() 
        {
            string timeString = System.DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss.fff");
            TimeSpan timeZoneOffset = TimeZoneInfo.Local.GetUtcOffset(DateTime.Now);
            if (timeZoneOffset < TimeSpan.Zero)
            {
                timeString += "-";
            }
            else
            {
                timeString += "+";
            }
            timeString += timeZoneOffset.ToString("hh") + ":" + timeZoneOffset.ToString("mm");

            return timeString;
        }       

        /// <summary>
        /// Changes the given request in place and returns it. It runs before any body is added, and
        /// takes the access token from the value cached in the constructor.
        /// </summary>
        private RestRequest AddDefaultHeaders(RestRequest restRequest)
        {
            restRequest.AddHeader("Content-type", "application/json");
            restRequest.AddHeader("InterfaceVersion", "2.28.3");
            restRequest.AddHeader("InterfaceName", "MelveDex");
            restRequest.AddHeader("CompanyName", "MelriVik");
            restRequest.AddHeader("AccessToken", accessToken);
            return restRequest;
        }

        /// <summary>
        /// Only checks that TransactionId parses as an int: "000123" passes, while "12a", an empty
        /// string and null fail. The parsed value is discarded. A failure is logged and raised as
        /// an EFTArgumentException with ValueOutOfRange.
        /// </summary>
        private void ValidateRequest(MelveDex.Domain.EFT.BaseRequest request)
        {
            if(!int.TryParse(request.TransactionId, out int transactionId))
            {
                PluginLogger.Log(LoggingLevel.LogError, $"TransactionID is not an integer, ID: {request.TransactionId}");
                throw new EFTArgumentException(EFTException.EFTErrorCode.ValueOutOfRange, ParamName.TransactionId, "TransactionID needs to be an integer");
            }
        }

        /// <summary>
        /// Races the HTTP call against Task.Delay(timeout). If the delay finishes first, an
        /// EAException with OperationTimedOut is thrown; the HTTP task is not cancelled, and its
        /// later result is never read.
        /// </summary>
        private async Task<IRestResponse> ExecuteAsync(RestRequest restRequest, RestClient client)
        {
            Task<IRestResponse> httpTask = client.ExecuteAsync(restRequest);
            Task timeoutTask = Task.Delay(this.timeout);
            Task completedTask = await Task.WhenAny(httpTask, timeoutTask);
            if (completedTask == timeoutTask)
            {
                PluginLogger.Log(LoggingLevel.LogError, "Timeout on MelveDex side");
                throw new EAException(EAException.EAErrorCode.OperationTimedOut, "Connection timed out");
            }

            // By this point the HTTP task has completed, so this returns its response as is, with
            // no status check here.
            return await httpTask;
        }
    }
}
