/*
 * Parses the terminal's replies. CreateResponse splits a reply on the field separator and treats
 * the first three characters of each field as a tag and the rest as its value. It fills a
 * TransactionResponse from the tags it knows and reads a field with no value as a status code.
 * CreateReportResponse turns every field of a report reply into a receipt line. IsValidResponse
 * decides whether a received message is the final reply, which lets a receive loop such as
 * PrinterService's skip interim messages.
 */
using MelveDex.Core;
using MelveDex.Domain;
using MelveDex.Domain.EFT;
using System.Collections.Generic;
using System;

namespace MelveDex.Plugin.LanleNia.Standard
{
    internal class ResponseHandler
    {
        /// <summary>
        /// requestCurrencyCode is only the default currency; a DCC currency field (tag 123) later
        /// in the reply replaces it.
        /// </summary>
        public static TransactionResponse CreateResponse(string gpResponse, CurrencyCode requestCurrencyCode = CurrencyCode.Unknown)
        {
            var response = new TransactionResponse();
            response.AmountBreakdown = new AmountBreakdown();

            // StringSplitOptions.None keeps empty fields, such as the one after a trailing
            // separator; they are skipped below once NULs are removed.
            var responseFields = gpResponse.Split(new[] { Separators.FieldSeparator }, StringSplitOptions.None);

            response.AmountBreakdown.CurrencyCode = requestCurrencyCode;

            foreach (var field in responseFields)
            {
                try
                {
                    // Any NUL in a field is stripped before parsing.
                    var cleanedResponse = field.Replace("\0", "");

                    if (!string.IsNullOrEmpty(cleanedResponse))
                    {
                        // A field shorter than three characters makes Substring throw
                        // ArgumentOutOfRangeException. The catch below logs it and parsing
                        // continues with the next field.
                        var group = cleanedResponse.Substring(0, 3);
                        var value = cleanedResponse.Substring(3);

                        if (group.Length.Equals(2))
                        {
                            PluginLogger.Log(LoggingLevel.Debug, "Transaction type: " + group);
                        }

                        // A bare three-character field is a status. For example, "100" alone gives
                        // GetAuthStatus("100") = Declined, while "10000" is tag 100 with value
                        // "00", so TransactionType becomes Sale. Later fields overwrite earlier
                        // ones, so with several bare fields the last one wins.
                        if (string.IsNullOrEmpty(value))
                        {
                            response.AuthorizationStatus = GetAuthStatus(group);
                        }
                        else if (group.Equals(Tag.TransactionType))
                        {
                            response.TransactionType = GetTransactionType(value);
                        }
                        else if (group.Equals(Tag.DCCCurrencyAlphaCode))
                        {
                            response.AmountBreakdown.CurrencyCode = CurrencyCodeService.Instance.GetCurrencyCode(value);
                        }
                        else if (group.Equals(Tag.TotalAmount))
                        {
                            // A value that fails to parse leaves amount at 0, so the field becomes
                            // zero instead of failing. Example: "1091234" gives a TotalAmount of
                            // 12.34.
                            decimal.TryParse(value, out var amount);
                            response.AmountBreakdown.TotalAmount = amount / 100;
                        }
                        else if (group.Equals(Tag.TipAmount))
                        {
                            decimal.TryParse(value, out var amount);
                            response.AmountBreakdown.TipAmount = amount / 100;
                        }
                        else if (group.Equals(Tag.CashbackAmount))
                        {
                            decimal.TryParse(value, out var amount);
                            response.AmountBreakdown.CashbackAmount = amount / 100;
                        }
                        else if (group.Equals(Tag.SurchargeAmount))
                        {
                            decimal.TryParse(value, out var amount);
                            response.AmountBreakdown.SurchargeAmount = amount / 100;
                        }
                        else if (group.Equals("402"))
                        {
                            // The literal tags in this chain equal Tag.ResponseText (402),
                            // Tag.AccountNumber (302), Tag.CardType (300) and Tag.AuthId (400).
                            response.EftMessage = value;
                        }
                        else if (group.Equals("302"))
                        {
                            response.CardDetails.CardNumber = value;
                        }
                        else if (group.Equals("300"))
                        {
                            // One card type code sets both the tender type and the issuer name.
                            response.TenderType = GetTenderType(value);
                            response.CardDetails.CardIssuer = GetCardIssuer(value);
                        }
                        else if (group.Equals("400"))
                        {
                            // DataValidation falls back to the request's original id only when
                            // this field is missing or empty.
                            response.Ids.EFTTransactionId = value;
                        }
                    }
                }
                catch
                {
                    // The bare catch handles any exception thrown while reading a field, not only
                    // short data, so one bad field never stops the rest from being read.
                    PluginLogger.Log(LoggingLevel.Warning, "Data from terminal was to short, data: " + field);
                }
            }
            return response;
        }

        public static ReportResponse CreateReportResponse(string gpResponse)
        {
            var receipt = new Receipt(ReceiptType.Merchant);
            receipt.Lines = new List<ReceiptLine>();

            var responseFields = gpResponse.Split(new[] { Separators.FieldSeparator }, StringSplitOptions.None);

            foreach (var field in responseFields)
            {
                try
                {
                    // Every field, the first included, becomes one line formatted as tag:value;
                    // for example, "50212345" becomes "502:12345". Unlike CreateResponse, NULs are
                    // not removed and empty fields are not skipped, so an empty field throws here
                    // and is logged at Error level.
                    var group = field.Substring(0, 3);
                    var value = field.Substring(3);

                    var receiptLine = new ReceiptLine();
                    receiptLine.Line = string.Format("{0}:{1}", group, value);
                    receipt.Lines.Add(receiptLine);
                }
                catch
                {
                    PluginLogger.Log(LoggingLevel.Error, "Could not parse data in list: " + field);
                }
            }

            return new ReportResponse() { Receipt = receipt };
        }

        /// <summary>
        /// Maps a two-digit TransactionCardType code to a display name. An unknown code gives an
        /// empty string, not an error.
        /// </summary>
        private static string GetCardIssuer(string value)
        {
            switch (value)
            {
                case TransactionCardType.Debit:
                    return "Debit";
                case TransactionCardType.MasterCard:
                    return "MasterCard";
                case TransactionCardType.Cash:
                    return "Cash";
                case TransactionCardType.Visa:
                    return "Visa";
                case TransactionCardType.OtherCreditCard:
                    return "Other credit card";
                case TransactionCardType.Amex:
                    return "Amex";
                case TransactionCardType.DinersClub:
                    return "Diners Club";
                case TransactionCardType.DiscoverCard:
                    return "Discover Card";
                case TransactionCardType.EBTCashBenefit:
                    return "EBT Cash Benefit";
                case TransactionCardType.EBTFoodStamp:
                    return "EBT Food Stamp";
                case TransactionCardType.GiftCard:
                    return "Gift Card";
                case TransactionCardType.JCB:
                    return "JCB";
                case TransactionCardType.UnionPayCard:
                    return "Union Pay Card";
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Only six codes map to a tender. Amex and the other codes that GetCardIssuer names still
        /// fall to TenderType.Error, as does any unknown value.
        /// </summary>
        private static TenderType GetTenderType(string value)
        {
            switch (value)
            {
                case TransactionCardType.Debit:
                    return TenderType.Debit;
                case TransactionCardType.MasterCard:
                    return TenderType.Credit;
                case TransactionCardType.Cash:
                    return TenderType.Cash;
                case TransactionCardType.Visa:
                    return TenderType.Credit;
                case TransactionCardType.OtherCreditCard:
                    return TenderType.Credit;
                case TransactionCardType.GiftCard:
                    return TenderType.Gift;
                default:
                    return TenderType.Error;
            }
        }

        /// <summary>
        /// Codes follow TransactionType: 00, 01, 02, 03 and 05 are recognised, while 04 (Force) and
        /// any other value give Other.
        /// </summary>
        private static MelveDex.Domain.EFT.TransactionType GetTransactionType(string value)
        {
            switch (value)
            {
                case "00":
                    return MelveDex.Domain.EFT.TransactionType.Sale;
                case "01":
                    return MelveDex.Domain.EFT.TransactionType.PreAuth;
                case "03":
                    return MelveDex.Domain.EFT.TransactionType.Refund;
                case "05":
                    return MelveDex.Domain.EFT.TransactionType.Void;
                case "02":
                    return MelveDex.Domain.EFT.TransactionType.Completion;
                default:
                    return MelveDex.Domain.EFT.TransactionType.Other;
            }
        }

        /// <summary>
        /// Codes follow TransactionStatus. Approved and partial approval both give Authorized, and
        /// cancel by user gives UserCancelled. The decline, timeout, not-completed,
        /// record-not-found, already-voided and invalid-parameter codes give Declined. 110, 150,
        /// 310 and any unknown code give Error.
        /// </summary>
        private static AuthorizationStatus GetAuthStatus(string value)
        {
            switch (value)
            {
                case "000":
                    return AuthorizationStatus.Authorized;
                case "120":
                    return AuthorizationStatus.UserCancelled;
                case "100":
                    return AuthorizationStatus.Declined;
                case "160":
                case "300":
                    return AuthorizationStatus.Declined;
                case "010":
                    return AuthorizationStatus.Authorized;
                case "170":
                    return AuthorizationStatus.Declined;   // Record not Found
                case "130":
                    return AuthorizationStatus.Declined;
                case "180":
                    return AuthorizationStatus.Declined;
                case "140":
                    return AuthorizationStatus.Declined;
                default:
                    return AuthorizationStatus.Error;
            }
        }

        /// <summary>
        /// An empty read, or any message containing XON, counts as interim, so the caller reads
        /// again.
        /// </summary>
        public static bool IsValidResponse(string gpResponse)
        {
            if (string.IsNullOrEmpty(gpResponse) || gpResponse.Contains(Separators.XON))
            {
                return false;
            }
            return IsFinalResponse(gpResponse);
        }

        /// <summary>
        /// A third character of "1" marks a non-final message, and any other character counts as
        /// final. The message needs at least three characters, or Substring throws
        /// ArgumentOutOfRangeException; in PrinterService that becomes an EFTException.
        /// </summary>
        private static bool IsFinalResponse(string gpResponse)
        {
            if (gpResponse.Substring(2, 1) == "1")
            {
                return false;
            }
            return true;
        }
    }
}
