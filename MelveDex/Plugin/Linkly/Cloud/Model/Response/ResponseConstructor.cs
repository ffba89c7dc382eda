/*
 * Turns raw JSON text returned by the payment service into domain response objects.
 * TransResponseToTransactionResponse deserializes a transaction reply and copies its ids, card
 * details, status, amounts, tender and receipts into a TransactionResponse, using the private
 * lookup helpers to translate service codes into domain enums. SettlementResponseToReportResponse
 * does the same for settlement replies, producing a single-receipt ReportResponse. Both public
 * methods log any failure and rethrow it as an EFTException with TransactionResponseUnclear, so
 * callers only need to handle that one exception type.
 */
using System;
using System.Collections.Generic;
using MelveDex.Core;
using MelveDex.Domain;
using MelveDex.Domain.EFT;
using Newtonsoft.Json;

namespace MelveDex.Plugin.Linkly.Cloud.Model.Response
{
        internal class ResponseConstructor
        {
            // Transaction is deserialized in TransResponseToTransactionResponse
            public TransactionResponse TransResponseToTransactionResponse(string rawResponse, BaseRequest request)
            {
                try
                {
                    // A raw value of exactly "401" is never parsed as JSON; it is turned straight
                    // into a failed response.
                    if (rawResponse == "401")
                    {
                        return ProcessErrorResponse(rawResponse, request);
                    }

                    var jsonResponse = JsonConvert.DeserializeObject<LinklyTransResponse>(rawResponse);
                    var transResponse = new TransactionResponse();

                    // Ids
                    // Not empty means this is an eftdean response, need to keep the transactionId to match
                    transResponse.Ids.TransactionId = jsonResponse.Response.TxnRef != null ? jsonResponse.Response.TxnRef.Trim() : request == null ? "" : request.TransactionId;
                    transResponse.Ids.EFTTransactionId = jsonResponse.Response.RRN;
                    transResponse.Ids.TransactionDateTime = jsonResponse.Response.Date;
                    var linklyAdditionalIds = new LinklyAdditionalIds();
                    // Any null among the Caid, Catid, Pan, ResponseText, CardType, TxnFlags or
                    // PurchaseAnalysisData values read here throws. That exception is caught below
                    // and surfaces as an EFTException.
                    linklyAdditionalIds.Stan = jsonResponse.Response.Stan.ToString();
                    linklyAdditionalIds.Caid = jsonResponse.Response.Caid.ToString();
                    linklyAdditionalIds.Catid = jsonResponse.Response.Catid.ToString();
                    transResponse.Ids.AdditionalId = JsonConvert.SerializeObject(linklyAdditionalIds);

                    // Card
                    transResponse.CardDetails.CardNumber = jsonResponse.Response.Pan.Trim();
                    transResponse.CardDetails.CardExpiryDate = jsonResponse.Response.DateExpiry;

                    // AuthorizationStatus comes from the response code, but ResultCode comes
                    // separately from the Success flag, so the two can disagree.
                    transResponse.AuthorizationStatus = GetAuthorizationStatus(jsonResponse.Response.ResponseCode);
                    transResponse.EftMessage = jsonResponse.Response.ResponseCode + " " + jsonResponse.Response.ResponseText.Trim();
                    transResponse.VerificationMethod = GetVerificationMethod(jsonResponse.Response.TxnFlags.CardEntry);
                    transResponse.ResultCode = jsonResponse.Response.Success ? ResultCode.Success : ResultCode.Fail;
                    transResponse.Ids.BatchNumber = jsonResponse.Response.DateSettlement;
                    transResponse.CardDetails.CardIssuer = jsonResponse.Response.CardType.Trim();

                    // Amounts
                    transResponse.AmountBreakdown = new AmountBreakdown();
                    // The total is the sum of purchase, tip, cash and surcharge. For example, with
                    // purchase 1000, tip 200, cash 0 and surcharge 50 cents, the strings "10",
                    // "2", "0" and "0.5" are each parsed and then added.
                    transResponse.AmountBreakdown.TotalAmount = AmountService.ParseAmount(ConvertCentsToAmount(jsonResponse.Response.AmtPurchase)) + AmountService.ParseAmount(ConvertCentsToAmount(jsonResponse.Response.AmtTip)) + AmountService.ParseAmount(ConvertCentsToAmount(jsonResponse.Response.AmtCash)) + AmountService.ParseAmount(ConvertCentsToAmount(jsonResponse.Response.PurchaseAnalysisData.SUR));
                    transResponse.AmountBreakdown.CashbackAmount = AmountService.ParseAmount(ConvertCentsToAmount(jsonResponse.Response.AmtCash));
                    transResponse.AmountBreakdown.TipAmount = AmountService.ParseAmount(ConvertCentsToAmount(jsonResponse.Response.AmtTip));
                    transResponse.AmountBreakdown.SurchargeAmount = AmountService.ParseAmount(ConvertCentsToAmount(jsonResponse.Response.PurchaseAnalysisData.SUR));

                    // Tender / Transaction type
                    transResponse.TenderType = jsonResponse.Response.CardType != null ? GetCardType(jsonResponse.Response.CardName) : TenderType.Visa;
                    transResponse.TransactionType  = GetTransactionType(jsonResponse.Response.TxnType);
                    // A Currency flag of "0" yields AUD regardless of CurrencyCode.
                    transResponse.AmountBreakdown.CurrencyCode = GetCurrencyCode(jsonResponse.Response.TxnFlags.Currency, jsonResponse.Response.TxnFlags.CurrencyCode);

                    // Receipt
                    if (jsonResponse.Response.Receipts != null)
                    {
                        var receipts = new List<Receipt>();

                        foreach (var individualReceipt in jsonResponse.Response.Receipts)
                        {
                            var tempReceipt = new Receipt();
                            // A receipt whose type is neither "C" nor "M" keeps whatever
                            // ReceiptType a new Receipt has.
                            if (individualReceipt.Type == "C") tempReceipt.ReceiptType = ReceiptType.Customer;
                            else if (individualReceipt.Type == "M") tempReceipt.ReceiptType = ReceiptType.Merchant;
                            tempReceipt.Lines = new List<ReceiptLine>();

                            // A null ReceiptText throws here and ends up as an EFTException.
                            foreach (var responseLine in individualReceipt.ReceiptText)
                            {
                                tempReceipt.Lines.Add(new ReceiptLine
                                {
                                    Line = responseLine
                                });
                            }

                            receipts.Add(tempReceipt);
                        }

                        // If several receipts share a type, the last one wins its slot. Receipts
                        // of any other type are not attached to the response.
                        foreach (var receipt in receipts)
                        {
                            if (receipt.ReceiptType == ReceiptType.Customer)
                            {
                                transResponse.CustomerReceipt = receipt;
                            }
                            else if (receipt.ReceiptType == ReceiptType.Merchant)
                            {
                                transResponse.MerchantReceipt = receipt;
                            }
                        }
                    }

                    return transResponse;
                }
                catch (Exception ex)
                {
                    // Every failure, including one already wrapped by ProcessErrorResponse, is
                    // logged and wrapped again as TransactionResponseUnclear.
                    PluginLogger.Log(LoggingLevel.Error, "TransResponseToTransactionResponse exception: " + ex?.ToString());
                    throw new EFTException(EFTException.EFTErrorCode.TransactionResponseUnclear, "Could not parse the response from the terminal", ex);
                }
            }

            /// <summary>
            /// Builds a failed response that keeps the request's transaction id and tender type. A
            /// null request throws on first use, and that exception is rewrapped as an
            /// EFTException.
            /// </summary>
            private TransactionResponse ProcessErrorResponse(string errorCode, BaseRequest request)
            {
                try
                {
                    var errorResponse = new TransactionResponse();
                    errorResponse.Ids.TransactionId = request.TransactionId;
                    errorResponse.AuthorizationStatus = AuthorizationStatus.Failure;
                    errorResponse.ResultCode = ResultCode.Fail;
                    errorResponse.TenderType = request.TenderType;

                    // Only "401" sets a message; any other code leaves EftMessage unset.
                    if (errorCode == "401")
                    {
                        errorResponse.EftMessage = "Unauthorized. Please try again.";
                    }

                    return errorResponse;
                }
                catch (Exception ex)
                {
                    PluginLogger.Log(LoggingLevel.Error, "ProcessErrorResponse exception: " + ex?.ToString());
                    throw new EFTException(EFTException.EFTErrorCode.TransactionResponseUnclear, "Could not parse the response from the terminal", ex);
                }
            }

            
            // Settlement is deserialized in SettlementResponseToReportResponse
            public ReportResponse SettlementResponseToReportResponse(string rawResponse, ReceiptType type)
            {
                try
                {
                    var jsonResponse = JsonConvert.DeserializeObject<SettlementResponse>(rawResponse);

                    // An unsuccessful settlement is thrown inside the try block, so the catch
                    // below wraps it again. The caller then receives TransactionResponseUnclear,
                    // with the TransResponseInvalidNotSpecific exception as its inner exception.
                    if (jsonResponse.Response.Success != true)
                    {
                        PluginLogger.Log(LoggingLevel.Error, string.Format("Could not complete {0}: {1}", type, jsonResponse.Response.ResponseText));
                        throw new EFTException(EFTException.EFTErrorCode.TransResponseInvalidNotSpecific, string.Format("Could not complete {0}", type));
                    }

                    var receiptMessage = string.Empty;

                    // The receipt takes the type the caller passed in, and SettlementData is
                    // handed to ReceiptService.CreateLine to fill it.
                    var resultReceipt = new Receipt(type);
                    ReceiptService.CreateLine(jsonResponse.Response.SettlementData, ref resultReceipt, ref receiptMessage);
                    
                    return new ReportResponse { Receipt = resultReceipt };
                }
                catch (Exception ex)
                {
                    PluginLogger.Log(LoggingLevel.Error, string.Format("Failed to process settlement response: {0}", ex));
                    throw new EFTException(EFTException.EFTErrorCode.TransactionResponseUnclear, "Could not parse the response from the terminal", ex);
                }
            }

            // Helpers
            private AuthorizationStatus GetAuthorizationStatus(string responseCode)
            {
                // "00" and "08" both count as approved and "PF" is an offline approval. A null
                // code, or any code not listed, maps to Unknown.
                switch (responseCode)
                {
                    case "00":
                        return AuthorizationStatus.Success;
                    case "08":
                        return AuthorizationStatus.Success;
                    case "PF":
                        return AuthorizationStatus.OfflineSuccess;
                    case "TM":
                        return AuthorizationStatus.Timeout;
                    case "30":
                        return AuthorizationStatus.Failure;
                    default:
                        return AuthorizationStatus.Unknown;
                }
            }

            private EFTVerificationMethod GetVerificationMethod(string cardEntry)
            {
                // Only a CardEntry of "0" means signature; every other value, including null,
                // gives None.
                if (cardEntry == "0")
                    return EFTVerificationMethod.Signature;
                else
                    return EFTVerificationMethod.None;
            }

            private string ConvertCentsToAmount(int cents)
            {
                 // This divides by 100 in floating point and formats the result, so 1250 gives
                 // "12.5" and 5 gives "0.05".
                 return (cents / 100d).ToString();
            }

            private TenderType GetCardType(string cardName)
            {
                // The name is trimmed before matching, so padded codes such as " 01" still match;
                // a null name throws.
                switch (cardName.Trim())
                {
                    case "00":
                        return TenderType.Visa;
                    case "01":
                        return TenderType.Mastercard;
                    case "12":
                        return TenderType.Visa; // Linkly's spec does not contain Visa Smartpay, seems like 12 is the correct value
                    default:
                        return TenderType.None;
                }
            }

            private TransactionType GetTransactionType(string txnName)
            {
                // Only "P" and "R" are recognised. Anything else, including null, becomes Unknown.
                switch (txnName)
                {
                    case  "P":
                        return TransactionType.Purchase;
                    case  "R":
                        return TransactionType.Refund;
                    default:
                        return TransactionType.Unknown;
                }
            }

            private Domain.CurrencyCode GetCurrencyCode(string respCurrency, string respCurrencyCode)
            {

                // Currency "0" is checked first. Otherwise CurrencyCode must exactly equal the
                // name of a Domain.CurrencyCode member, and if nothing matches the result is ERR.
                if (respCurrency == "0")
                    return Domain.CurrencyCode.AUD;

                foreach (var enum_value in Enum.GetValues(typeof(Domain.CurrencyCode)))
                    if (respCurrencyCode == enum_value.ToString())
                        return (Domain.CurrencyCode)enum_value;

                return Domain.CurrencyCode.ERR;
            }
        }
 }
