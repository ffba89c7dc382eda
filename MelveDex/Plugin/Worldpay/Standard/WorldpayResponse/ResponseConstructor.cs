/*
 * Builds a TransactionResponse, or a ReportResponse for report codes, from the payment client's
 * key=value reply and its receipt text. Callers register receipts first through RegisterReceipt or
 * RegisterReceipts, which build Receipt objects and may capture a currency code. ProcessResponse
 * then parses the reply into a dictionary and dispatches on the type code to one mapper. Each
 * mapper fills ids, type, status, amounts and card fields, and the receipts' mandatory flags are
 * recomputed afterwards. The three Process...Response methods for signature, voice and cashback
 * set referral state directly and read no reply text. All methods share the TransactionResponse,
 * the currencyCode field and one ReceiptParser across calls.
 */
using System;
using System.Collections.Generic;
using MelveDex.Domain;
using MelveDex.Domain.EFT;
using MelveDex.Core;
using System.Text.RegularExpressions;

namespace MelveDex.Plugin.Worldpay.Standard.WorldpayResponse
{
    /// <summary>
    /// One instance accumulates state across calls: only the constructor creates
    /// TransactionResponse, so a second ProcessResponse on the same instance writes over fields
    /// left by the first instead of starting fresh.
    /// </summary>
    internal class ResponseConstructor
    {
        /// <summary>
        /// Used for three jobs: building receipts, reading a currency code from a receipt, and
        /// reading the transaction type from the merchant receipt text for code 22.
        /// </summary>
        private readonly ReceiptParser receiptParser;
        

        #region Public properties

        /// <summary>
        /// Created in the constructor, so the register methods can pass it to the mandatory checks
        /// before any reply has been processed.
        /// </summary>
        public TransactionResponse TransactionResponse { get; set; }

        /// <summary>
        /// Set only by the X and Z report paths (codes 36 and 37); it stays null after any other
        /// code.
        /// </summary>
        public ReportResponse ReportResponse { get; set; }

        #endregion

        #region Fields

        /// <summary>
        /// Only RegisterReceipt updates this field; RegisterReceipts leaves it alone.
        /// CreateAmountBreakdown copies it into every breakdown, so amounts built before any
        /// receipt yields a code carry Unkown.
        /// </summary>
        private CurrencyCode currencyCode = CurrencyCode.Unkown;
        #endregion

        #region Constructors

        public ResponseConstructor()
        {
            // One parser per instance, reused by every receipt and by the last-transaction lookup.
            this.receiptParser = new ReceiptParser();
            // Starts with no status or type, so mandatory checks made at receipt registration see
            // an empty response.
            this.TransactionResponse = new TransactionResponse();
        }


        #endregion

        #region Public methods

        /// <summary>
        /// The currency code is taken from the first receipt that yields one and is not overwritten
        /// by later receipts.
        /// </summary>
        public void RegisterReceipt(ReceiptType receiptType, string rawReceipt)
        {
            // Any other receipt type, such as a report receipt, falls through both branches and is
            // ignored.
            if (receiptType.Equals(ReceiptType.CustomerReceipt))
            {
                // The mandatory flag here is judged against the response as it stands, which
                // before ProcessResponse has no status yet; ProcessResponse judges it again for
                // receipts with more than one line.
                TransactionResponse.CustomerReceipt = receiptParser.CreateReceipt(ReceiptType.CustomerReceipt, rawReceipt, ReceiptService.CheckIfMandatoryToPrintCustomerReceipt(TransactionResponse));
                // If the customer receipt yields Unkown, a merchant receipt registered later still
                // gets a chance to supply the code.
                if (this.currencyCode.Equals(CurrencyCode.Unkown))
                {
                    currencyCode = receiptParser.GetCurrencyCodeFromReceipt(TransactionResponse.CustomerReceipt);
                }
            }
            else if (receiptType.Equals(ReceiptType.MerchantReceipt))
            {
                TransactionResponse.MerchantReceipt = receiptParser.CreateReceipt(ReceiptType.MerchantReceipt, rawReceipt, ReceiptService.CheckIfMandatoryToPrintMerchantReceipt(TransactionResponse));
                if (this.currencyCode.Equals(CurrencyCode.Unkown))
                {
                    currencyCode = receiptParser.GetCurrencyCodeFromReceipt(TransactionResponse.MerchantReceipt);
                }

            }
        }

        /// <summary>
        /// Both halves use the customer-receipt mandatory check.
        /// </summary>
        public void RegisterReceipts(string rawReceipt)
        {
            // Both halves are cut from the same raw text; the merchant half is built first, and
            // neither call touches currencyCode.
            TransactionResponse.MerchantReceipt = receiptParser.CreateReceiptMerchantRecipt(rawReceipt, ReceiptService.CheckIfMandatoryToPrintCustomerReceipt(TransactionResponse));
            TransactionResponse.CustomerReceipt = receiptParser.CreateReceiptCustomerRecipt(rawReceipt, ReceiptService.CheckIfMandatoryToPrintCustomerReceipt(TransactionResponse));             
        }
        
        /// <summary>
        /// Receipts should be registered before this runs: amounts take the currency code found in
        /// them, and the last-transaction branch reads the merchant receipt.
        /// </summary>
        public void ProcessResponse(string rawResponse)
        {
            // Keys map to raw string values; a key that is missing from the reply later reads as
            // null.
            var response = Response2Dict(rawResponse);

            // The value of key 2 selects the mapper; codes 23 and unknown codes leave the response
            // unchanged apart from the mandatory re-check below.
            switch (GetDictionaryValue(response, Keys.TransactionType))
            {
                // Codes 0, 12 and 1 share one mapper, which rereads the code itself to choose the
                // transaction type and how card details are filled.
                case "0":
                    DictToPaymentResponse(response);
                    break;

                case "12":
                    DictToPaymentResponse(response);
                    break;

                case "1":
                    DictToPaymentResponse(response);
                    break;

                case "2":
                    DictToFinalizePreAuthResponse(response);
                    break;

                // Codes 20 and 13 share the refund mapper; it rereads the code to tell 13 apart.
                case "20":
                    DictToRefundResponse(response);
                    break;

                case "13":
                    DictToRefundResponse(response);
                    break;

                // Code 3 is mapped as a void and fills only ids, status and amounts.
                case "3":
                    DictToVoidResponse(response);
                    break;

                // The report branches fill ReportResponse and leave the transaction fields of
                // TransactionResponse untouched.
                case "36":
                    ProcessXReportResponse(response);
                    break;

                case "37":
                    ProcessZReportResponse(response);
                    break;
                // Needs the merchant receipt registered beforehand, because the type comes from
                // its text.
                case "22":
                    DictToLastTransactionResponse(response);
                    break;
                case "23":
                    break;
                // A reply with no type key gives null here; a null string matches no case label
                // and lands in this default.
                default:
                    break;
            }

            // Mandatory is re-evaluated only now, after status and type are set, and only for
            // receipts with more than one line.
            if (TransactionResponse.CustomerReceipt != null && TransactionResponse.CustomerReceipt.Lines.Count > 1)
            {
                // Runs after the mapper, so the check now sees the final status, type and amounts.
                // Receipts of zero or one line keep the flag from registration.
                TransactionResponse.CustomerReceipt.Mandatory = ReceiptService.CheckIfMandatoryToPrintCustomerReceipt(TransactionResponse);
            }

            if (TransactionResponse.MerchantReceipt != null && TransactionResponse.MerchantReceipt.Lines.Count > 1)
            {
                TransactionResponse.MerchantReceipt.Mandatory = ReceiptService.CheckIfMandatoryToPrintMerchantReceipt(TransactionResponse);
            }
        }

        /// <summary>
        /// Marks a referral awaiting a yes or no signature check; the merchant receipt is forced to
        /// print.
        /// </summary>
        public void ProcessSignatureVerificationResponse()
        {
            // Unlike ProcessResponse, the three referral methods parse no reply text; they only
            // set state on the current response.
            PluginLogger.Log(LoggingLevel.Information, "ProcessSignatureVerificationResponse");
            TransactionResponse.TransactionType = TransactionType.Authorize;
            TransactionResponse.AuthorizationStatus = AuthorizationStatus.Referral;
            TransactionResponse.ResultCode = ResultCode.Referal;
            TransactionResponse.EftMessage = "Signature Verification Needed";
            // VerificationInfo must already exist on the response, since the code adds to it
            // without a null check. DisplayText copies the message set just above.
            TransactionResponse.VerificationInfo.Add(new Verification
            {
                DataType = DataType.Boolean,
                DisplayText = TransactionResponse?.EftMessage,
                VerificationType = VerificationType.Signature
            });

            // The merchant receipt may not be registered yet; in that case nothing is forced and
            // no error is raised.
            if (TransactionResponse.MerchantReceipt != null)
            {
                TransactionResponse.MerchantReceipt.Mandatory = true;
            }
        }

        /// <summary>
        /// A referral awaiting voice authorisation entered as text.
        /// </summary>
        public void ProcessVoiceAuthenticationResponse()
        {
            // Sets the same type and status as the signature case, but with a different result
            // code and a text entry in place of a yes/no answer.
            PluginLogger.Log(LoggingLevel.Information, "ProcessVoiceAuthenticationResponse");
            TransactionResponse.TransactionType = TransactionType.Authorize;
            TransactionResponse.AuthorizationStatus = AuthorizationStatus.Referral;
            TransactionResponse.ResultCode = ResultCode.VoiceAuthentication;
            TransactionResponse.EftMessage = "Voice Authentication Needed";
            TransactionResponse.VerificationInfo.Add(new Verification
            {
                DataType = DataType.Text, 
                DisplayText = TransactionResponse?.EftMessage,
                VerificationType = VerificationType.VoiceReferral
            });
        }

        /// <summary>
        /// A referral awaiting a numeric cashback entry.
        /// </summary>
        public void ProcessCashbackConfirmationResponse()
        {
            // The verification expects a number; the Verification object sets no bounds on it.
            PluginLogger.Log(LoggingLevel.Information, "ProcessCashbackConfirmationResponse");
            TransactionResponse.TransactionType = TransactionType.Authorize;
            TransactionResponse.AuthorizationStatus = AuthorizationStatus.Referral;
            TransactionResponse.ResultCode = ResultCode.CashbackConfirmation;
            TransactionResponse.EftMessage = "Cashback Confirmation Needed";
            TransactionResponse.VerificationInfo.Add(new Verification
            {
                DataType = DataType.IntegerBetween,
                DisplayText = TransactionResponse?.EftMessage,
                VerificationType = VerificationType.NumericalEntry,
            });
        }
        #endregion


        #region Private methods
        /// <summary>
        /// Reads the type from the merchant receipt text; that receipt must be registered first or
        /// this throws on null.
        /// </summary>
        private void DictToLastTransactionResponse(Dictionary<string, string> response)
        {
            // Null when the reply has no transaction id key.
            TransactionResponse.Ids.TransactionId = GetDictionaryValue(response, Keys.TransactionId);
            // Only the type is taken here; the status, amounts and card fields keep whatever
            // values they already held.
            TransactionResponse.TransactionType = receiptParser.GetTransactionTypeFromReceipt( TransactionResponse.MerchantReceipt);
        }
        
        private void DictToPaymentResponse(Dictionary<string, string> response)
        {
            // Both ids are null when their keys are absent from the reply.
            TransactionResponse.Ids.TransactionId = GetDictionaryValue(response, Keys.TransactionId);
            TransactionResponse.Ids.EFTTransactionId = GetDictionaryValue(response, Keys.EFTTransactionId);

            // Not null here, because ProcessResponse only routes here after matching this value
            // against a case.
            var transactionType = GetDictionaryValue(response, Keys.TransactionType);

            // Code 1 maps to CashAdvance; codes 0 and 12 map to Authorize.
            if (transactionType == "1")
            {
                // Any code other than 1 that reaches this method, which means 0 or 12, takes the
                // else branch.
                TransactionResponse.TransactionType = TransactionType.CashAdvance; // voice sale type
            }
            else
            {
                TransactionResponse.TransactionType = TransactionType.Authorize; //normal sale
            }

            // Status 20 can change the type to AuthorizeCaptureCompletion here, which the branch
            // below depends on.
            SetResponseItems(GetDictionaryValue(response, Keys.AuthorizationStatus));
            // Built after SetResponseItems, so a parse failure raised here comes after the status
            // has already been set.
            TransactionResponse.AmountBreakdown = CreateAmountBreakdown(response);
            TransactionResponse.CardDetails.CardNumber = GetDictionaryValue(response, Keys.MaskedCardNumber);
            TransactionResponse.CardDetails.CardExpiryDate = GetDictionaryValue(response, Keys.CardExpiryDate);
            // The token is copied only when the key is present; otherwise it becomes null.
            TransactionResponse.Token = GetDictionaryValue(response, Keys.TokenReference);

            // Code 12 takes the issuer from the application label and sets the mail-order
            // verification method; tender type is left unset.
            if (transactionType.Equals("12"))
            {
                // For code 12 the issuer text comes straight from the application label, not from
                // the issuer-code lookup.
                TransactionResponse.CardDetails.CardIssuer = GetDictionaryValue(response, Keys.CardDataElementApplicationLabel);
                TransactionResponse.VerificationMethod = EFTVerificationMethod.MailelectronicCommeCommerceIndicator;
            }
            else if (TransactionResponse.TransactionType.Equals(TransactionType.AuthorizeCaptureCompletion))
            {
                // Reached only when status 20 has just set this type; the tender type and
                // verification method stay unset.
                TransactionResponse.CardDetails.CardIssuer = GetDictionaryValue(response, Keys.CardDataElementApplicationLabel);
            }
            else
            {
                // An issuer code not listed gives "Unknown" and TenderType.Unknown.
                TransactionResponse.CardDetails.CardIssuer = CardType.GetCardType(GetDictionaryValue(response, Keys.CardIssuerCode));
                // Tender type and issuer both derive from the same issuer code, so the two always
                // agree.
                TransactionResponse.TenderType = CardType.GetCardTenderType(GetDictionaryValue(response, Keys.CardIssuerCode));
                // The verification method is looked up from the verification method key; a missing
                // key passes null to the lookup.
                TransactionResponse.VerificationMethod = CardVerificationMethod.GetVerificationMethod(GetDictionaryValue(response, Keys.CardVerificationMethod));
            }
        }

        private void DictToRefundResponse(Dictionary<string, string> response)
        {
            // Same id handling as for payments. Status 20 in SetResponseItems would replace the
            // Refund type set below.
            TransactionResponse.Ids.TransactionId = GetDictionaryValue(response, Keys.TransactionId);
            TransactionResponse.Ids.EFTTransactionId = GetDictionaryValue(response, Keys.EFTTransactionId);
            TransactionResponse.TransactionType = TransactionType.Refund;
            SetResponseItems(GetDictionaryValue(response, Keys.AuthorizationStatus));
            TransactionResponse.AmountBreakdown = CreateAmountBreakdown(response);
            TransactionResponse.CardDetails.CardNumber = GetDictionaryValue(response, Keys.MaskedCardNumber);
            TransactionResponse.CardDetails.CardExpiryDate = GetDictionaryValue(response, Keys.CardExpiryDate);
            TransactionResponse.Token = GetDictionaryValue(response, Keys.TokenReference);

            // Code 13 handles refunds the same way code 12 handles sales.
            if (GetDictionaryValue(response, Keys.TransactionType).Equals("13"))
            {
                //manual refund
                TransactionResponse.CardDetails.CardIssuer = GetDictionaryValue(response, Keys.CardDataElementApplicationLabel);
                // Tender type is not set on this path, unlike on the code 20 path.
                TransactionResponse.VerificationMethod = EFTVerificationMethod.MailelectronicCommeCommerceIndicator;
            }
            else
            {
                // Issuer and tender type are looked up from the issuer code, as in the payment
                // mapper's default branch.
                TransactionResponse.CardDetails.CardIssuer = CardType.GetCardType(GetDictionaryValue(response, Keys.CardIssuerCode));
                TransactionResponse.TenderType = CardType.GetCardTenderType(GetDictionaryValue(response, Keys.CardIssuerCode));
                TransactionResponse.VerificationMethod = CardVerificationMethod.GetVerificationMethod(GetDictionaryValue(response, Keys.CardVerificationMethod));
            }
        }

        /// <summary>
        /// Voids carry no card details, token or verification method.
        /// </summary>
        private void DictToVoidResponse(Dictionary<string, string> response)
        {
            // Only ids, status and amounts are set; card fields keep whatever values they held
            // before.
            TransactionResponse.Ids.TransactionId = GetDictionaryValue(response, Keys.TransactionId);
            TransactionResponse.Ids.EFTTransactionId = GetDictionaryValue(response, Keys.EFTTransactionId);
            TransactionResponse.TransactionType = TransactionType.Void;
            SetResponseItems(GetDictionaryValue(response, Keys.AuthorizationStatus));
            TransactionResponse.AmountBreakdown = CreateAmountBreakdown(response);
            
        }

        /// <summary>
        /// Reached for code 2.
        /// </summary>
        private void DictToFinalizePreAuthResponse(Dictionary<string, string> response)
        {
            TransactionResponse.Ids.TransactionId = GetDictionaryValue(response, Keys.TransactionId);
            TransactionResponse.Ids.EFTTransactionId = GetDictionaryValue(response, Keys.EFTTransactionId);
            // Set before SetResponseItems; status 20 would set this same type again.
            TransactionResponse.TransactionType = TransactionType.AuthorizeCaptureCompletion;
            SetResponseItems(GetDictionaryValue(response, Keys.AuthorizationStatus));
            TransactionResponse.AmountBreakdown = CreateAmountBreakdown(response);
            TransactionResponse.CardDetails.CardNumber = GetDictionaryValue(response, Keys.MaskedCardNumber);
            TransactionResponse.CardDetails.CardExpiryDate = GetDictionaryValue(response, Keys.CardExpiryDate);
            // The issuer is the raw application label text; no tender type is derived.
            TransactionResponse.CardDetails.CardIssuer = GetDictionaryValue(response, Keys.CardDataElementApplicationLabel);
            // Finalised pre-authorisations are always reported as chip and PIN.
            TransactionResponse.VerificationMethod = EFTVerificationMethod.ChipAndPin;
        }

        /// <summary>
        /// The batch report in key 48 is split into receipt lines; report receipts are never
        /// mandatory.
        /// </summary>
        private void ProcessXReportResponse(Dictionary<string, string> response)
        {
            // X reports use ReportResponse only; the shared TransactionResponse is not touched.
            PluginLogger.Log(LoggingLevel.Information, "ProcessXReportResponse");
            // Null when key 48 is absent, and that null is passed straight to the parser.
            var rawData = GetDictionaryValue(response, Keys.BatchReport);
            Receipt receipt = receiptParser.CreateReceipt(ReceiptType.ReportReceipt, rawData, false);
            // Replaces any report built earlier by this instance.
            this.ReportResponse = new ReportResponse { Receipt = receipt };
        }

        private void ProcessZReportResponse(Dictionary<string, string> response)
        {
            // Same as the X report, but the receipt type tells the parser to build a Z report
            // receipt.
            PluginLogger.Log(LoggingLevel.Information, "ProcessZReportResponse");
            var rawData = GetDictionaryValue(response, Keys.BatchReport);
            Receipt receipt = receiptParser.CreateReceipt(ReceiptType.ZReportReceipt, rawData, false);
            this.ReportResponse = new ReportResponse { Receipt = receipt };
        }

        /// <summary>
        /// Always overwrites EftMessage at the end, so the busy text set for 42 and 44 is replaced
        /// by the text from GetEFTMessage.
        /// </summary>
        private void SetResponseItems(string AuthStatus)
        {
            // Compared as strings, so "01" or " 1" match no branch and fall to Failed.
            if (AuthStatus == "1" || AuthStatus == "2" || AuthStatus == "3") // Approved Online, Approved Offline, Approved Manual
            {
                TransactionResponse.AuthorizationStatus = AuthorizationStatus.Accepted;
                TransactionResponse.ResultCode = ResultCode.Succeeded;
            }
            else if (AuthStatus == "20")
            {
                // Because every mapper calls this method, status 20 replaces whatever type the
                // mapper chose, including Refund or Void.
                TransactionResponse.TransactionType = TransactionType.AuthorizeCaptureCompletion; //Pre-Sale Completed
                TransactionResponse.AuthorizationStatus = AuthorizationStatus.Accepted;
                TransactionResponse.ResultCode = ResultCode.Succeeded;
            }
            else if (AuthStatus == "42" || AuthStatus == "44") // status busy or not connected
            {
                // The AuthorizationStatus and ResultCode set in this branch are kept; only the
                // message is replaced later in the method.
                TransactionResponse.EftMessage = "Device is not connected or busy";
                TransactionResponse.AuthorizationStatus = AuthorizationStatus.Error;
                TransactionResponse.ResultCode = ResultCode.Failed;
            }
            else if (AuthStatus == "9") // Canceled
            {
                // A cancel counts as a successful call with a declined authorisation.
                TransactionResponse.AuthorizationStatus = AuthorizationStatus.Declined;
                // For example, a sale with status "9" ends as Declined with ResultCode Succeeded
                // and the message "Cancelled".
                TransactionResponse.ResultCode = ResultCode.Succeeded;
            }
            else
            {
                // ResultCode is left as it was for every other status.
                TransactionResponse.AuthorizationStatus = AuthorizationStatus.Failed;
            }
            // For example, "4" gives "Declined Online", "99" gives "99", and a null status returns
            // null.
            TransactionResponse.EftMessage = GetEFTMessage(AuthStatus);
        }

        /// <summary>
        /// Amounts arrive in minor units, e.g. "1250" becomes 12.50; a value that does not parse
        /// becomes 0, and an absent key leaves the field at its default.
        /// </summary>
        private AmountBreakdown CreateAmountBreakdown(Dictionary<string, string> resposneDict)
        {
            // Only EngineException is caught and rewrapped as an EFTException with
            // UnableToParseResponse; any other exception passes through unchanged.
            try
            {
                AmountBreakdown amountBreakdown = new AmountBreakdown();
                // Each lookup below overwrites s, setting it to null when the key is absent.
                string s = String.Empty;

                if (GetDictionaryValue(resposneDict, Keys.TotalAmount, out s))
                {
                    // The parse result is ignored; on failure totalAmount is 0, so the total
                    // becomes 0 instead of staying unset.
                    decimal.TryParse(s, out decimal totalAmount);
                    // Decimal division gives exact results, for example "5" becomes 0.05 and "100"
                    // becomes 1.
                    amountBreakdown.TotalAmount = totalAmount / 100;
                }

                if (GetDictionaryValue(resposneDict, Keys.GratuityAmount, out s))
                {
                    decimal.TryParse(s, out decimal tipAmount);
                    // The tip comes from the gratuity key; the same rules apply as for the total.
                    amountBreakdown.TipAmount = tipAmount / 100;
                }

                if (GetDictionaryValue(resposneDict, Keys.CashbackAmount, out s))
                {
                    decimal.TryParse(s, out decimal cashbackAmount);
                    // Same handling as the total; an absent key leaves CashbackAmount at its
                    // default.
                    amountBreakdown.CashbackAmount = cashbackAmount / 100;
                }

                // Applied whether or not any amount key was present.
                amountBreakdown.CurrencyCode = this.currencyCode;

                return amountBreakdown;
            }
            catch (EngineException e)
            {
                PluginLogger.Log(LoggingLevel.Error, "Exception in CreateAmountBreakdown (" + e.Message + ")");
                throw new EFTException(EFTException.EFTErrorCode.UnableToParseResponse, "Could not parse the response from the terminal", e);
            }
        }

        /// <summary>
        /// Lines are split on LF; a trailing CR stays on the value. Duplicate keys or lines without
        /// '=' are logged and skipped.
        /// </summary>
        private static Dictionary<string, string> Response2Dict(string rawResponse)
        {
            // A later duplicate key never replaces an earlier one, so the first occurrence wins.
            Dictionary<string, string> retVal = new Dictionary<string, string>();

            // A null rawResponse throws here, before any per-line handling.
            foreach (string rawReponseLine in rawResponse.Split('\n'))
            {
                if (!string.IsNullOrWhiteSpace(rawReponseLine))
                {
                    // Splits on every '=', not just the first; the branch below puts any extra
                    // pieces back together.
                    string[] parts = rawReponseLine.Split('=');
                    try
                    {
                        // Joins everything after the first '=' back together, e.g. "48=A=B" gives
                        // "A=B"; parts equal to the key text are dropped as well.
                        if (parts.Length > 2)
                        {
                            string longString = string.Empty;
                            foreach (var str in parts)
                            {
                                if (!str.Equals(parts[0]))
                                {
                                    // For example, "48=A==B" splits into "48", "A", "" and "B";
                                    // the empty piece is kept, so the value rebuilds as "A==B".
                                    longString += ((longString.Length > 0) ? "=" : string.Empty) + str;
                                }

                            }
                            // Add throws on a duplicate key; the catch below logs it and skips the
                            // line.
                            retVal.Add(parts[0], longString);
                        }
                        else
                        {
                            // A line with no '=' has one part and throws here; "7=" stores an
                            // empty string under key 7.
                            retVal.Add(parts[0], parts[1]);
                        }

                    }
                    catch
                    {
                        PluginLogger.Log(LoggingLevel.Warning, "Could not get pair from \"" + rawReponseLine + "\" to a dict");
                    }
                }
            }
            
            // May be empty when every line was blank or was skipped.
            return retVal;
        }

        /// <summary>
        /// Returns false when the key is absent; the out value is then null.
        /// </summary>
        private bool GetDictionaryValue(Dictionary<string, string> data, string key, out string stringValue)
        {
            // Overwritten by TryGetValue, which sets null when the key is absent.
            stringValue = String.Empty;
            return data.TryGetValue(key, out stringValue);
        }

        /// <summary>
        /// Returns null, not an empty string, when the key is absent.
        /// </summary>
        private string GetDictionaryValue(Dictionary<string, string> data, string key)
        {
            string s = string.Empty;
            // The return value is discarded; s becomes null on a miss.
            data.TryGetValue(key, out s);
            return s;
        }

        /// <summary>
        /// Text that is not a number parses to 0 and falls to the default, which returns the code
        /// unchanged.
        /// </summary>
        private string GetEFTMessage(string authorizationCode)
        {
            // The parse result is ignored; on failure statusCode is 0, which shares the default
            // case with the code "0" itself.
            Int32.TryParse(authorizationCode, out int statusCode);

            switch (statusCode)
            {
                case 1:
                    return "Approved Online";

                case 2:
                    return "Approved Offline";

                case 3:
                    return "Approved Manual (Referral)";

                case 4:
                    return "Declined Online";

                case 5:
                    return "Declined Offline";

                case 9:
                    return "Cancelled";

                case 10:
                    return "Transaction performed (1)";

                case 16:
                    return "Capture Card, declined online";

                case 17:
                    return "Terminal Recovery, Keyed By Merchant Success";

                case 19:
                    return "Transaction Aborted";

                case 20:
                    return "Pre sales completed";

                case 21:
                    return "Pre sales rejected";

                case 22:
                    return "Card number not matched";

                case 23:
                    return "Expiry date not matched";

                case 24:
                    return "Invalid transaction state";

                case 25:
                    return "Transaction not valid for requested operation";

                case 26:
                    return "Invalid PGTR";

                case 27:
                    return "Invalid Merchant";

                case 28:
                    return "Invalid Terminal";

                case 29:
                    return "Merchant status is not valid";

                case 30:
                    return "Invalid card number";

                case 31:
                    return "Expired Card";

                case 32:
                    return "Pre valid card";

                case 33:
                    return "Invalid issue number";

                case 34:
                    return "Invalid card expiry date";

                case 35:
                    return "Invalid start date";

                case 36:
                    return "Card not accepted";

                case 37:
                    return "Transaction not allowed";

                case 38:
                    return "Cash back not allowed";

                case 42:
                    return "Status Busy";

                case 43:
                    return "Status Not Busy";

                case 44:
                    return "Pinpad is not connected";

                case 45:
                    return "Pinpad is connected";

                case 50:
                    return "AVS details required";

                // Unlisted codes such as 6 or 99 return their own text, so callers may receive a
                // bare number as the message.
                default:
                    return authorizationCode;
            }
        }
        #endregion
    }
}
