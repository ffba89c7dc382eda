/*
 * Turns the comma-separated replies of a payment terminal into the plugin's domain objects:
 * transaction responses, report and transaction receipts, login results and status codes. Most
 * parsers split a reply on commas and read fields by position, with a numeric result code in field
 * 0. CheckResponseForError screens that code before ProcessTransactionResponse copies any other
 * field, so an error reply throws instead of producing a response. Receipt and report replies
 * carry an XML document in field 4, which is deserialized and laid out line by line at the width
 * the caller gives. The remaining helpers build verification prompts for signature, voice
 * referral, receipt printing and paper refill, and classify connection exceptions.
 */
using System;
using System.Collections.Generic;
using MelveDex.Core;
using MelveDex.Domain;
using MelveDex.Domain.EFT;
using MelveDex.Domain.ExternalAccessoryManagement;
using MelveDex.Plugin.Ixdara.UK.Standard.Communication;
using MelveDex.Plugin.Ixdara.UK.Standard.Communication.Constants;
using DataType = MelveDex.Domain.EFT.DataType;

namespace MelveDex.Plugin.Ixdara.UK.Standard
{
    /// <summary>
    /// Has no fields, and every member is static. Apart from logging, the shared receipt, amount
    /// and currency services, and the key-value store passed to CreateVoiceVerificationResponse,
    /// each method works only on its arguments.
    /// </summary>
    class ResponseHandler
    {
        /// <summary>
        /// Builds a response from fixed field positions: 0 result code, 2 to 4 total, cashback and
        /// tip, 5 card number, 6 expiry, 9 local timestamp, 12 issuer, 15 terminal transaction id
        /// and 17 message. Fields 18, 19 and 37 are optional. A reply with fewer than 18 fields
        /// throws IndexOutOfRangeException at the first position it lacks. The receipts passed in
        /// are attached after all fields are filled, because their mandatory flag is judged from
        /// the finished response.
        /// </summary>
        public static TransactionResponse ProcessTransactionResponse(string response, string transactionId, Receipt merchantReceipt, Receipt customerReceipt, TransactionType type)
        {
            TransactionResponse transactionResponse = new TransactionResponse();

            string[] array = response.Split(',');

            // Error result codes throw here, so the code below only runs for codes this check lets
            // through. Canceled returns normally and later maps to AuthorizationStatus.Cancelled.
            CheckResponseForError(response);

            // Getting this far always means Successful. The authorisation outcome is carried
            // separately, so a declined card gives ResultCode.Successful with
            // AuthorizationStatus.Declined.
            transactionResponse.ResultCode = ResultCode.Successful;
            transactionResponse.AuthorizationStatus = GetAuthStatus(array[0]);
            transactionResponse.Ids.TransactionId = transactionId;
            transactionResponse.TransactionType = type;

            transactionResponse.AmountBreakdown.TotalAmount = AmountService.ParseAmount(array[2]);
            transactionResponse.AmountBreakdown.CashbackAmount = AmountService.ParseAmount(array[3]);
            transactionResponse.AmountBreakdown.TipAmount = AmountService.ParseAmount(array[4]);          
            // Card number and expiry are copied as the raw strings the terminal sent, without
            // parsing.
            transactionResponse.CardDetails.CardExpiryDate = array[6];
            transactionResponse.CardDetails.CardNumber = array[5];

            transactionResponse.CardDetails.CardIssuer = array[12];
            transactionResponse.Ids.EFTTransactionId = array[15];
            // Field 9 must match yyyyMMddHHmmss exactly. It is read as machine local time and
            // stored as a UTC string.
            transactionResponse.Ids.TransactionDateTime = GetUTCTime(array[9]);
            transactionResponse.EftMessage = array[17];

            // Field 18 is read only when the reply carries more than 18 fields, and field 19 only
            // when it carries more than 19. Shorter replies keep the default verification method
            // and currency.
            if (array.Length > 18)
            {
                transactionResponse.VerificationMethod = GetVerificationMethod(array[18]);

                if (array.Length > 19 && !string.IsNullOrEmpty(array[19]))
                {
                    transactionResponse.AmountBreakdown.CurrencyCode = CurrencyCodeService.Instance.GetCurrencyCode(array[19]);
                }
            }

            // Only replies with at least 38 fields carry this id. Shorter replies leave the
            // default value.
            if (array.Length > 37)
            {
                transactionResponse.Ids.AdditionalId = array[37];
            }

            // A receipt that is already mandatory stays mandatory. For example, ProcessReceipt
            // marks signature receipts mandatory, and that flag is kept here. Any other receipt is
            // judged by ReceiptService from the response as filled above, so this block must stay
            // after the field assignments.
            if (customerReceipt != null)
            {
                transactionResponse.CustomerReceipt = customerReceipt;
                transactionResponse.CustomerReceipt.Mandatory = transactionResponse.CustomerReceipt.Mandatory
                    ? transactionResponse.CustomerReceipt.Mandatory
                    : ReceiptService.CheckIfMandatoryToPrintCustomerReceipt(transactionResponse);
            }

            // Same rule as for the customer receipt, using the merchant-specific check.
            if (merchantReceipt != null)
            {
                transactionResponse.MerchantReceipt = merchantReceipt;
                transactionResponse.MerchantReceipt.Mandatory = transactionResponse.MerchantReceipt.Mandatory
                    ? transactionResponse.MerchantReceipt.Mandatory
                    : ReceiptService.CheckIfMandatoryToPrintMerchantReceipt(transactionResponse);
            }

            // The full response is logged at Debug level through its ToString, after the receipts
            // are attached.
            PluginLogger.Log(LoggingLevel.Debug, transactionResponse.ToString());

            return transactionResponse;
        }

        /// <summary>
        /// Reads the report XML from field 4 and turns its ReportData text into receipt lines at
        /// the given width. Any failure in extraction, parsing or deserialization is logged and
        /// swallowed. The caller then gets a ReportResponse whose receipt holds only the lines
        /// added before the failure, possibly none.
        /// </summary>
        public static ReportResponse ProcessReportResponse(ReceiptType type, string response, int receiptWidth)
        {
            Receipt receipt = new Receipt(type);
            
            try
            {
                UKReportData xmlData;

                System.Xml.Serialization.XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(typeof(UKReportData));

                // Removes every "XML=" occurrence and rewrites a version 1.1 declaration to 1.0,
                // because the .NET XmlReader accepts only XML 1.0 declarations. Field 4 ends at
                // the next comma of the reply, so only the text up to that comma reaches the
                // parser.
                string xml = GetResultValue(response, 4).Replace("XML=", "").Replace("<?xml version=\"1.1\"", "<?xml version = \"1.0\"");

                // DTD processing is set to Ignore and no resolver is given, so a DOCTYPE and any
                // external entities are skipped rather than loaded.
                using (System.IO.StringReader stringReader = new System.IO.StringReader(xml))
                using (System.Xml.XmlReader xmlReader = System.Xml.XmlReader.Create(stringReader, new System.Xml.XmlReaderSettings { DtdProcessing = System.Xml.DtdProcessing.Ignore, XmlResolver = null }))
                {
                    xmlData = (UKReportData)serializer.Deserialize(xmlReader);
                }

                // Report lines are separated by ';', and each piece goes into the first AlignLine
                // argument. An empty ReportData still yields one blank line, because splitting an
                // empty string returns one empty element. A null ReportData throws and is caught
                // below.
                foreach (string line in xmlData.ReportData.Split(';'))
                {
                    receipt.Lines.Add(new ReceiptLine()
                    {
                        Line = ReceiptService.AlignLine(line, string.Empty, string.Empty, receiptWidth)
                    });
                }
            }
            catch (Exception ex)
            {
                PluginLogger.Log(LoggingLevel.Error, "Error while parsing receipt: " + ex.Message);
            }

            // Runs after a failure too, so the log shows whatever part of the receipt was built.
            PluginLogger.Log(LoggingLevel.Information, "\n" + receipt.GetReceiptText());

            return new ReportResponse() { Receipt = receipt };
        }

        /// <summary>
        /// Maps field 0 to an authorisation status. Success and Authorised both give Authorised,
        /// Declined and RejectedOrReversed give Declined, Referred gives Other, and Canceled gives
        /// Cancelled. CommunicationsFailure and any value not listed give Failure. A number with no
        /// named member still casts and falls to the default. Non-numeric text throws
        /// FormatException from int.Parse.
        /// </summary>
        private static AuthorizationStatus GetAuthStatus(string result)
        {
            ResponseCodes statusCode = (ResponseCodes)int.Parse(result);

            switch (statusCode)
            {
                case ResponseCodes.Success:
                    return AuthorizationStatus.Authorised;
                    
                case ResponseCodes.Canceled:
                    return AuthorizationStatus.Cancelled;

                case ResponseCodes.Referred:
                    return AuthorizationStatus.Other;

                case ResponseCodes.Declined:
                    return AuthorizationStatus.Declined;

                case ResponseCodes.Authorised:
                    return AuthorizationStatus.Authorised;

                case ResponseCodes.RejectedOrReversed:
                    return AuthorizationStatus.Declined;

                case ResponseCodes.CommunicationsFailure:
                    return AuthorizationStatus.Failure;

                default:
                    return AuthorizationStatus.Failure;
            }
        }

        /// <summary>
        /// ParseExact with a null provider uses the current culture. The parsed value is treated as
        /// local time, converted to UTC, and formatted with DateTime.ToString, so the output text
        /// depends on the current culture. A local time that does not exist because of a
        /// daylight-saving gap makes ConvertTimeToUtc throw ArgumentException.
        /// </summary>
        private static string GetUTCTime(string datetime)
        {
            return TimeZoneInfo.ConvertTimeToUtc(DateTime.ParseExact(datetime, "yyyyMMddHHmmss", null), TimeZoneInfo.Local).ToString();
        }

        /// <summary>
        /// Matches the capture method text after lowering its case, so "Contactless" and
        /// "CONTACTLESS" both map to EMV_ContactlessMSD. Any text not listed, including an empty
        /// field, gives Unknown.
        /// </summary>
        private static EFTVerificationMethod GetVerificationMethod(string captureMethod)
        {
            switch (captureMethod.ToLower())
            {
                case "contactless":
                    return EFTVerificationMethod.EMV_ContactlessMSD;

                case "icc pin only":
                    return EFTVerificationMethod.EMV_ChipAndPIN;

                case "icc pin and signature":
                    return EFTVerificationMethod.EMV_ChipAndPINSignature;
                
                case "icc fallback to signature":
                    return EFTVerificationMethod.EMV_MagStripeFallback;

                case "keyed customer present":
                    return EFTVerificationMethod.Keyed_CustomerPresent;


                default:
                    return EFTVerificationMethod.Unknown;
            }
        }

        /// <summary>
        /// Reads only field 0 and throws for the named error codes. LoginRequired throws
        /// EAException, so callers see a terminal pairing problem; the other named codes throw
        /// EFTException with their matching error code. Canceled returns normally. Any other value
        /// throws UnexpectedMessageReceived when it is below zero and returns when it is zero or
        /// positive. Non-numeric text throws FormatException.
        /// </summary>
        public static void CheckResponseForError(string response)
        {
            ResponseCodes statusCode = (ResponseCodes)int.Parse(response.Split(',')[0]);

            switch (statusCode)
            {
                case ResponseCodes.UnspecifiedError:
                    PluginLogger.Log(LoggingLevel.Error, "Unspecified error. Check system log for indication of error");
                    throw new EFTException(EFTException.EFTErrorCode.UnknownError, "Unspecified error. Check system log for indication of error");

                case ResponseCodes.Unspecified:
                    PluginLogger.Log(LoggingLevel.Error, "Unspecified error. Contact Ixdara");
                    throw new EFTException(EFTException.EFTErrorCode.UnknownError, "Unspecified error. Contact Ixdara");

                case ResponseCodes.CardWaitTimeout:
                    PluginLogger.Log(LoggingLevel.Error, "Card wait timeout");
                    throw new EFTException(EFTException.EFTErrorCode.TransactionTimeout, "Transaction timed out while waiting");

                case ResponseCodes.Timeout:
                    PluginLogger.Log(LoggingLevel.Error, "Transaction timed out, check if transaction went through");
                    throw new EFTException(EFTException.EFTErrorCode.TransactionTimeout, "Transaction timed out while waiting, check if transaction went through");

                case ResponseCodes.LoginRequired:
                    PluginLogger.Log(LoggingLevel.Error, "Login required");
                    throw new EAException(EAException.EAErrorCode.InvalidTerminal, "Terminal pairing is required");

                case ResponseCodes.TransactionStoreUnavailable:
                    PluginLogger.Log(LoggingLevel.Error, "Transaction store unavailable");
                    throw new EFTException(EFTException.EFTErrorCode.TransactionNotFound, "Transaction not found");

                case ResponseCodes.ServiceNotAllowed:
                    PluginLogger.Log(LoggingLevel.Error, "Service not allowed");
                    throw new EFTException(EFTException.EFTErrorCode.TransactionTypeUnavailable, "Method unavailable at the moment");

                case ResponseCodes.Canceled:
                    break;

                default:
                    // Catches negative codes that have no case above. A value that is not a named
                    // member prints as its number in ToString, so the log then shows the number
                    // twice.
                    if((int) statusCode < 0)
                    {
                        PluginLogger.Log(LoggingLevel.Error, $"Error: {((int)statusCode).ToString("d")} {statusCode.ToString()}");

                        throw new EFTException(EFTException.EFTErrorCode.UnexpectedMessageReceived,
                            "Unexpected result received");
                    }
                    return;
            }
        }

        /// <summary>
        /// Only LoginRequired and InvalidConfiguration throw, both as EAException. Every other
        /// value returns silently, including values with no named member.
        /// </summary>
        public static void CheckStatusForError(StatusCodes statusCode)
        {
            switch (statusCode)
            {
                case StatusCodes.LoginRequired:
                    PluginLogger.Log(LoggingLevel.Error, "Pairing required");
                    throw new EAException(EAException.EAErrorCode.InvalidTerminal, "Terminal pairing is required");

                case StatusCodes.InvalidConfiguration:
                    PluginLogger.Log(LoggingLevel.Error, "Invalid configuration");
                    throw new EAException(EAException.EAErrorCode.PairingFailed, "Could not establish connection with the terminal");
            }
        }

        /// <summary>
        /// The login reply must carry Success in field 0, or PairingError is thrown.
        /// EngineException instances pass through the first catch unchanged. Any other exception is
        /// wrapped in an UnknownError EAException with the original kept as its inner exception.
        /// For example, an empty reply gives an empty field 0, and the resulting FormatException is
        /// wrapped this way.
        /// </summary>
        public static void ProcessLoginResponse(string response)
        {
            try
            {
                ResponseCodes statusCode = (ResponseCodes)int.Parse(GetResultValue(response, 0));

                if (statusCode != ResponseCodes.Success)
                {
                    PluginLogger.Log(LoggingLevel.Error, "Pairing error: " + statusCode.ToString() + " (" + ((int)statusCode).ToString("d") + ")");

                    throw new EAException(EAException.EAErrorCode.PairingError, "Could not pair with the terminal");
                }
            }
            catch (EngineException)
            {
                throw;
            }
            catch (Exception ex)
            {
                PluginLogger.Log(LoggingLevel.Error, "Could not parse login response");
                throw new EAException(EAException.EAErrorCode.UnknownError, "Could not parse the response from the terminal", ex);
            }
        }

        /// <summary>
        /// Deserializes the receipt XML from field 4 and lays it out in a fixed order at
        /// receiptWidth. Signature receipts get a signing area and are marked Mandatory. Errors are
        /// logged and swallowed, so the caller may get a partial receipt. For example, a null
        /// ReceiptType in the XML throws at ToLower, and the receipt then ends after the CVM line.
        /// </summary>
        public static Receipt ProcessReceipt(ReceiptType type, string response, int receiptWidth, out string transactionId)
        {
            Receipt receipt = new Receipt(type);

            // An out parameter must be assigned on every path. Setting it first means a parse
            // failure returns an empty id.
            transactionId = "";

            try
            {
                UKReceiptData receiptData;

                System.Xml.Serialization.XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(typeof(UKReceiptData));
                // Unlike the report path, the version declaration is not rewritten here, so a 1.1
                // declaration fails deserialization and is caught below.
                string xml = GetResultValue(response, 4).Replace("XML=", "");

                using (System.IO.StringReader stringReader = new System.IO.StringReader(xml))
                using (System.Xml.XmlReader xmlReader = System.Xml.XmlReader.Create(stringReader, new System.Xml.XmlReaderSettings { DtdProcessing = System.Xml.DtdProcessing.Ignore, XmlResolver = null }))
                {
                    receiptData = (UKReceiptData)serializer.Deserialize(xmlReader);
                }

                // The reference becomes the transaction id before any layout, so the id is kept
                // even if a later line throws.
                transactionId = receiptData.Reference;

                // Compared to the exact text "true", so "True" or "1" add no DUPLICATE line.
                if (receiptData.Duplicate == "true")
                {
                    receipt.Lines.Add(new ReceiptLine()
                    {
                        Line = ReceiptService.AlignLine(string.Empty, "DUPLICATE", string.Empty, receiptWidth)
                    });
                }

                // The heading uses the upper-cased enum name, so ReceiptType.Merchant prints "***
                // MERCHANT COPY ***".
                receipt.Lines.Add(new ReceiptLine()
                {
                    Line = ReceiptService.AlignLine(string.Empty, "*** " + type.ToString().ToUpper() + " COPY ***", string.Empty, receiptWidth)
                });
                
                receipt.Lines.Add(new ReceiptLine()
                {
                    Line = ReceiptService.AlignLine(receiptData.Header, string.Empty, string.Empty, receiptWidth)
                });

                receipt.Lines.Add(new ReceiptLine()
                {
                    Line = ReceiptService.AlignLine(string.Empty, new string('-', receiptWidth), string.Empty, receiptWidth)
                });
                receipt.Lines.Add(new ReceiptLine()
                {
                    Line = ReceiptService.AlignLine(receiptData.CardScheme, string.Empty, string.Empty, receiptWidth)
                });
                receipt.Lines.Add(new ReceiptLine()
                {
                    Line = ReceiptService.AlignLine(receiptData.PAN, string.Empty, string.Empty, receiptWidth)
                });
                // Labelled rows pass the label as the first text argument and the value as the
                // third, leaving the second empty.
                receipt.Lines.Add(new ReceiptLine()
                {
                    Line = ReceiptService.AlignLine("Expiry:", string.Empty, receiptData.AppExp, receiptWidth)
                });
                receipt.Lines.Add(new ReceiptLine()
                {
                    Line = ReceiptService.AlignLine(receiptData.TxnType, string.Empty, string.Empty, receiptWidth)
                });
                receipt.Lines.Add(new ReceiptLine()
                {
                    Line = ReceiptService.AlignLine(receiptData.CaptureMethod, string.Empty, string.Empty, receiptWidth)
                });
                receipt.Lines.Add(new ReceiptLine()
                {
                    Line = ReceiptService.AlignLine(string.Empty, receiptData.CreditDebitMessage, string.Empty, receiptWidth)
                });
                // The currency abbreviation and amount are joined with no space, so "GBP" and
                // "10.00" print as "GBP10.00".
                receipt.Lines.Add(new ReceiptLine()
                {
                    Line = ReceiptService.AlignLine("Amount:", string.Empty, (receiptData.CurrencyAbbreviation + receiptData.Amount), receiptWidth)
                });
                receipt.Lines.Add(new ReceiptLine()
                {
                    Line = ReceiptService.AlignLine("TOTAL:", string.Empty, (receiptData.CurrencyAbbreviation + receiptData.Total), receiptWidth)
                });
                receipt.Lines.Add(new ReceiptLine()
                {
                    Line = ReceiptService.AlignLine(string.Empty, string.Empty, string.Empty, receiptWidth)
                });
                receipt.Lines.Add(new ReceiptLine()
                {
                    Line = ReceiptService.AlignLine(string.Empty, receiptData.CVM, string.Empty, receiptWidth)
                });

                // The check is case-insensitive and matches any ReceiptType containing
                // "signature". The Mandatory flag set here survives the mandatory check in
                // ProcessTransactionResponse.
                if (receiptData.ReceiptType.ToLower().Contains("signature"))
                {
                    receipt.Lines.Add(new ReceiptLine()
                    {
                        Line = ReceiptService.AlignLine(string.Empty, string.Empty, string.Empty, receiptWidth)
                    });
                    receipt.Lines.Add(new ReceiptLine()
                    {
                        Line = ReceiptService.AlignLine("X", string.Empty, string.Empty, receiptWidth)
                    });
                    receipt.Lines.Add(new ReceiptLine()
                    {
                        Line = ReceiptService.AlignLine(string.Empty, new string('_', receiptWidth), string.Empty, receiptWidth)
                    });

                    receipt.Mandatory = true;
                }

                receipt.Lines.Add(new ReceiptLine()
                {
                    Line = ReceiptService.AlignLine(string.Empty, receiptData.KeepText1, string.Empty, receiptWidth)
                });
                receipt.Lines.Add(new ReceiptLine()
                {
                    Line = ReceiptService.AlignLine(string.Empty, receiptData.KeepText2, string.Empty, receiptWidth)
                });
                receipt.Lines.Add(new ReceiptLine()
                {
                    Line = ReceiptService.AlignLine("PTID:", string.Empty, receiptData.PTID, receiptWidth)
                });
                receipt.Lines.Add(new ReceiptLine()
                {
                    Line = ReceiptService.AlignLine("MID:", string.Empty, receiptData.MID, receiptWidth)
                });
                receipt.Lines.Add(new ReceiptLine()
                {
                    Line = ReceiptService.AlignLine("TID:", string.Empty, receiptData.TID, receiptWidth)
                });

                // Date and time rows appear only when TxnDateTime splits into exactly two
                // space-separated parts. A value with no space or with two spaces adds neither
                // row.
                if (!string.IsNullOrEmpty(receiptData.TxnDateTime))
                {
                    string[] timestamp = receiptData.TxnDateTime.Split(' ');

                    if (timestamp.Length == 2)
                    {
                        receipt.Lines.Add(new ReceiptLine()
                        {
                            Line = ReceiptService.AlignLine("Date:", string.Empty, timestamp[0], receiptWidth)
                        });
                        receipt.Lines.Add(new ReceiptLine()
                        {
                            Line = ReceiptService.AlignLine("Time", string.Empty, timestamp[1], receiptWidth)
                        });
                    }
                }

                // The EFTSN row appears only on the merchant copy.
                if (type == ReceiptType.Merchant)
                {
                    receipt.Lines.Add(new ReceiptLine()
                    {
                        Line = ReceiptService.AlignLine("EFTSN:", string.Empty, receiptData.EFTSN, receiptWidth)
                    });
                }

                receipt.Lines.Add(new ReceiptLine()
                {
                    Line = ReceiptService.AlignLine(string.Empty, new string('-', receiptWidth), string.Empty, receiptWidth)
                });

                // The token registration block, with its own closing separator, needs
                // AccountOnFile to be exactly "true".
                if (receiptData.AccountOnFile == "true")
                {
                    receipt.Lines.Add(new ReceiptLine()
                    {
                        Line = ReceiptService.AlignLine("Account On File", string.Empty, string.Empty, receiptWidth)
                    });
                    receipt.Lines.Add(new ReceiptLine()
                    {
                        Line = ReceiptService.AlignLine("Registration Details", string.Empty, string.Empty, receiptWidth)
                    });
                    receipt.Lines.Add(new ReceiptLine()
                    {
                        Line = ReceiptService.AlignLine("Result:", string.Empty, receiptData.TokenRegistrationResult, receiptWidth)
                    });
                    receipt.Lines.Add(new ReceiptLine()
                    {
                        Line = ReceiptService.AlignLine("Token ID:", string.Empty, receiptData.TokenID, receiptWidth)
                    });
                    receipt.Lines.Add(new ReceiptLine()
                    {
                        Line = ReceiptService.AlignLine(string.Empty, new string('-', receiptWidth), string.Empty, receiptWidth)
                    });
                }

                receipt.Lines.Add(new ReceiptLine()
                {
                    Line = ReceiptService.AlignLine("Authcode", string.Empty, receiptData.AuthCode, receiptWidth)
                });
                receipt.Lines.Add(new ReceiptLine()
                {
                    Line = ReceiptService.AlignLine("Ref:", string.Empty, receiptData.Reference, receiptWidth)
                });
                receipt.Lines.Add(new ReceiptLine()
                {
                    Line = ReceiptService.AlignLine("AID", string.Empty, receiptData.AID, receiptWidth)
                });
                receipt.Lines.Add(new ReceiptLine()
                {
                    Line = ReceiptService.AlignLine("App Seq:", string.Empty, receiptData.AppSeq, receiptWidth)
                });
                receipt.Lines.Add(new ReceiptLine()
                {
                    Line = ReceiptService.AlignLine(string.Empty, new string('-', receiptWidth), string.Empty, receiptWidth)
                });
                receipt.Lines.Add(new ReceiptLine()
                {
                    Line = ReceiptService.AlignLine(string.Empty, string.Empty, string.Empty, receiptWidth)
                });
                receipt.Lines.Add(new ReceiptLine()
                {
                    Line = ReceiptService.AlignLine(string.Empty, receiptData.Footer, string.Empty, receiptWidth)
                });

            }
            catch (Exception ex)
            {
                PluginLogger.Log(LoggingLevel.Error, "Error while parsing receipt: " + ex.Message);
            }

            PluginLogger.Log(LoggingLevel.Information, "\n" + receipt.GetReceiptText());

            return receipt;
        }

        /// <summary>
        /// Returns the field at the given index, or an empty string when the index is past the end.
        /// For "0,1,5", index 1 gives "1" and index 5 gives "". A negative index passes the check
        /// and throws IndexOutOfRangeException. Splitting always yields at least one element, so
        /// index 0 never returns the fallback.
        /// </summary>
        public static string GetResultValue(string data, int index)
        {
            string[] array = data.Split(',');
            if (index < array.Length)
            {
                return array[index];
            }

            return string.Empty;
        }

        /// <summary>
        /// Field 1 must be exactly "1". For example, "0,1,..." is the last message, while "0,01" or
        /// a missing field 1 is not.
        /// </summary>
        public static bool IsLastMessage(string response)
        {
            if (GetResultValue(response, 1) == "1")
            { // is last message
              return true;
            }
            return false;
        }

        /// <summary>
        /// The progress message is field 3 up to its first ';', or an empty string when field 3 is
        /// missing. The status is field 2 cast to StatusCodes; a missing or non-numeric field 2
        /// throws FormatException.
        /// </summary>
        public static StatusCodes ParseStatusCode(string statusMessage, out string progressMessage)
        {
            progressMessage = GetResultValue(statusMessage, 3).Split(';')[0];

            return (StatusCodes)int.Parse(GetResultValue(statusMessage, 2));
        }

        /// <summary>
        /// Asks the caller to check the customer's signature, and carries the merchant receipt so
        /// it can be printed for signing.
        /// </summary>
        public static TransactionResponse CreateSignatureVerificationResponse(Receipt merchantReceipt)
        {
            TransactionResponse response = new TransactionResponse()
            {
                ResultCode = ResultCode.SignatureVerification,
                MerchantReceipt = merchantReceipt,
                AuthorizationStatus = AuthorizationStatus.Other,
                VerificationInfo = new List<Verification>()
                {
                    new Verification
                    {
                        DataType = DataType.Text,
                        DisplayText = "Please verify signature",
                        VerificationType = VerificationType.SignaturePrompt
                    }
                }
            };

            PluginLogger.Log(LoggingLevel.Debug, response.ToString());

            return response;
        }

        /// <summary>
        /// Both paths return a Failed response with a voice auth code prompt. A non-empty status is
        /// parsed into referral text, stored under VERIFY_VOICE_AUTHCODE, and shown. An empty
        /// status means the entered code was rejected, so the prompt is repeated with the text
        /// stored by an earlier call.
        /// </summary>
        public static TransactionResponse CreateVoiceVerificationResponse(string status, string authCode, KeyValueStoreService keyValueStoreService)
        {
            var voiceReferralInfo = string.Empty;

            if (string.IsNullOrEmpty(status))
            {
                // Falls back to an empty string when nothing was stored, so the prompt then shows
                // only its heading.
                voiceReferralInfo = keyValueStoreService.GetString(SettingType.VERIFY_VOICE_AUTHCODE.ToString(), string.Empty);

                TransactionResponse response = new TransactionResponse()
                {
                    ResultCode = ResultCode.Failed,
                    AuthorizationStatus = AuthorizationStatus.Other,
                    EftMessage = "Wrong auth code format, needs to be 2 to 9 alphanumeric only",
                    VerificationInfo = new List<Verification>()
                    {
                        new Verification
                        {
                            DataType = DataType.Alphanumeric,
                            DisplayText = "Voice Referral info:\n" + voiceReferralInfo,
                            VerificationType = VerificationType.VerifyVoiceAuthCode
                        }
                    }
                };

                PluginLogger.Log(LoggingLevel.Debug, response.ToString());

                return response;
            }
            else
            {
                // Drops the first 24 characters and turns each ';' into a line break, so a status
                // ending in "A;B" shows "A" and "B" on separate lines. A status shorter than 24
                // characters throws ArgumentOutOfRangeException from Remove.
                voiceReferralInfo = status.Remove(0, 24).Replace(";", "\n");
                keyValueStoreService.AddOrUpdateString(SettingType.VERIFY_VOICE_AUTHCODE.ToString(), voiceReferralInfo);
                TransactionResponse response = new TransactionResponse()
                {
                    ResultCode = ResultCode.Failed,
                    AuthorizationStatus = AuthorizationStatus.Other,
                    EftMessage = status,
                    VerificationInfo = new List<Verification>()
                    {
                        new Verification
                        {
                            DataType = DataType.Alphanumeric,
                            DisplayText = "Voice Referral info:\n" + voiceReferralInfo,
                            VerificationType = VerificationType.VerifyVoiceAuthCode
                        }
                    }
                };

                PluginLogger.Log(LoggingLevel.Debug, response.ToString());

                return response;
            }

        }

        /// <summary>
        /// Asks whether the customer receipt should be printed. AuthorizationStatus.Other marks
        /// this as a prompt, not an authorisation outcome.
        /// </summary>
        public static TransactionResponse CreateVerifyReceiptResponse()
        {
            TransactionResponse response = new TransactionResponse()
            {
                ResultCode = ResultCode.PrintCustomerReceiptVerification,
                AuthorizationStatus = AuthorizationStatus.Other,
                VerificationInfo = new List<Verification>()
                {
                    new Verification
                    {
                        DataType = DataType.Text,
                        DisplayText = "Print customer receipt?",
                        VerificationType = VerificationType.VerifyReceipt
                    }
                }
            };

            PluginLogger.Log(LoggingLevel.Debug, response.ToString());

            return response;
        }

        /// <summary>
        /// Shares ResultCode.PrintCustomerReceiptVerification with the receipt prompt. Callers tell
        /// the two apart only by VerificationType.VerifyRefillPaperRoll.
        /// </summary>
        public static TransactionResponse CreateVerifyPrinterRefillResponse()
        {
            TransactionResponse response = new TransactionResponse()
            {
                ResultCode = ResultCode.PrintCustomerReceiptVerification,
                AuthorizationStatus = AuthorizationStatus.Other,
                VerificationInfo = new List<Verification>()
                {
                    new Verification
                    {
                        DataType = DataType.Text,
                        DisplayText = "Out of Paper, please insert a new roll",
                        VerificationType = VerificationType.VerifyRefillPaperRoll
                    }
                }
            };

            PluginLogger.Log(LoggingLevel.Debug, response.ToString());

            return response;
        }

        /// <summary>
        /// Returns true only for an EAException whose code is NotConnected, ConnectionFailed,
        /// LostConnection or ConnectionTimeout. Any other code, any other exception type, and null
        /// all return false, since the type pattern does not match null.
        /// </summary>
        public static bool IsInactive(Exception exception)
        {
            if (exception is EAException eaException)
            {
                switch (eaException.ErrorCode)
                {
                    case EAException.EAErrorCode.NotConnected:
                    case EAException.EAErrorCode.ConnectionFailed:
                    case EAException.EAErrorCode.LostConnection:
                    case EAException.EAErrorCode.ConnectionTimeout:
                        return true;
                    default:
                        return false;
                }
            }
            else
            {
                return false;
            }
        }
    }
}
