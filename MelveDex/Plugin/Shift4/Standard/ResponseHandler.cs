/*
 * Turns REST replies from the payment device into the domain TransactionResponse.
 * ProcessEFTResponse is the entry point: a non-OK status goes to HandleError, which throws a
 * mapped EAException or EFTException or, for a few card-read codes, returns a declined response.
 * An OK reply is deserialized and its first result is copied field by field, using small switch
 * tables for entry mode, card type, authorization status and sale flag, and the receipt texts are
 * split into lines. Receipt width and currency come from settings read once in the constructor.
 * EBTValidationResponse builds a reply from the purchase request alone to ask for the EBT type.
 */
using System;
using System.Linq;
using System.Net;
using System.Collections.Generic;
using Newtonsoft.Json;
using RestSharp;
using MelveDex.Domain;
using MelveDex.Domain.EFT;
using MelveDex.Domain.ExternalAccessoryManagement;
using MelveDex.Plugin.Shift4.Standard.JSON.Response;
using MelveDex.Core;
using DataType = MelveDex.Domain.EFT.DataType;

namespace MelveDex.Plugin.Shift4.Standard
{
    internal class ResponseHandler
    {
        private readonly int receiptWidth;
        private readonly CurrencyCode currencyCode;

        /// <summary>
        /// Both settings are captured here, so a handler keeps the width and currency in effect
        /// when it was created.
        /// </summary>
        public ResponseHandler(ISettingsService settingsService)
        {
            receiptWidth = settingsService.GetValueInt(SettingType.ReceiptLineWidth);
            currencyCode = CurrencyCodeService.Instance.GetCurrencyCode(settingsService.GetValueString(SettingType.CurrencyCode));
        }

        public TransactionResponse ProcessEFTResponse(IRestResponse response, BaseRequest baseRequest, TransactionType type)
        {
            PluginLogger.Log(LoggingLevel.Debug, $"Response: {response.Content}");

            // Only 200 counts as success; any other status, including other 2xx codes, is parsed
            // as an error reply.
            if (response.StatusCode != HttpStatusCode.OK)
            {
                ErrorResult result = JsonConvert.DeserializeObject<ErrorResult>(response.Content);

                // An empty body deserializes to null and is reported as the device being offline
                // rather than as a payment error; a body that is not valid JSON makes
                // DeserializeObject throw instead.
                if (result == null)
                {
                    PluginLogger.Log(LoggingLevel.Error, $"{response.StatusCode.ToString()}: {response.ErrorMessage}");
                    throw new EAException(EAException.EAErrorCode.DeviceOffline, "Unable to connect to the device");
                }

                return HandleError(result, baseRequest, type);
            }

            EFTResponse eftResponse = JsonConvert.DeserializeObject<EFTResponse>(response.Content);

            TransactionResponse lsResponse = new TransactionResponse();

            // Only the first result is used. A second one is just logged, and the try/catch keeps
            // a second entry without a Transaction from breaking an otherwise good reply.
            if (eftResponse.Result.Count > 1)
            {
                try
                {
                    PluginLogger.Log(LoggingLevel.Warning, $"More then one transaction was recieved [1]. Amount: {eftResponse.Result[1].Amount?.ToString()} invoice: {eftResponse.Result[1].Transaction.Invoice}");
                }
                catch (Exception e)
                {
                    PluginLogger.Log(LoggingLevel.Warning, $"Result[1] is empty: {e.Message}");
                }                
            }

            // An empty Result list makes this indexer throw ArgumentOutOfRangeException, which
            // reaches the caller.
            JSON.Response.PurchaseResult purchaseResult = eftResponse.Result[0];

            lsResponse.TransactionType = type;

            // The caller's type wins; only Unknown falls back to the reply's sale flag, e.g. flag
            // "C" gives Credit.
            if (type == TransactionType.Unknown)
            {
                lsResponse.TransactionType = GetTransactionType(purchaseResult.Transaction.SaleFlag);
            }

            lsResponse.AmountBreakdown.TotalAmount = purchaseResult.Amount.Total;
            lsResponse.AmountBreakdown.TaxAmount = purchaseResult.Amount.Tax;
            lsResponse.AmountBreakdown.TipAmount = purchaseResult.Amount.Tip;
            // Currency comes from settings, not from the reply.
            lsResponse.AmountBreakdown.CurrencyCode = currencyCode;

            lsResponse.CardDetails.CardNumber = purchaseResult.Card.Number;
            lsResponse.CardDetails.CardIssuer = GetCardType(purchaseResult.Card.Type);

            lsResponse.Token = purchaseResult.Card.Token.Value;

            // This may set TenderType for entry modes M and Q; the EBT check below runs afterwards
            // so that a request marked EBT keeps EBT.
            lsResponse = GetVerificationMethod(purchaseResult.Card.EntryMode, lsResponse);

            // Keep EBT type from request
            if (baseRequest.TenderType == TenderType.EBT)
            {
                lsResponse.TenderType = TenderType.EBT;
            }

            lsResponse.AuthorizationStatus = GetAuthStatus(purchaseResult.Transaction.ResponseCode);

            // Both IDs are taken from the request, not from the reply.
            lsResponse.Ids.TransactionId = baseRequest.TransactionId;
            lsResponse.Ids.EFTTransactionId = baseRequest.TransactionId;

            // Each receipt is built on its own, so a missing or bad entry replaces only that
            // receipt with an error line.
            lsResponse.CustomerReceipt = GetReceipt(purchaseResult.Receipt, ReceiptType.Customer, lsResponse);
            lsResponse.MerchantReceipt = GetReceipt(purchaseResult.Receipt, ReceiptType.Merchant, lsResponse);

            return lsResponse;
        }

        /// <summary>
        /// Builds a success reply without any network data. It holds a single Options verification
        /// asking for the EBT type, with amounts and transaction ID copied from the purchase
        /// request, and sets status to WaitingAdditionalInput.
        /// </summary>
        public TransactionResponse EBTValidationResponse(PurchaseRequest lsRequest)
        {
            // Ids = { ... } sets TransactionId on the Ids object the new response already holds
            // instead of creating one, so that object must be non-null after construction.
            var response = new TransactionResponse
            {
                AmountBreakdown = lsRequest.AmountBreakdown,
                AuthorizationStatus = AuthorizationStatus.WaitingAdditionalInput,
                EftMessage = "Waiting for EBT validation",
                Ids = { TransactionId = lsRequest.TransactionId },
                ResultCode = ResultCode.Success,
                TenderType = TenderType.EBT,
            };

            var ebtVerification = new Verification
            {
                DataType = DataType.Options,
                DisplayText = "Verify EBT type: cash, withdrawal or food",
                VerificationType = VerificationType.EBT
            };
            response.VerificationInfo = new List<Verification>();
            response.VerificationInfo.Add(ebtVerification);

            return response;
        }

        /// <summary>
        /// Fills in and returns the same response object. Both swipe codes 1 and 2 give
        /// MagneticStripeReader, contactless R gives Chip, and any unlisted code, null included,
        /// falls back to QuickChipRead. Only M and Q also set TenderType.
        /// </summary>
        private TransactionResponse GetVerificationMethod(string entryMode, TransactionResponse lsResponse)
        {
            switch (entryMode)
            {
                case "1": //	Card sent as plain data without reader encryption, complete track data including header and end sentinels. Requires track data in trackData field.
                    lsResponse.VerificationMethod = EFTVerificationMethod.MagneticStripeReader;
                    break;
                case "2": //	Card sent as plain data without reader encryption, service code only (not a swipe transaction).
                    lsResponse.VerificationMethod = EFTVerificationMethod.MagneticStripeReader;
                    break;
                case "C": //	Chip card read
                    lsResponse.VerificationMethod = EFTVerificationMethod.Chip;
                    break;
                case "E": //	E-wallet was used for the transaction
                    lsResponse.VerificationMethod = EFTVerificationMethod.EWallet;
                    break;
                case "M": //	Manual key entry (for accounts not requiring postal code and CVC).
                    lsResponse.VerificationMethod = EFTVerificationMethod.ManualEntry;
                    lsResponse.TenderType = TenderType.CreditCard;
                    break;
                case "Q": //	Quick Chip card read.
                    lsResponse.VerificationMethod = EFTVerificationMethod.QuickChipRead;
                    lsResponse.TenderType = TenderType.DebitCard;
                    break;
                case "R": //	Contactless (RFID) card read
                    lsResponse.VerificationMethod = EFTVerificationMethod.Chip;
                    break;
                default:
                    lsResponse.VerificationMethod = EFTVerificationMethod.QuickChipRead;
                    break;
            }
            return lsResponse;
        }        

        /// <summary>
        /// Picks the receipt entry keyed MerchantText or CustomerText and passes each line to
        /// ReceiptService.CreateLine. A missing key makes FirstOrDefault return null, so reading
        /// PrintValue throws; a null list throws in Where. The catch turns either case into a
        /// one-line receipt saying it could not be parsed. For any other ReceiptType the text stays
        /// empty, which gives one empty line.
        /// </summary>
        private Receipt GetReceipt(List<JSON.CommonObjects.Receipt> receipt, ReceiptType type, TransactionResponse lsResponse)
        {
            Receipt lsReceipt = new Receipt(type);

            string receiptText = string.Empty;

            try
            {
                string receiptItem = string.Empty;

                if (type == ReceiptType.Merchant)
                {
                    receiptItem = receipt.Where(x => x.Key == "MerchantText").FirstOrDefault().PrintValue;
                }

                if (type == ReceiptType.Customer)
                {
                    receiptItem = receipt.Where(x => x.Key == "CustomerText").FirstOrDefault().PrintValue;
                }

                // Only CRLF separates lines, so a bare LF stays inside a line;
                // StringSplitOptions.None keeps blank lines, e.g. "A\r\n\r\nB" gives A, an empty
                // line, then B.
                string[] lines = receiptItem.Split(new string[] { "\r\n" }, StringSplitOptions.None);
               
                foreach (string line in lines)
                {
                    // The signature notice line is dropped from both receipts.
                    if(line.Contains("Electronic Signature captured"))
                    {
                        continue;
                    }

                    // The ref parameters let CreateLine extend both the receipt and the text that
                    // is logged below in one pass.
                    ReceiptService.CreateLine(line, ref lsReceipt, ref receiptText, receiptWidth);
                }
          
                PluginLogger.Log(LoggingLevel.Debug, $"Receipt:\n{receiptText}");
                return lsReceipt;
            }
            catch (Exception e)
            {
                PluginLogger.Log(LoggingLevel.Error, $"Unable to parce receipt: {e.Message}");
                ReceiptService.CreateLine("Unable to parse receipt", ref lsReceipt, ref receiptText, receiptWidth);
                return lsReceipt;
            }
        }

        /// <summary>
        /// Maps two-letter card type codes to display names. Matching is case-sensitive, and
        /// anything unlisted, null included, becomes "Unknown".
        /// </summary>
        private string GetCardType(string type)
        {
            switch (type)
            {
                case "AX": return "American Express";
                case "AP": return "Alipay";
                case "BC": return "Backed Card";
                case "CI": return "Citgo";
                case "DB": return "Debit card";
                case "GC": return "Gift Card";
                case "JC": return "JCB";
                case "MC": return "Mastercard";
                case "NS": return "Discover / JCB / Novus";
                case "PL": return "Private Label";
                case "SC": return "Sears Canada";
                case "VS": return "Visa";
                case "WP": return "WeChat Pay";
                case "YC": return "IT’S YOUR CARD";
                default: return "Unknown";
            }
        }

        /// <summary>
        /// A, C and P give Approved; D, e, f and R give Refer; everything else gives Unknown.
        /// Matching is case-sensitive, so "a" or "E" become Unknown, and no code here produces
        /// Declined.
        /// </summary>
        private AuthorizationStatus GetAuthStatus(string authCode)
        {
            switch (authCode)
            {
                case var x when x == "A" ||
                                x == "C":
                    return AuthorizationStatus.Approved; // maps to Approved

                case var x when x == "P":
                    return AuthorizationStatus.Approved; // maps to Approved

                case var x when x == "D" ||
                                x == "f" ||
                                x == "e" ||
                                x == "R":
                    return AuthorizationStatus.Refer; // maps to Refer

                default:
                    return AuthorizationStatus.Unknown; // maps to Unknown
            }
        }

        /// <summary>
        /// Sale flag S gives Sale, C gives Credit, A gives AuthorizationSale; any other value gives
        /// Unknown.
        /// </summary>
        private TransactionType GetTransactionType(string type)
        {
            switch (type)
            {
                case "S":
                    return TransactionType.Sale;
                case "C":
                    return TransactionType.Credit;
                case "A":
                    return TransactionType.AuthorizationSale;
                default:
                    return TransactionType.Unknown;
            }
        }

        /// <summary>
        /// Uses only the first error entry. Most primary codes end in a thrown exception whose type
        /// and code tell the caller how to react: EFTException for parameter, card and lookup
        /// problems, and EAException for reader, connection and authentication problems. The only
        /// path that returns a response is 9601, 9551 or 9501 with a secondary code other than 20.
        /// </summary>
        public TransactionResponse HandleError(ErrorResult errorResult, BaseRequest request, TransactionType type)
        {
            // The null-conditional chain gives null for a missing Result list, an empty list or an
            // entry without Error; all three end in the throw below.
            JSON.Response.Error result = errorResult.Result?.FirstOrDefault()?.Error;
            TransactionResponse lsResponse = null;

            if (result == null)
            {
                PluginLogger.Log(LoggingLevel.Error, "Error reply contained no error entry");
                throw new EFTException(EFTException.EFTErrorCode.GeneralError, "Unexpected result received. See log for more details");
            }

            // The full message, with both codes and both texts, goes only to the log; the thrown
            // exceptions carry shorter fixed texts.
            string message = $"ErrorCode: {result.PrimaryCode}-{result.SecondaryCode} {result.ShortText} - {result.LongText}";

            PluginLogger.Log(LoggingLevel.Error, message);
            // The numeric primary code is matched as text, e.g. 9815 becomes "9815" and throws
            // TransactionNotFound.
            switch (result.PrimaryCode.ToString())
            {
                // Throw EFTException with ErrorCode: Invalid parameter
                case "9838": throw new EFTArgumentException(EFTException.EFTErrorCode.InvalidParameter, ParamName.Amount, "Total amount can not be higher than $999,999.99");

                case "9824":
                case "9036":
                case "9553":
                case "9819":
                case "9846": throw new EFTException(EFTException.EFTErrorCode.InvalidParameter, "Request parameter invalid. See log for more details");

                // Throw EFTException with ErrorCode: Decline
                case "9180": throw new EFTException(EFTException.EFTErrorCode.Decline, "PAN mismatch, use another card.");

                // Throw EFTException with ErrorCode: Decline
                case "9270": throw new EFTException(EFTException.EFTErrorCode.Decline, "Wait for customer to swipe their card");

                // Throw EFTException with ErrorCode: Decline
                case "9402":
                case "9842":
                case "9820": throw new EFTException(EFTException.EFTErrorCode.Decline, "Card failed. See log for more details");

                // Throw EFTException with ErrorCode: Decline
                case "9836": throw new EFTException(EFTException.EFTErrorCode.Decline, "Card mismatch. See log for more details"); ;

                // Throw EFTException with ErrorCode: Decline
                case "9837": throw new EFTException(EFTException.EFTErrorCode.Decline, "Card is expired or expiration date invalid"); ;

                // Throw EFTException with ErrorCode: Unsupported Card Type 
                case "9401": throw new EFTException(EFTException.EFTErrorCode.UnsupportedCardType, "Credit returns cannot be processed for debit cards.");

                // Throw EFTException with ErrorCode: Unsupported Card Type 
                case "9861": throw new EFTException(EFTException.EFTErrorCode.UnsupportedCardType, "Invalid operation. See log for more details");

                // Throw EFTException with ErrorCode: Transaction not found
                case "9815": throw new EFTException(EFTException.EFTErrorCode.TransactionNotFound, "Transaction not found");

                // Throw EAException with ErrorCode: Card reader failure
                case "9601":
                case "9551":
                case "9501":
                    // Secondary code 20 is raised as a reader failure; any other secondary code
                    // for these three primaries becomes a declined reply instead.
                    if (result.SecondaryCode == 20)
                    {
                        throw new EAException(EAException.EAErrorCode.CardReaderFailure, "Terminal was unable to read card, check card reader");
                    }

                    // Amounts and transaction ID come from the request, not from the error reply.
                    lsResponse = new TransactionResponse();
                    lsResponse.AmountBreakdown = request.AmountBreakdown;
                    lsResponse.Ids.TransactionId = request.TransactionId;

                    // 9551 gives WaitingSignatureVerification and 9601 or 9501 give Declined,
                    // while ResultCode is Declined for all three; e.g. 9551 with secondary 10
                    // gives status WaitingSignatureVerification and ResultCode Declined.
                    lsResponse.AuthorizationStatus = (result.PrimaryCode == 9551) ? AuthorizationStatus.WaitingSignatureVerification : AuthorizationStatus.Declined;

                    lsResponse.EftMessage = result.LongText;
                    lsResponse.ResultCode = ResultCode.Declined;
                    lsResponse.TransactionType = type;

                    break;

                // Throw EAException with ErrorCode: No route to device
                case "9957":
                case "2011":
                case "1001":
                case "91XX": throw new EAException(EAException.EAErrorCode.NoRouteToDevice, "Could not connect to host. See log for more details");

                // Throw EAException with ErrorCode: Communication timeout
                case "4003":
                case "9020":
                case "9023":
                case "9018":
                case "9012":
                case "9951":
                case "9960":
                case "9961": throw new EAException(EAException.EAErrorCode.CommunicationTimeout, "Connection timeout occurred. See log for more details");

                // Throw EAException with ErrorCode: Authentication failed
                case "9070":
                case "9076":
                case "9803": throw new EAException(EAException.EAErrorCode.AuthenticationFailed, "Terminal configuration invalid. See log for more details");

                case "9862":
                    // Secondary codes 2 to 5 get a specific token message; any other secondary
                    // code gets the generic configuration message. All of them are
                    // AuthenticationFailed.
                    switch (result.SecondaryCode)
                    {
                        case 2:
                            throw new EAException(EAException.EAErrorCode.AuthenticationFailed, "Access token not found, check terminal connection settings");
                        case 3:
                            throw new EAException(EAException.EAErrorCode.AuthenticationFailed, "Merchant auth token is not valid");
                        case 4:
                            throw new EAException(EAException.EAErrorCode.AuthenticationFailed, "Merchant auth token has already been used");
                        case 5:
                            throw new EAException(EAException.EAErrorCode.AuthenticationFailed, "Merchant auth token is expired");
                        default:
                            throw new EAException(EAException.EAErrorCode.AuthenticationFailed, "Terminal configuration invalid. See log for more details");
                    }

                // Throw EFTException with ErrorCode: General error
                case "9179":
                case "9271": throw new EFTException(EFTException.EFTErrorCode.GeneralError, "Unexpected result received. See log for more details");

                // Throw EFTException with ErrorCode: General error
                default: throw new EFTException(EFTException.EFTErrorCode.GeneralError, "Unexpected result received. See log for more details");
            }

            // Reached only through the break in the card-read case above; every other case throws
            // first.
            PluginLogger.Log(LoggingLevel.Debug, $"TransactionResponse: {lsResponse}");
            return lsResponse;
        }
    }
}
