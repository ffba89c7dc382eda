/*
 * Turns a semicolon-separated reply from the SytaRen terminal into a TransactionResponse.
 * GetTransactionResponse splits the reply and picks a positional mapper by transaction type to
 * fill a SytaRenResponse. The small Get* translators then turn that object's raw strings into
 * domain values. Each mapper reads fields by index through CheckValue, so a reply with too few
 * fields yields empty strings rather than an index error. Receipts are built last from the raw
 * receipt text, after every other field of the response has been set, and any exception other than
 * an EngineException leaves as an EFTException with InvalidResponseData.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using MelveDex.Core;
using MelveDex.Domain;
using MelveDex.Domain.EFT;

namespace MelveDex.Plugin.SytaRen.Standard
{
    internal static class ProcessResponse
    {
        /// <summary>
        /// Index positions differ by type, and only the Payment mapper fills AcquirerCode, so
        /// Refund, Void and inquiry replies reach GetTenderType with whatever that property holds
        /// by default.
        /// </summary>
        public static TransactionResponse GetTransactionResponse(string response, TransactionType type)
        {
            try
            {
                // Split keeps empty entries, so an empty field between two semicolons still takes
                // up its index and the positional mappers stay aligned; for example "A;;B" gives
                // three entries with "" at index 1.
                var strList = response.Split(';');

                // If the type matches none of the four branches, this empty object is parsed as it
                // is. Its properties are then whatever SytaRenResponse defaults to.
                var sytaRenResponse = new SytaRenResponse();

                var transactionResponse = new TransactionResponse {AmountBreakdown = new AmountBreakdown()};
                if (type == TransactionType.LastTransactionInquiry)
                {
                    sytaRenResponse = LastTransactionResponseToSytaRenObject(strList);
                }
                if (type == TransactionType.Refund)
                {
                    sytaRenResponse = RefundResponseToSytaRenObject(strList);
                }
                if (type == TransactionType.Void)
                {
                    sytaRenResponse = VoidResponseToSytaRenObject(strList);
                }
                if (type == TransactionType.Payment)
                {
                    sytaRenResponse = PaymentResponseToSytaRenObject(strList);
                }
                
                // When Amount is not a number in the current culture, TryParse leaves totalAmount
                // at 0 and the method carries on with a zero total instead of failing; only the
                // log records the problem.
                if (!decimal.TryParse(sytaRenResponse.Amount, out var totalAmount))
                    PluginLogger.Log(LoggingLevel.Error, $"Amount received from SytaRen is malformed, Amount: {sytaRenResponse.Amount}");

                transactionResponse.AmountBreakdown.TotalAmount = totalAmount;

                // Only the inquiry amount is used as it is; the other types divide by 100, so a
                // raw Amount of "1250" becomes 12.50, while an inquiry Amount of "1250" stays
                // 1250.
                if (type != TransactionType.LastTransactionInquiry)
                {
                    transactionResponse.AmountBreakdown.TotalAmount = transactionResponse.AmountBreakdown.TotalAmount / 100;
                }

                // The mapped Currency field wins; when it is null or empty, the currency is
                // searched for in the free receipt text instead.
                if (string.IsNullOrEmpty(sytaRenResponse.ReceiptObject.Currency))
                {
                    transactionResponse.AmountBreakdown.CurrencyCode = GetCurrencyCodeFromReceipt(sytaRenResponse.Receipt);
                }
                else
                {
                    transactionResponse.AmountBreakdown.CurrencyCode =
                        CurrencyCodeService.Instance.GetCurrencyCode(sytaRenResponse.ReceiptObject.Currency);
                }

                // Status and result code come from different fields, the status from the
                // descriptive text and the result code from Result, so they can disagree: Result
                // "KO" with text containing SUCCESSFUL gives an Approved status and a Declined
                // result.
                transactionResponse.AuthorizationStatus =
                    GetAuthStatus(sytaRenResponse.DescriptiveInformation);

                transactionResponse.EftMessage = sytaRenResponse.DescriptiveInformation;

                transactionResponse.Ids.EFTTransactionId = sytaRenResponse.Stan;

                transactionResponse.CardDetails.CardNumber = sytaRenResponse.CardData;

                transactionResponse.ResultCode = GetResultCode(sytaRenResponse.Result);

                transactionResponse.TenderType = GetTenderType(sytaRenResponse.AcquirerCode);

                // TransactionId is always null here; only EFTTransactionId carries the terminal's
                // Stan value.
                transactionResponse.Ids.TransactionId = null;

                transactionResponse.TransactionType =
                    GetTransactionType(sytaRenResponse.ReceiptObject.OperationType);

                // The first argument is the raw TransactionType string (index 7, 9 or 14 depending
                // on the mapper), not the TransactionType enum parameter; the Void mapper sets
                // neither that string nor MOD.
                transactionResponse.VerificationMethod =
                    GetVerificationMethod(sytaRenResponse.TransactionType, sytaRenResponse.ReceiptObject.MOD);

                transactionResponse.Ids.TransactionDateTime = GetDateTime(sytaRenResponse.ReceiptObject.Date, sytaRenResponse.ReceiptObject.Time);

                transactionResponse.Token = sytaRenResponse.Token;

                // Both receipts come from the same raw text and differ only in ReceiptType and the
                // mandatory flag; they are created after every other field so the ReceiptService
                // checks receive a fully populated response.
                transactionResponse.CustomerReceipt =
                    CreateReceipt(
                        sytaRenResponse.Receipt, ReceiptType.Customer,
                        ReceiptService.CheckIfMandatoryToPrintCustomerReceipt(transactionResponse));

                transactionResponse.MerchantReceipt =
                    CreateReceipt(
                        sytaRenResponse.Receipt, ReceiptType.Merchant,
                        ReceiptService.CheckIfMandatoryToPrintMerchantReceipt(transactionResponse));

                return transactionResponse;
            }
            catch (EngineException)
            {
                // EngineException passes through unchanged; any other exception, including one
                // from a Get* helper or CreateReceipt, is wrapped with the original kept as the
                // inner exception.
                throw;
            }
            catch (Exception ex)
            {
                throw new EFTException(EFTException.EFTErrorCode.InvalidResponseData,
                    "Could not parse the response from the terminal", ex);
            }
        }

        /// <summary>
        /// Parses day/month/year to dateTime
        /// </summary>
        /// <param name="date">Day/Month/Year-format</param>
        /// <param name="time">Hours:minute-format</param>
        private static string GetDateTime(string date, string time)
        {
            // A missing part, a non-numeric value or an out-of-range day, month, hour or minute
            // lands in the catch and yields an empty string, so a bad date never fails the whole
            // response.
            try
            {
                var dateArr = date.Split('/');
                var timeArr = time.Split(':');

                var transactionDateTimeLocal = new DateTime(
                    Convert.ToInt32(dateArr[2]) + 2000, //This SytaRen standardPlugin operates in year 20xx
                    Convert.ToInt32(dateArr[1]),
                    Convert.ToInt32(dateArr[0]), //Date is dd(0),mm(1),yy(2)
                    Convert.ToInt32(timeArr[0]),
                    Convert.ToInt32(timeArr[1]), 0, DateTimeKind.Local);

                // The terminal time is read as machine-local, converted to UTC, then formatted
                // with DateTime.ToString(), so the text follows the current culture's date format
                // and the seconds are always zero.
                transactionDateTimeLocal = transactionDateTimeLocal.ToUniversalTime();
                return transactionDateTimeLocal.ToString();
            }
            catch
            {
                return string.Empty;
            }
        }

        private static CurrencyCode GetCurrencyCodeFromReceipt(string receipt)
        {
            // The greedy .* lets AMOUNT sit anywhere on a line (. does not cross newlines), and
            // the group takes the run of capital letters after it; on "TOTAL AMOUNT EUR 10.00" the
            // group is "EUR". Because [A-Z]* can match nothing, an empty string can be passed to
            // the lookup.
            var regex = ".*AMOUNT\\s*([A-Z]*)";
            var matches = Regex.Matches(receipt, regex);
            foreach (Match match in matches)
            {
                try
                {
                    // Only the first match is ever tried: the loop returns on it either way, and a
                    // failed lookup becomes Unknown with a warning rather than moving on to later
                    // matches.
                    return CurrencyCodeService.Instance.GetCurrencyCode(match.Groups[1].Value);
                }
                catch
                {
                    PluginLogger.Log(LoggingLevel.Warning, "could not parse receipt to get currency code");
                    return CurrencyCode.Unknown;
                }
            }

            // Reached only when the receipt contains no AMOUNT at all.
            return CurrencyCode.Unknown;
        }

        /// <summary>
        /// Result and DescriptiveInformation are fixed to OK and SUCCESSFUL, so every parsed
        /// inquiry comes out Approved; Date and Time are not mapped, and the receipt text is taken
        /// from index 0.
        /// </summary>
        public static SytaRenResponse LastTransactionResponseToSytaRenObject(string[] splitList)
        {
            return new SytaRenResponse
            {
                Receipt = CheckValue(splitList, 0),
                TransactionType = CheckValue(splitList, 14),
                Amount = CheckValue(splitList, 37),
                Result = "OK",
                DescriptiveInformation = "SUCCESSFUL",
                CardData = CheckValue(splitList, 19),
                Stan = CheckValue(splitList, 12),
                ReceiptObject = new Receipt
                {
                    OperationType = CheckValue(splitList, 4),
                    MOD = CheckValue(splitList, 13),
                    Currency = CheckValue(splitList, 36)
                }
            };
        }

        /// <summary>
        /// Checks run in this order with case-sensitive substring matching, so text containing both
        /// CANCELLED and SUCCESSFUL counts as Canceled, and lower-case words fall through to
        /// Unknown.
        /// </summary>
        private static AuthorizationStatus GetAuthStatus(string info)
        {
            if (info.Contains("CANCELLED"))
            {
                return AuthorizationStatus.Canceled;
            }
            if (info.Contains("SUCCESSFUL"))
            {
                return AuthorizationStatus.Approved;
            }
            if (info.Contains("DECLINED"))
            {
                return AuthorizationStatus.Declined;
            }
            PluginLogger.Log(LoggingLevel.Warning, "Authorization status not recognized");
            return AuthorizationStatus.UnknownAuthorizationStatus;
        }

        /// <summary>
        /// Comparisons are exact and case-sensitive: ICC or MAG selects chip or magnetic stripe,
        /// and only a mod of exactly Online picks the online variant. Any other mod, empty
        /// included, gives ChipOffline or MagNoPin, and any other method gives None.
        /// </summary>
        private static EFTVerificationMethod GetVerificationMethod(string method, string mod)
        {
            if (string.Equals(method, "ICC"))
            {
                if (string.Equals(mod, "Online"))
                {
                    return EFTVerificationMethod.ChipOnline;
                }
                return EFTVerificationMethod.ChipOffline;
            }
            if (string.Equals(method, "MAG"))
            {
                if (string.Equals(mod, "Online"))
                {
                    return EFTVerificationMethod.MagOnline;
                }
                return EFTVerificationMethod.MagNoPin;
            }
            return EFTVerificationMethod.None;
        }

        /// <summary>
        /// Exact names are checked before the substring test, so REVERSAL, REFUND and PURCHASE map
        /// directly, while any other text containing REVERSAL still maps to Void. Everything
        /// unmatched, an empty string included, falls back to LastTransactionInquiry.
        /// </summary>
        private static TransactionType GetTransactionType(string type)
        {
            if (string.Equals(type, "REVERSAL"))
            {
                return TransactionType.Void;
            }
            if (string.Equals(type, "REFUND"))
            {
                return TransactionType.Refund;
            }
            if (string.Equals(type, "PURCHASE"))
            {
                return TransactionType.Payment;
            }
            if (type.Contains("REVERSAL"))
            {
                return TransactionType.Void;
            }
            return TransactionType.LastTransactionInquiry;
        }

        /// <summary>
        /// Only the exact string OK counts as approved; empty, lower-case or any other text gives
        /// Declined.
        /// </summary>
        private static ResultCode GetResultCode(string authCode)
        {
            if (string.Equals(authCode, "OK"))
            {
                return ResultCode.Approved;
            }
            return ResultCode.Declined;
        }

        /// <summary>
        /// Null or empty gives None, exactly "00" gives Debit, and any other code, such as "01",
        /// gives Credit.
        /// </summary>
        private static TenderType GetTenderType(string code)
        {
            if (string.IsNullOrEmpty(code))
            {
                return TenderType.None;
            }
            if (string.Equals(code, "00"))
            {
                return TenderType.Debit;
            }
            return TenderType.Credit;
        }

        private static MelveDex.Domain.EFT.Receipt CreateReceipt(string receipt, ReceiptType type, bool mandatory)
        {
            var rc = new MelveDex.Domain.EFT.Receipt(type, mandatory);
            rc.Lines = new List<ReceiptLine>();
            // Splitting on '\n' alone keeps any '\r' at the end of each line, and an empty receipt
            // still yields one empty line.
            var stringArray = receipt.Split('\n');
            foreach (var str in stringArray)
            {
                {
                    rc.Lines.Add(new ReceiptLine {Line = str});
                }
            }

            return rc;
        }

        /// <summary>
        /// Refund replies use their own positions: receipt text at index 4, Stan at 22 and currency
        /// at 46. None of these match the Payment layout.
        /// </summary>
        private static SytaRenResponse RefundResponseToSytaRenObject(string[] splitList)
        {
            return new SytaRenResponse
            {
                TerminalID = CheckValue(splitList, 0),
                Amount = CheckValue(splitList, 1),
                Result = CheckValue(splitList, 2),
                DescriptiveInformation = CheckValue(splitList, 3),
                Receipt = CheckValue(splitList, 4),
                Token = CheckValue(splitList, 5),
                CardData = CheckValue(splitList, 6),
                TransactionType = CheckValue(splitList, 7),
                AuthorizationCode = CheckValue(splitList, 8),
                Stan = CheckValue(splitList, 22),
                ReceiptObject = new Receipt
                {
                    OperationType = CheckValue(splitList, 14),
                    MOD = CheckValue(splitList, 23),
                    Currency = CheckValue(splitList, 46),
                    Date = CheckValue(splitList, 19),
                    Time = CheckValue(splitList, 20)
                }
            };
        }

        /// <summary>
        /// Void replies skip index 4 and map neither Token, TransactionType, MOD nor AcquirerCode,
        /// so those keep their SytaRenResponse defaults.
        /// </summary>
        private static SytaRenResponse VoidResponseToSytaRenObject(string[] splitList)
        {
            return new SytaRenResponse
            {
                TerminalID = CheckValue(splitList, 0),
                Amount = CheckValue(splitList, 1),
                Result = CheckValue(splitList, 2),
                DescriptiveInformation = CheckValue(splitList, 3),
                Receipt = CheckValue(splitList, 5),
                CardData = CheckValue(splitList, 24),
                AuthorizationCode = CheckValue(splitList, 20),
                Stan = CheckValue(splitList, 17),
                ReceiptObject = new Receipt
                {
                    OperationType = CheckValue(splitList, 9),
                    Currency = CheckValue(splitList, 41),
                    Date = CheckValue(splitList, 14),
                    Time = CheckValue(splitList, 15)
                }
            };
        }

        /// <summary>
        /// Payment is the only layout mapped field by field from index 0 to 63;
        /// GetTransactionResponse reads only some of them, and the rest are set but not read in
        /// this class.
        /// </summary>
        private static SytaRenResponse PaymentResponseToSytaRenObject(string[] splitList)
        {
            return new SytaRenResponse
            {
                TerminalID = CheckValue(splitList, 0),
                Amount = CheckValue(splitList, 1),
                Result = CheckValue(splitList, 2),
                DescriptiveInformation = CheckValue(splitList, 3),
                AcquirerCode = CheckValue(splitList, 4),
                Receipt = CheckValue(splitList, 5),
                BlankField = CheckValue(splitList, 6),
                Token = CheckValue(splitList, 7),
                CardData = CheckValue(splitList, 8),
                TransactionType = CheckValue(splitList, 9),
                AuthorizationCode = CheckValue(splitList, 10),
                HostDateTime = CheckValue(splitList, 11),
                AcquirerID = CheckValue(splitList, 12),
                Stan = CheckValue(splitList, 13),
                HostProgressiveNumber = CheckValue(splitList, 14),
                ActionCode = CheckValue(splitList, 15),
                ConversionRate = CheckValue(splitList, 16),
                TransactionCurrencyCode = CheckValue(splitList, 17),
                Transaction = CheckValue(splitList, 18),
                AmountRightAligned = CheckValue(splitList, 19),
                DecimalDigits = CheckValue(splitList, 20),
                ReferralMerchantNumber = CheckValue(splitList, 21),
                ReferralTelephoneNumber = CheckValue(splitList, 22),
                ReceiptObject = new Receipt
                {
                    ReceiptHeader = CheckValue(splitList, 23),
                    ReceiptAddressLine1 = CheckValue(splitList, 24),
                    OperationType = CheckValue(splitList, 25),
                    SignatureVerificationIndicator = CheckValue(splitList, 26),
                    CardType = CheckValue(splitList, 27),
                    MerchantNumber = CheckValue(splitList, 28),
                    AIIC = CheckValue(splitList, 29),
                    Date = CheckValue(splitList, 30),
                    Time = CheckValue(splitList, 31),
                    TML = CheckValue(splitList, 32),
                    STAN = CheckValue(splitList, 33),
                    MOD = CheckValue(splitList, 34),
                    BC = CheckValue(splitList, 35),
                    AUT = CheckValue(splitList, 36),
                    OPER = CheckValue(splitList, 37),
                    AuthResponseCode = CheckValue(splitList, 38),
                    ActionCode = CheckValue(splitList, 39),
                    PAN = CheckValue(splitList, 40),
                    PANSequenceNumber = CheckValue(splitList, 41),
                    ApplicationID = CheckValue(splitList, 42),
                    ApplicationPreferredName = CheckValue(splitList, 43),
                    ATC = CheckValue(splitList, 44),
                    TCC = CheckValue(splitList, 45),
                    TT = CheckValue(splitList, 46),
                    TrCC = CheckValue(splitList, 47),
                    UN = CheckValue(splitList, 48),
                    TVR = CheckValue(splitList, 49),
                    TC = CheckValue(splitList, 50),
                    IAD = CheckValue(splitList, 51),
                    AAC = CheckValue(splitList, 52),
                    ReceiptFooter = CheckValue(splitList, 53),
                    CourtesyMessage = CheckValue(splitList, 54),
                    ResultText = CheckValue(splitList, 55),
                    VerificationMethod = CheckValue(splitList, 56),
                    Currency = CheckValue(splitList, 57),
                    Amount = CheckValue(splitList, 58),
                    LocalAmountAndCurrency = CheckValue(splitList, 59),
                    ExchangeRate = CheckValue(splitList, 60),
                    MarkUpOnExchangeRate = CheckValue(splitList, 61),
                    TransactionCurrencyAndAmount = CheckValue(splitList, 62),
                    TermsAndConditions = CheckValue(splitList, 63)
                }
            };
        }

        /// <summary>
        /// Any failure reading the index, most often one past the end of a short reply, returns an
        /// empty string, so a truncated reply gives blank fields instead of an exception.
        /// </summary>
        private static string CheckValue(string[] splitList, int i)
        {
            try
            {
                return splitList[i];
            }
            catch
            {
                return string.Empty;
            }
        }
    }
}
