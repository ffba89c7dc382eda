/*
 * Converts terminal Response objects into the engine's transaction, verification, report,
 * signature, reader and gift-card types, using static methods that share no state. Discovery and
 * installment handling return WaitingAdditionalInput with Verification prompts so the engine can
 * collect the credit term, installment count and amounts. ProcessAuthorizeResponse builds on
 * ProcessTransactionResponse, which builds on CreateResponse for the fields every transaction
 * result carries. The settlement report arrives as XML in RowData and is flattened into receipt
 * lines no wider than the configured width.
 */
using MelveDex.Core;
using MelveDex.Domain;
using MelveDex.Domain.EFT;
using MX.Models.CommandsStruct;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Ixdara.Israel.Standard.COM.Objects;
using ExternalAccessoryManagement = MelveDex.Domain.ExternalAccessoryManagement;

namespace MelveDex.Plugin.Ixdara.Israel.Standard
{
    /// <summary>
    /// Turns the terminal's responses into the engine's objects.
    /// </summary>
    internal static class ResponseHandler
    {
        #region Errors

        /// <summary>
        /// True when the terminal answered with result code 0. A missing response throws; any other
        /// result code is logged and returns false, and the caller decides what it means.
        /// </summary>
        public static bool CheckForError(Response response, ISettingsService settingsService)
        {
            // A null response is handled first because every check after it reads the response's
            // fields.
            if (response == null)
            {
                PluginLogger.Log(LoggingLevel.Error, "No response from the terminal");
                throw new EFTException(EFTException.EFTErrorCode.DeviceNoResponse, "No response from the terminal");
            }

            if (response.ResultCode == 0)
                return true;

            // POS_TEXT goes into the log so the terminal's own explanation sits beside the failing
            // code.
            PluginLogger.Log(LoggingLevel.Error, "Result Code: " + response.ResultCode.ToString() + "\n" + response.POS_TEXT);
            return false;
        }

        #endregion Errors

        #region Transactions

        /// <summary>
        /// After a successful discovery the engine is asked for the credit term, among the terms
        /// the card allows; VerifyAsync then authorizes.
        /// </summary>
        public static TransactionResponse ProcessDiscoveryResponse(Response response, BaseRequest request, TransactionType transType)
        {
            // The amount breakdown comes from the request, not the terminal, so a declined
            // discovery still reports the amount that was asked for.
            TransactionResponse transactionResponse = CreateResponse(response, transType);
            transactionResponse.AmountBreakdown = request.AmountBreakdown;

            // A failed discovery returns without any credit-term prompt.
            if (response.ResultCode != 0)
            {
                transactionResponse.AuthorizationStatus = AuthorizationStatus.Declined;
                return transactionResponse;
            }

            // When details is null, every ?. comparison gives null, which is not "1", so the
            // prompt goes out with no accepted values. Only the exact string "1" enables a term.
            // For example, TERMS_REGULAR "1" and TERMS_CREDIT "1" offer Regular and Credit in that
            // order.
            var details = response.TRANSACTION_DETAILS;
            var creditTerm = new Verification
            {
                VerificationType = VerificationType.LocalTransactionType,
                DataType = DataType.Options,
                DisplayText = "Credit term"
            };
            if (details?.TERMS_REGULAR == "1") creditTerm.AcceptedValues.Add(new AcceptedValue(IxdaraCreditTerm.Regular, CreditTermString.CreditTermRegular));
            if (details?.TERMS_SPECIAL == "1") creditTerm.AcceptedValues.Add(new AcceptedValue(IxdaraCreditTerm.IsraCredit, CreditTermString.CreditTermSpecial));
            if (details?.TERMS_IMMEDIATE == "1") creditTerm.AcceptedValues.Add(new AcceptedValue(IxdaraCreditTerm.Immediate, CreditTermString.CreditTermDebit));
            if (details?.TERMS_INSTALLMENTS == "1") creditTerm.AcceptedValues.Add(new AcceptedValue(IxdaraCreditTerm.Installments, CreditTermString.CreditTermInstallments));
            if (details?.TERMS_CREDIT == "1") creditTerm.AcceptedValues.Add(new AcceptedValue(IxdaraCreditTerm.Credit, CreditTermString.CreditTermCreditInstallments));

            transactionResponse.AuthorizationStatus = AuthorizationStatus.WaitingAdditionalInput;
            transactionResponse.VerificationInfo.Add(creditTerm);
            return transactionResponse;
        }

        /// <summary>
        /// Installments (code 8) ask for the count and both amounts, credit installments (code 6)
        /// for the count only.
        /// </summary>
        public static TransactionResponse ProcessInstallmentResponse(BaseRequest request, Verification verification, KeyValueStoreService keyValueStoreService)
        {
            var transactionResponse = new TransactionResponse
            {
                AmountBreakdown = request.AmountBreakdown,
                AuthorizationStatus = AuthorizationStatus.WaitingAdditionalInput
            };
            // The installment count is requested for every term value that reaches this method,
            // not just the two installment codes.
            transactionResponse.VerificationInfo.Add(new Verification { VerificationType = VerificationType.NumberOfInstallments, DataType = DataType.Options, DisplayText = "Number of installments" });
            // verification.Value is parsed to an int and compared with the Installments code. Any
            // other value, including credit installments, gets only the count prompt.
            if (VerificationService.ParseInt(verification.Value) == IxdaraCreditTerm.Installments)
            {
                transactionResponse.VerificationInfo.Add(new Verification { VerificationType = VerificationType.AmountFirstInstallment, DataType = DataType.Numeric, DisplayText = "Amount of the first installment" });
                transactionResponse.VerificationInfo.Add(new Verification { VerificationType = VerificationType.AmountAccumulatingInstallments, DataType = DataType.Numeric, DisplayText = "Amount of the other installments" });
            }
            return transactionResponse;
        }

        public static TransactionResponse ProcessAuthorizeResponse(Response response, BaseRequest request, TransactionType transType, ISettingsService settingsService, KeyValueStoreService keyValueStoreService)
        {
            // The tender type is copied from the request because the transaction builder does not
            // set it.
            TransactionResponse transactionResponse = ProcessTransactionResponse(response, transType, keyValueStoreService);
            transactionResponse.TenderType = request.TenderType;
            return transactionResponse;
        }

        /// <summary>
        /// The transaction as the terminal reports it: its amount, card, UID (the EFT transaction
        /// id, which a void sends back) and a receipt made of these fields.
        /// </summary>
        public static TransactionResponse ProcessTransactionResponse(Response response, TransactionType transType, KeyValueStoreService keyValueStoreService)
        {
            TransactionResponse transactionResponse = CreateResponse(response, transType);
            var details = response.TRANSACTION_DETAILS;
            // The status depends only on the result code and is set before the details check, so a
            // response without details still carries Approved or Declined.
            transactionResponse.AuthorizationStatus = response.ResultCode == 0 ? AuthorizationStatus.Approved : AuthorizationStatus.Declined;
            if (details == null)
                return transactionResponse;

            // If parsing fails, amount stays 0 and no exception is thrown. Invariant culture with
            // NumberStyles.Number reads "1,234.50" as 1234.50 on any locale.
            decimal.TryParse(details.AMOUNT, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal amount);
            // The currency is fixed to ILS, whatever the terminal sends.
            transactionResponse.AmountBreakdown = new AmountBreakdown { TotalAmount = amount, CurrencyCode = CurrencyCode.ILS };
            transactionResponse.Ids = new TransactionIdentification { EFTTransactionId = details.UID, AdditionalId = details.TRANS_ID };
            // The terminal's authorization number is stored under the VoiceAuthCode key.
            transactionResponse.AdditionalData = new List<AdditionalData> { new AdditionalData { Key = AdditionalDataString.VoiceAuthCode, Value = details.AUTH_NUM } };

            var receipt = new Receipt(ReceiptType.Customer);
            // The receipt lines come out in this fixed order. Null detail fields concatenate as
            // empty text, so a missing PAN prints "Card: ". An amount of 12.5 prints "Amount:
            // 12.50 ILS".
            foreach (var line in new[] { "Ixdara Israel", transType.ToString(), "Amount: " + amount.ToString("0.00", CultureInfo.InvariantCulture) + " ILS",
                "Card: " + details.MASKED_PAN, "Auth: " + details.AUTH_NUM, "UID: " + details.UID, response.POS_TEXT })
            {
                receipt.Lines.Add(new ReceiptLine { Line = line });
            }
            transactionResponse.CustomerReceipt = receipt;
            return transactionResponse;
        }

        private static TransactionResponse CreateResponse(Response response, TransactionType transType)
        {
            // Only result code 0 maps to Success; every other code maps to Failure.
            var transactionResponse = new TransactionResponse
            {
                TransactionType = transType,
                EftMessage = response.POS_TEXT,
                ResultCode = response.ResultCode == 0 ? ResultCode.Success : ResultCode.Failure
            };
            // Card details are attached only when the terminal sent transaction details.
            if (response.TRANSACTION_DETAILS != null)
            {
                transactionResponse.CardDetails = new CardDetails { CardNumber = response.TRANSACTION_DETAILS.MASKED_PAN, CardExpiryDate = response.TRANSACTION_DETAILS.CARD_EXPIRY };
            }
            return transactionResponse;
        }

        #endregion Transactions

        #region Reports, signature, reader, gift card

        /// <summary>
        /// The settlement report (UGPRESPONSE with SETTLED_TERMS) as a receipt cut to the width.
        /// </summary>
        public static ReportResponse ProcessZReport(Response response, int receiptWidth)
        {
            var reportResponse = new ReportResponse();
            // A failed settlement or an empty RowData gives a report with no lines rather than an
            // error.
            if (response.ResultCode != 0 || string.IsNullOrEmpty(response.RowData))
                return reportResponse;

            UGPRESPONSEREPORT report;
            using (var reader = new StringReader(response.RowData))
            {
                // RowData must be XML matching UGPRESPONSEREPORT. Malformed XML makes
                // XmlSerializer throw, and that exception propagates to the caller.
                report = (UGPRESPONSEREPORT)new XmlSerializer(typeof(UGPRESPONSEREPORT)).Deserialize(reader);
            }

            // Missing term or issuer lists are treated as empty. Each term adds a terminal header,
            // then one line per issuer, then its report text split at '\n'.
            foreach (var term in report.SETTLED_TERMS?.SETTLED_TERM ?? new List<SETTLED_TERM>())
            {
                reportResponse.Receipt.Lines.Add(new ReceiptLine { Line = Cut("Terminal " + term.PROCESSOR_TERM_ID, receiptWidth) });
                foreach (var issuer in term.ISSUERS?.ISSUER ?? new List<ISSUER>())
                    reportResponse.Receipt.Lines.Add(new ReceiptLine { Line = Cut(issuer.ISSUER_NUM + " " + issuer.ISSUER_NAME, receiptWidth) });
                // A null Report becomes "", which splits into one empty line, so each term still
                // ends with a blank line.
                foreach (var line in (term.Report ?? "").Split('\n'))
                    reportResponse.Receipt.Lines.Add(new ReceiptLine { Line = Cut(line, receiptWidth) });
            }
            return reportResponse;
        }

        /// <summary>
        /// A width of zero or less disables cutting. With width 40, a 50-character line keeps its
        /// first 40 characters.
        /// </summary>
        private static string Cut(string line, int width) => width > 0 && line.Length > width ? line.Substring(0, width) : line;

        public static Signature ProccesSignature(Response response)
        {
            // A failed signature capture returns null instead of an empty Signature.
            if (response.ResultCode != 0)
                return null;
            return new Signature { SignatureData = response.SIGNATURE };
        }

        public static ExternalAccessoryManagement.ReaderResponse ProcessReaderResponse(Response response)
        {
            // Data is null when the read failed, and the read type is MsrRead in both cases.
            return new ExternalAccessoryManagement.ReaderResponse
            {
                Data = response.ResultCode == 0 ? response.TRACK2 : null,
                ReadType = ExternalAccessoryManagement.ReadType.MsrRead
            };
        }

        /// <summary>
        /// The card data is not read, so every call returns a new default GiftCardResponse.
        /// </summary>
        public static GiftCardResponse ProcessGiftCardResponse(Dictionary<string, string> cardData)
        {
            return new GiftCardResponse();
        }

        #endregion Reports, signature, reader, gift card
    }
}
