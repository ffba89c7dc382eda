/*
 * Translates payment-terminal data between the Opos object model and the MelveDex domain model, in
 * both directions. Domain responses, receipts, settings and verifications go out to Opos; Opos
 * amounts, transaction requests, line items, receipt lines, verifications, notifications and
 * settings come in. Most converters are Convert overloads chosen by argument type, and the larger
 * ones nest calls to smaller ones: for example, the transaction response converter calls the
 * amount, card, id, receipt and verification converters. Each request type has two builders, one
 * that reads an EFTTransactionRequest and a short one that takes separate arguments. The only
 * shared state is the static Logger, which both the null-input warnings and the catch blocks use.
 */
using MelveDex.Domain.EFT;
using MelveDex.Domain.ExternalAccessoryManagement;
using MelriVik.NAV.Opos.Objects;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using OposObjects = MelriVik.NAV.Opos.Objects;

namespace MelriVik.NAV.Opos
{
    /// <summary>
    /// Static two-way mapper between the Opos object model and the MelveDex domain model.
    /// Converters catch, log and rethrow, so callers still see the original exception; Logger must
    /// be assigned before any converter runs, since the catch blocks dereference it.
    /// </summary>
    static class Mapper
    {
        /// <summary>
        /// This is static, so one logger serves every caller. The catch blocks are not the only
        /// users: the null-input branches also call Logger.Warn, so with no logger set, a null
        /// argument becomes a NullReferenceException.
        /// </summary>
        public static NLog.Logger Logger { get; set; }

        /// <summary>
        /// List of data types that can be directly converted
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        private static bool IsBasicSettingDataType(global::MelveDex.Domain.ExternalAccessoryManagement.DataType type)
        {
            // The Setting converter passes these five members through unchanged. Any other
            // DataType member is treated as an option list backed by an enum of the same name (see
            // GetDataTypeOptions).
            return type == global::MelveDex.Domain.ExternalAccessoryManagement.DataType.WholeNumber ||
                type == global::MelveDex.Domain.ExternalAccessoryManagement.DataType.Decimal ||
                type == global::MelveDex.Domain.ExternalAccessoryManagement.DataType.String ||
                type == global::MelveDex.Domain.ExternalAccessoryManagement.DataType.Boolean ||
                type == global::MelveDex.Domain.ExternalAccessoryManagement.DataType.Negative;
        }

        /// <summary>
        /// Convert setting value to options
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        private static List<string> GetDataTypeOptions(global::MelveDex.Domain.ExternalAccessoryManagement.DataType type)
        {
            // Builds the type name MelveDex.Domain.ExternalAccessoryManagement.<DataType member
            // name> and lists that enum's names. This relies on a same-named enum existing in the
            // DataType assembly for each non-basic member. If there is none, GetType returns null
            // and Enum.GetNames throws ArgumentNullException, which is logged and rethrown.
            try
            {
                //reflection used to get the data from the data type
                return Enum.GetNames(Assembly.GetAssembly(typeof(global::MelveDex.Domain.ExternalAccessoryManagement.DataType)).GetType($"MelveDex.Domain.ExternalAccessoryManagement.{Enum.GetName(typeof(global::MelveDex.Domain.ExternalAccessoryManagement.DataType), type)}")).ToList();
            }
            catch (Exception e)
            {
                // This is reached when the lookup of the same-named enum fails. The rethrow goes
                // on to the Setting converter, whose own catch also logs the setting's key and
                // value.
                Logger.Error(e);
                throw;
            }
        }

        /// <summary>
        /// Get the receipt
        /// </summary>
        /// <param name="receiptLines"></param>
        /// <returns></returns>
        private static Dictionary<int, string> GetReceipt(IReadOnlyCollection<global::MelveDex.Domain.EFT.ReceiptLine> receiptLines)
        {
            // Keys start at 1 and follow the collection's enumeration order, so three lines become
            // keys 1, 2 and 3. Only each element's Line text is kept.
            var receipt = new Dictionary<int, string>();
            // A missing receipt gives an empty dictionary rather than null, so the receipt
            // dictionaries on EFTResponse are never null.
            if (receiptLines is null)
                return receipt;

            var i = 1;

            // Every element must be non-null, because line.Line is read without a check.
            foreach (var line in receiptLines)
            {
                receipt.Add(i, line.Line);
                i++;
            }

            return receipt;
        }

        /// <summary>
        /// Converts a <see cref="MelveDex.Domain.EFT.AmountBreakdown"/> to <see cref="OposObjects.AmountBreakdown"/>
        /// </summary>
        /// <param name="amountBreakdown"></param>
        /// <returns></returns>
        public static OposObjects.AmountBreakdown Convert(global::MelveDex.Domain.EFT.AmountBreakdown amountBreakdown)
        {
            try
            {
                // CurrencyCode travels as the name of the enum member. Enum.GetName returns null
                // for a value that matches no defined member, so an undefined code reaches the
                // Opos side as a null string.
                if (amountBreakdown != null)
                    return new OposObjects.AmountBreakdown()
                    {
                        TotalAmount = amountBreakdown.TotalAmount,
                        CashbackAmount = amountBreakdown.CashbackAmount,
                        CurrencyCode = Enum.GetName(typeof(global::MelveDex.Domain.CurrencyCode), amountBreakdown.CurrencyCode),
                        SurchargeAmount = amountBreakdown.SurchargeAmount,
                        TaxAmount = amountBreakdown.TaxAmount,
                        TipAmount = amountBreakdown.TipAmount,
                        PointAmount = amountBreakdown.PointAmount,
                    };

                // A null input is a warning, not an error, and maps to null. A transaction
                // response without amounts therefore gets a null AmountBreakdown in
                // EFTTransactionResponse.
                Logger.Warn("[MelveDex] => [Opos] AmountBreakdown is null");
                return null;
            }
            catch (Exception e)
            {
                Logger.Error(e, "[MelveDex] => [Opos] AmountBreakdown");
                throw;
            }
        }

        /// <summary>
        /// Converts a <see cref="MelveDex.Domain.EFT.CardDetails"/> to <see cref="OposObjects.CardDetails"/>
        /// </summary>
        /// <param name="cardDetails"></param>
        /// <returns></returns>
        private static OposObjects.CardDetails Convert(global::MelveDex.Domain.EFT.CardDetails cardDetails)
        {
            try
            {
                // Only the three card fields are copied. Null maps to null with a warning, so the
                // response converter can pass a missing CardDetails straight through.
                if (cardDetails != null)
                    return new OposObjects.CardDetails()
                    {
                        CardExpiryDate = cardDetails.CardExpiryDate,
                        CardIssuer = cardDetails.CardIssuer,
                        CardNumber = cardDetails.CardNumber,
                    };

                Logger.Warn("[MelveDex] => [Opos] CardDetails is null");
                return null;
            }
            catch (Exception e)
            {
                Logger.Error(e, "[MelveDex] => [Opos] CardDetails");
                throw;
            }
        }

        /// <summary>
        /// Converts a <see cref="MelveDex.Domain.EFT.TransactionIdentification"/> to <see cref="OposObjects.TransactionIdentification"/>
        /// </summary>
        /// <param name="ids"></param>
        /// <returns></returns>
        private static OposObjects.TransactionIdentification Convert(global::MelveDex.Domain.EFT.TransactionIdentification ids)
        {
            try
            {
                // All six id fields are copied here, including MerchantOrderId. Null maps to null
                // with a warning, so a response without ids gives IDs = null.
                if (ids != null)
                    return new OposObjects.TransactionIdentification()
                    {
                        AdditionalId = ids.AdditionalId,
                        EFTTransactionId = ids.EFTTransactionId,
                        TransactionId = ids.TransactionId,
                        TransactionDateTime = ids.TransactionDateTime,
                        BatchNumber = ids.BatchNumber,
                        MerchantOrderId = ids.MerchantOrderId
                    };

                Logger.Warn("[MelveDex] => [Opos] TransactionIdentification is null");
                return null;
            }
            catch (Exception e)
            {
                Logger.Error(e, "[MelveDex] => [Opos] TransactionIdentifaction");
                throw;
            }
        }

        /// <summary>
        /// Converts a <see cref="MelveDex.Domain.EFT.Signature"/> to a <see cref="OposObjects.Signature"/>
        /// </summary>
        /// <param name="signature"></param>
        /// <returns></returns>
        public static OposObjects.Signature Convert(global::MelveDex.Domain.EFT.Signature signature)
        {
            try
            {
                // There is no null check here, so a null signature throws on the first property
                // read and is logged and rethrown. Both transaction response converters build
                // their signatures inline instead, with their own handling of a missing signature.
                return new OposObjects.Signature()
                {
                    SignatureData = signature.SignatureData,
                    MimeType = signature.MimeType,
                };
            }
            catch (Exception e)
            {
                Logger.Error(e, "[MelveDex] => [Opos] Signature");
                throw;
            }
        }

        /// <summary>
        /// Converts a <see cref="MelveDex.Domain.ExternalAccessoryManagement.Setting"/> to <see cref="Setting"/>
        /// </summary>
        /// <param name="setting"></param>
        /// <returns></returns>
        public static MelriVik.NAV.Setting Convert(global::MelveDex.Domain.ExternalAccessoryManagement.Setting setting)
        {
            try
            {
                // For the five basic types, the value objects are copied as they are and DataType
                // is cast by its number, so these members need the same numeric values in both
                // enums. Any other type becomes Option: Value and DefaultValue are cast to int,
                // and Options lists the names of the enum named after the type. Example: a
                // non-basic setting holding member 2 of its enum is sent with Value 2 and that
                // enum's names as Options.
                return new MelriVik.NAV.Setting()
                {
                    DefaultValue = IsBasicSettingDataType(setting.Type) ? setting.DefaultValue : (object)(int)setting.DefaultValue,
                    Description = setting.Description,
                    Key = Enum.GetName(typeof(global::MelveDex.Domain.ExternalAccessoryManagement.SettingType), setting.Key),
                    Required = setting.Required,
                    SensitiveData = setting.SensitiveData,
                    Type = IsBasicSettingDataType(setting.Type) ? (Setting.DataType)setting.Type : Setting.DataType.Option,
                    Value = IsBasicSettingDataType(setting.Type) ? setting.Value : (object)(int)setting.Value,
                    Options = IsBasicSettingDataType(setting.Type) ? new List<string>() : GetDataTypeOptions(setting.Type)
                };
            }
            catch (Exception e)
            {
                // This logs which setting failed, as the key name and raw value, before logging
                // the exception itself.
                Logger.Error($"{Enum.GetName(typeof(global::MelveDex.Domain.ExternalAccessoryManagement.SettingType), setting.Key)}={setting.Value}");
                Logger.Error(e, "[MelveDex] => [Opos] Setting");
                throw;
            }
        }

        /// <summary>
        /// Converts a list of <see cref="MelveDex.Domain.ExternalAccessoryManagement.Setting"/> to a list of <see cref="Setting"/>
        /// </summary>
        /// <param name="settings"></param>
        /// <returns></returns>
        public static List<MelriVik.NAV.Setting> Convert(List<global::MelveDex.Domain.ExternalAccessoryManagement.Setting> settings)
        {
            try
            {
                // Because of DefaultIfEmpty, an empty input returns a list holding one null
                // element, not an empty list. A null input throws ArgumentNullException from
                // Select. One failing setting aborts the whole list after Convert(setting) has
                // logged it.
                return settings.Select((global::MelveDex.Domain.ExternalAccessoryManagement.Setting setting) =>
                {
                    return Convert(setting);
                }).DefaultIfEmpty().ToList();
            }
            catch (Exception e)
            {
                Logger.Error(e, "[MelveDex] => [Opos] Settings");
                throw;
            }
        }

        /// <summary>
        /// Converts a <see cref="MelveDex.Domain.EFT.ReportResponse"/> to a <see cref="OposObjects.ReportResponse"/>
        /// </summary>
        /// <param name="res"></param>
        /// <param name="resType"></param>
        /// <returns></returns>
        public static OposObjects.ReportResponse Convert(global::MelveDex.Domain.EFT.ReportResponse res, OposObjects.Receipt.ReceiptType resType = OposObjects.Receipt.ReceiptType.Report)
        {
            try
            {
                // res itself is not null-checked. A null res.Receipt still gives an empty receipt
                // typed as resType, which defaults to Report.
                return new OposObjects.ReportResponse()
                {
                    Receipt = Convert(res.Receipt, resType)
                };
            }
            catch (Exception e)
            {
                Logger.Error("MelveDex ReportResponse", "Opos ReportResponse", e);
                throw;
            }
        }

        /// <summary>
        /// Converts a <see cref="MelveDex.Domain.EFT.Receipt"/> to a <see cref="OposObjects.Receipt"/>
        /// </summary>
        /// <param name="res"></param>
        /// <param name="resType"></param>
        /// <returns></returns>
        public static OposObjects.Receipt Convert(global::MelveDex.Domain.EFT.Receipt res, OposObjects.Receipt.ReceiptType resType = OposObjects.Receipt.ReceiptType.Customer)
        {
            try
            {
                // With no source receipt, the caller's resType decides the type. Otherwise resType
                // is ignored and the source's ReceiptType is cast by its number.
                if (res is null)
                    return new OposObjects.Receipt()
                    {
                        Type = resType
                    };

                var receipt = new OposObjects.Receipt()
                {
                    Type = (MelriVik.NAV.Opos.Objects.Receipt.ReceiptType)res.ReceiptType,
                };

                var i = 1;
                // Lines are keyed from 1 in enumeration order; two source lines become keys 1 and
                // 2. Each keeps its text size and weight, cast by number. res.Lines must not be
                // null, because the loop reads it unguarded.
                foreach (var line in res.Lines)
                {
                    receipt.Lines.Add(i++, new OposObjects.ReceiptLine()
                    {
                        Line = line.Line,
                        TextSize = (MelriVik.NAV.Opos.Objects.TextSize)line.TextSize,
                        TextWeight = (MelriVik.NAV.Opos.Objects.TextWeight)line.TextWeight,
                    });
                }

                return receipt;
            }
            catch (Exception e)
            {
                Logger.Error(e, "[MelveDex] => [Opos] Receipt");
                throw;
            }
        }

        // eft transaction and eft response

        /// <summary>
        /// Converts a <see cref="MelveDex.Domain.EFT.TransactionResponse"/> to a <see cref="OposObjects.EFTTransactionResponse"/>
        /// </summary>
        /// <param name="response"></param>
        /// <param name="request"></param>
        /// <returns></returns>
        public static OposObjects.EFTTransactionResponse Convert(global::MelveDex.Domain.EFT.TransactionResponse response, OposObjects.IHWSTCommObject request)
        {
            // When the source lacks them, AdditionalData becomes an empty list and
            // CustomerSignature becomes an object with empty-string fields, so neither is ever
            // null on the result. Data is always null.
            try
            {
                // request goes to the response's constructor. Ids, card details and amounts pass
                // through converters that map null to null with a warning. Receipts pass through
                // the Receipt converter, which turns a missing receipt into an empty one typed
                // Customer or Merchant, as given here.
                return new OposObjects.EFTTransactionResponse(request)
                {
                    IDs = Convert(response.Ids),
                    CardDetails = Convert(response.CardDetails),
                    AuthorizationStatus = (MelriVik.NAV.Opos.Objects.AuthorizationStatus)response.AuthorizationStatus,
                    Message = response.EftMessage,
                    ResultCode = (MelriVik.NAV.Opos.Objects.ResultCode)response.ResultCode,
                    AmountBreakdown = Convert(response.AmountBreakdown),

                    VerificationMethod = (MelriVik.NAV.Opos.Objects.EFTVerificationMethod)response.VerificationMethod,
                    CustomerReceipt = Convert(response.CustomerReceipt, OposObjects.Receipt.ReceiptType.Customer),
                    MerchantReceipt = Convert(response.MerchantReceipt, OposObjects.Receipt.ReceiptType.Merchant),
                    TenderType = (MelriVik.NAV.Opos.Objects.TenderType)response.TenderType,
                    TransactionType = (MelriVik.NAV.Opos.Objects.TransactionType)response.TransactionType,
                    Token = response.Token,
                    Verification = Convert(response.VerificationInfo),
                    AdditionalData = response.AdditionalData?.Select(x => new OposObjects.KeyValue<string, string>()
                    {
                        Key = x.Key,
                        Value = x.Value,
                    }).ToList() ?? new List<OposObjects.KeyValue<string, string>>(),
                    CustomerSignature = new OposObjects.Signature()
                    {
                        MimeType = response.CustomerSignature?.MimeType ?? "",
                        SignatureData = response.CustomerSignature?.SignatureData ?? "",
                    },
                    Data = null,
                };
            }
            catch (Exception e)
            {
                Logger.Error(e, "[MelveDex] => [Opos] EFTTransactionResponse");
                throw;
            }
        }

        /// <summary>
        /// Converts a <see cref="MelveDex.Domain.EFT.Verification"/> to a <see cref="OposObjects.Verification"/>
        /// </summary>
        /// <param name="verification"></param>
        /// <returns></returns>
        public static OposObjects.Verification Convert(global::MelveDex.Domain.EFT.Verification verification)
        {
            try
            {
                // AcceptedValues pairs become KeyValue entries, with the value as Key and the
                // display text as Value. The inbound converter rebuilds AcceptedValue(Key, Value)
                // from them. A missing list becomes an empty one here. A null verification throws
                // and is logged.
                return new OposObjects.Verification()
                {
                    DataType = (MelriVik.NAV.Opos.Objects.DataType)verification.DataType,
                    DisplayText = verification.DisplayText,
                    Value = verification.Value,
                    VerificationType = (MelriVik.NAV.Opos.Objects.VerificationType)verification.VerificationType,
                    AcceptedValues = verification.AcceptedValues?.Select(x => new OposObjects.KeyValue<int, string>()
                    {
                        Key = x.Value,
                        Value = x.DisplayText,
                    }).ToList() ?? new List<OposObjects.KeyValue<int, string>>()
                };
            }
            catch (Exception e)
            {
                Logger.Error(e, "[MelveDex] => [Opos] Verification");
                throw;
            }
        }

        /// <summary>
        /// Converts a list of <see cref="MelveDex.Domain.EFT.Verification"/> to a list of <see cref="OposObjects.Verification"/>
        /// </summary>
        /// <param name="verifications"></param>
        /// <returns></returns>
        public static List<OposObjects.Verification> Convert(List<global::MelveDex.Domain.EFT.Verification> verifications)
        {
            try
            {
                // As with settings, an empty input gives a one-element list containing null, and a
                // null input throws from Select.
                return verifications.Select(verification =>
                {
                    return Convert(verification);
                }).DefaultIfEmpty().ToList();
            }
            catch (Exception e)
            {
                Logger.Error(e, "[MelveDex] => [Opos] Verifications");
                throw;
            }
        }

        /// <summary>
        /// Converts a <see cref="MelveDex.Domain.EFT.CardReadDetails"/> to a <see cref="OposObjects.CardReadDetails"/>
        /// </summary>
        /// <param name="crd"></param>
        /// <returns></returns>
        public static OposObjects.CardReadDetails Convert(global::MelveDex.Domain.EFT.CardReadDetails crd)
        {
            // There is no try/catch or null check here. A null crd throws a NullReferenceException
            // that reaches the caller without being logged. EntryMethod and ResultCode are cast by
            // number.
            return new OposObjects.CardReadDetails()
            {
                CardExpiryDate = crd.CardExpiryDate,
                CardIssuer = crd.CardIssuer,
                CardNumber = crd.CardNumber,
                EntryMethod = (MelriVik.NAV.Opos.Objects.EntryMethod)crd.EntryMethod,
                KeyValuePairs = crd.KeyValuePairs,
                ResultCode = (MelriVik.NAV.Opos.Objects.ResultCode)crd.ResultCode,
            };
        }

        /// <summary>
        /// Converts a <see cref="MelveDex.Domain.EFT.TransactionResponse"/> to a <see cref="OposObjects.EFTResponse"/>
        /// </summary>
        /// <param name="response"></param>
        /// <returns></returns>
        public static OposObjects.EFTResponse Convert(global::MelveDex.Domain.EFT.TransactionResponse response)
        {
            try
            {
                // A missing CardDetails or Ids leaves their fields null; receipts, signature and
                // amounts are guarded the same way.
                if (response is null)
                    return null;

                // TransactionTime is the local clock at the moment of conversion, while
                // TransactionDateTime below comes from the source ids. MerchantId is always empty.
                // BatchNo and BatchNumber both take Ids.BatchNumber, and every Ids or CardDetails
                // read is null-guarded.
                var eftTransaction = new OposObjects.EFTResponse()
                {
                    AuthorizationStatus = (MelriVik.NAV.Opos.Objects.AuthorizationStatus)response.AuthorizationStatus,
                    Message = response.EftMessage,
                    ResultCode = (MelriVik.NAV.Opos.Objects.ResultCode)response.ResultCode,
                    TenderType = (MelriVik.NAV.Opos.Objects.TenderType)response.TenderType,
                    CardNumber = response.CardDetails?.CardNumber,
                    CardTypeName = response.CardDetails?.CardIssuer,
                    MerchantId = "",
                    BatchNo = response.Ids?.BatchNumber,
                    TransactionId = response.Ids?.EFTTransactionId,
                    TransactionTime = DateTime.Now,
                    ClientId = response.Ids?.TransactionId,
                };

                // Receipts here are flat dictionaries of line text keyed from 1, and never null.
                // The structured receipts, with text size and weight, are on NewResponse.
                eftTransaction.CustomerReceipt = GetReceipt(response.CustomerReceipt?.Lines);
                eftTransaction.MerchantReceipt = GetReceipt(response.MerchantReceipt?.Lines);

                // Mandatory falls back to false when the receipt is absent.
                eftTransaction.CustomerReceiptIsMandatory = (response.CustomerReceipt != null) ? response.CustomerReceipt.Mandatory : false;
                eftTransaction.MerchantReceiptIsMandatory = (response.MerchantReceipt != null) ? response.MerchantReceipt.Mandatory : false;

                eftTransaction.VerificationMethod = (MelriVik.NAV.Opos.Objects.EFTVerificationMethod)response.VerificationMethod;
                eftTransaction.TransactionType = (MelriVik.NAV.Opos.Objects.TransactionType)response.TransactionType;
                eftTransaction.Token = response.Token;
                eftTransaction.TransactionDateTime = response.Ids?.TransactionDateTime;
                eftTransaction.BatchNumber = response.Ids?.BatchNumber;

                // Unlike the EFTTransactionResponse converter, a missing signature gives null
                // here, not an object with empty strings.
                eftTransaction.CustomerSignature = (response.CustomerSignature != null) ? new OposObjects.Signature()
                {
                    MimeType = response.CustomerSignature.MimeType,
                    SignatureData = response.CustomerSignature.SignatureData
                } : null;

                // This is built inline rather than through the outbound AmountBreakdown converter.
                // A missing breakdown therefore gives null without a warning, and PointAmount is
                // not copied. The currency name follows the same Enum.GetName rule.
                eftTransaction.AmountBreakdown = (response.AmountBreakdown != null) ? new OposObjects.AmountBreakdown()
                {
                    TotalAmount = response.AmountBreakdown.TotalAmount,
                    TaxAmount = response.AmountBreakdown.TaxAmount,
                    CashbackAmount = response.AmountBreakdown.CashbackAmount,
                    SurchargeAmount = response.AmountBreakdown.SurchargeAmount,
                    TipAmount = response.AmountBreakdown.TipAmount,
                    CurrencyCode = Enum.GetName(typeof(global::MelveDex.Domain.CurrencyCode), response.AmountBreakdown.CurrencyCode)
                } : null;

                // NewResponse holds the full structured conversion of the same response, produced
                // by the EFTTransactionResponse overload with null passed as the request.
                eftTransaction.NewResponse = Convert(response, null);

                return eftTransaction;

            }
            catch (Exception e)
            {
                Logger.Error(e, "[MelveDex] => [Opos] EFTResponse");
                throw;
            }
        }

        // eft transaction request conv

        /// <summary>
        /// Converts a <see cref="OposObjects.AmountBreakdown"/> to a <see cref="MelveDex.Domain.EFT.AmountBreakdown"/>
        /// </summary>
        /// <param name="amountBreakdown"></param>
        /// <returns></returns>
        public static global::MelveDex.Domain.EFT.AmountBreakdown Convert(OposObjects.AmountBreakdown amountBreakdown)
        {
            try
            {
                //return null if the obj is missing
                if (amountBreakdown is null)
                {
                    // A null breakdown maps to null with a warning. The request builders pass this
                    // straight into their AmountBreakdown.
                    Logger.Warn("[Opos] => [MelveDex] AmountBreakdown is null");
                    return null;
                }
                global::MelveDex.Domain.CurrencyCode tempCurrCode;


                //if the currency code is an empty string, set the default value
                if (amountBreakdown.CurrencyCode == "")
                {
                    // Only the exact empty string falls back to Unknown. A null code skips this
                    // branch, fails Enum.TryParse below and throws.
                    tempCurrCode = global::MelveDex.Domain.CurrencyCode.Unknown;
                    Logger.Warn($"Currency code empty. Defaulting to [{tempCurrCode}].");
                }
                else if (!Enum.TryParse(amountBreakdown.CurrencyCode, true, out tempCurrCode) || int.TryParse(amountBreakdown.CurrencyCode, out _))
                {
                    // This is reached when the code is not a member name (compared
                    // case-insensitively), or is an integer string. Enum.TryParse alone would
                    // accept "7" even if no member has that value, so the int.TryParse check turns
                    // numeric codes into errors as well. The catch below logs the exception and
                    // rethrows it.
                    throw new Exception($"Currency code [{amountBreakdown.CurrencyCode}] not recognized.");
                }

                // Every path that gets here has assigned tempCurrCode: Unknown for the empty
                // string, otherwise the parsed member.
                return new global::MelveDex.Domain.EFT.AmountBreakdown()
                {
                    TotalAmount = amountBreakdown.TotalAmount,
                    CashbackAmount = amountBreakdown.CashbackAmount,
                    CurrencyCode = tempCurrCode,
                    SurchargeAmount = amountBreakdown.SurchargeAmount,
                    TaxAmount = amountBreakdown.TaxAmount,
                    TipAmount = amountBreakdown.TipAmount,
                    PointAmount = amountBreakdown.PointAmount,
                };
            }
            catch (Exception e)
            {
                Logger.Error(e, "[Opos] => [MelveDex] AmountBreakdown");
                throw;
            }
        }

        /// <summary>
        /// Converts a <see cref="OposObjects.TransactionDetails"/> to a <see cref="MelveDex.Domain.EFT.TransactionDetails"/>
        /// </summary>
        /// <param name="transactionDetails"></param>
        /// <returns></returns>
        public static global::MelveDex.Domain.EFT.TransactionDetails Convert(OposObjects.TransactionDetails transactionDetails)
        {
            try
            {
                // There is no null check here. A null transactionDetails throws inside the
                // initializer and is logged below before the rethrow. The nine address and tax
                // fields are copied one-to-one.
                return new global::MelveDex.Domain.EFT.TransactionDetails()
                {
                    City = transactionDetails.City,
                    Country = transactionDetails.Country,
                    CustomerName = transactionDetails.CustomerName,
                    District = transactionDetails.District,
                    HomeAddress = transactionDetails.HomeAddress,
                    Mail = transactionDetails.Mail,
                    Province = transactionDetails.Province,
                    TaxId = transactionDetails.TaxId,
                    TaxOffice = transactionDetails.TaxOffice
                };
            }
            catch (Exception e)
            {
                Logger.Error("Opos TransactionDetails", "MelveDex TransactionDetails", e, "[Opos] => [MelveDex] TransactionDetails");
                throw;
            }
        }

        /// <summary>
        /// Converts a <see cref="OposObjects.TransactionIdentification"/> to a <see cref="MelveDex.Domain.EFT.TransactionIdentification"/>
        /// </summary>
        /// <param name="ids"></param>
        /// <returns></returns>
        public static global::MelveDex.Domain.EFT.TransactionIdentification Convert(OposObjects.TransactionIdentification ids)
        {
            try
            {
                // Null maps to null with a warning, so requests without original ids carry
                // OriginalIds as null. Only five fields are set. The request builders set
                // MerchantOrderId separately, from request.MerchantOrderId.
                if (ids != null)
                    return new global::MelveDex.Domain.EFT.TransactionIdentification()
                    {
                        AdditionalId = ids.AdditionalId,
                        EFTTransactionId = ids.EFTTransactionId,
                        TransactionDateTime = ids.TransactionDateTime,
                        TransactionId = ids.TransactionId,
                        BatchNumber = ids.BatchNumber,
                    };

                Logger.Warn("[Opos] => [MelveDex] TransactionIdentification is null");
                return null;
            }
            catch (Exception e)
            {
                Logger.Error(e, "[Opos] => [MelveDex] TransactionIdentification");
                throw;
            }
        }

        /// <summary>
        /// Converts a <see cref="OposObjects.CardDetails"/> to a <see cref="MelveDex.Domain.EFT.CardDetails"/>
        /// </summary>
        /// <param name="cardDetails"></param>
        /// <returns></returns>
        private static global::MelveDex.Domain.EFT.CardDetails Convert(OposObjects.CardDetails cardDetails)
        {
            try
            {
                // Among the request builders, only the void and pre-auth finalisation builders
                // call this. Purchase and refund requests carry no card details.
                if (cardDetails != null)
                    return new global::MelveDex.Domain.EFT.CardDetails()
                    {
                        CardExpiryDate = cardDetails.CardExpiryDate,
                        CardIssuer = cardDetails.CardIssuer,
                        CardNumber = cardDetails.CardNumber,
                    };

                Logger.Warn("[Opos] => [MelveDex] CardDetails is null");
                return null;
            }
            catch (Exception e)
            {
                Logger.Error(e, "[Opos] => [MelveDex] CardDetails");
                throw;
            }
        }

        /// <summary>
        /// Converts a <see cref="OposObjects.EFTTransactionRequest"/> to a <see cref="MelveDex.Domain.EFT.PurchaseRequest"/>
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public static global::MelveDex.Domain.EFT.PurchaseRequest PurchaseRequest(OposObjects.EFTTransactionRequest request)
        {
            try
            {
                // A null request throws on its first property read, and that is logged.
                // AdditionalData becomes an empty list when absent. Installments is always
                // created, with 0 installments when the request has none.
                return new global::MelveDex.Domain.EFT.PurchaseRequest()
                {
                    AmountBreakdown = Convert(request.AmountBreakdown),
                    AskGratuity = request.AskGratuity,
                    ManualEntry = request.ManualEntry,
                    OriginalIds = Convert(request.OriginalTransactionIds),
                    TenderType = (global::MelveDex.Domain.EFT.TenderType)request.TenderType,
                    Token = request.Token,
                    TransactionId = request.TransactionId,
                    QRCode = request.QRCode,
                    EnablePLB = request.EnablePLB,
                    ForceFlag = request.ForceFlag,
                    AdditionalData = request.AdditionalData?.Select(x => new global::MelveDex.Domain.EFT.AdditionalData()
                    {
                        Key = x.Key,
                        Value = x.Value
                    }).ToList() ?? new List<global::MelveDex.Domain.EFT.AdditionalData>(),
                    Installments = new global::MelveDex.Domain.EFT.Installments()
                    {
                        NumberOfInstallments = request.Installments?.NumberOfInstallments ?? 0
                    },
                    StaffId = request.StaffID,
                    MerchantOrderId = request.MerchantOrderId
                };
            }
            catch (Exception e)
            {
                Logger.Error(e, "[Opos] => [MelveDex] PurchaseRequest");
                throw;
            }
        }

        /// <summary>
        /// Converts a <see cref="OposObjects.EFTTransactionRequest"/> to a <see cref="MelveDex.Domain.EFT.VoidRequest"/>
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public static global::MelveDex.Domain.EFT.VoidRequest VoidRequest(OposObjects.EFTTransactionRequest request)
        {
            try
            {
                // Unlike the purchase request, AdditionalData stays null when the source has none,
                // and card details are converted here. AskGratuity, QRCode, EnablePLB, ForceFlag
                // and Installments are not set.
                return new global::MelveDex.Domain.EFT.VoidRequest()
                {
                    AmountBreakdown = Convert(request.AmountBreakdown),
                    CardDetails = Convert(request.CardDetails),
                    ManualEntry = request.ManualEntry,
                    OriginalIds = Convert(request.OriginalTransactionIds),
                    TenderType = (global::MelveDex.Domain.EFT.TenderType)request.TenderType,
                    Token = request.Token,
                    TransactionId = request.TransactionId,
                    AdditionalData = request.AdditionalData?.Select(x => new global::MelveDex.Domain.EFT.AdditionalData()
                    {
                        Key = x.Key,
                        Value = x.Value
                    }).ToList(),
                    StaffId = request.StaffID,
                    MerchantOrderId = request.MerchantOrderId
                };
            }
            catch (Exception e)
            {
                Logger.Error(e, "[Opos] => [MelveDex] VoidRequest");
                throw;
            }
        }

        /// <summary>
        /// Converts a <see cref="OposObjects.EFTTransactionRequest"/> to a <see cref="MelveDex.Domain.EFT.RefundRequest"/>
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public static global::MelveDex.Domain.EFT.RefundRequest RefundRequest(OposObjects.EFTTransactionRequest request)
        {
            try
            {
                // This carries ForceFlag, like the purchase request, but no card details. A
                // missing AdditionalData stays null.
                return new global::MelveDex.Domain.EFT.RefundRequest()
                {
                    AmountBreakdown = Convert(request.AmountBreakdown),
                    ManualEntry = request.ManualEntry,
                    OriginalIds = Convert(request.OriginalTransactionIds),
                    TenderType = (global::MelveDex.Domain.EFT.TenderType)request.TenderType,
                    Token = request.Token,
                    TransactionId = request.TransactionId,
                    ForceFlag = request.ForceFlag,
                    AdditionalData = request.AdditionalData?.Select(x => new global::MelveDex.Domain.EFT.AdditionalData()
                    {
                        Key = x.Key,
                        Value = x.Value
                    }).ToList(),
                    StaffId = request.StaffID,
                    MerchantOrderId = request.MerchantOrderId
                };
            }
            catch (Exception e)
            {
                Logger.Error(e, "[Opos] => [MelveDex] RefundRequest");
                throw;
            }
        }

        /// <summary>
        /// Converts a <see cref="OposObjects.EFTTransactionRequest"/> to a <see cref="MelveDex.Domain.EFT.FinalizePreAuthRequest"/>
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public static global::MelveDex.Domain.EFT.FinalizePreAuthRequest FinalizePreAuthRequest(OposObjects.EFTTransactionRequest request)
        {
            try
            {
                // No TenderType is set here, unlike the void and refund builders. Card details,
                // token and original ids are converted or copied as in the void request.
                return new global::MelveDex.Domain.EFT.FinalizePreAuthRequest()
                {
                    AmountBreakdown = Convert(request.AmountBreakdown),
                    CardDetails = Convert(request.CardDetails),
                    ManualEntry = request.ManualEntry,
                    OriginalIds = Convert(request.OriginalTransactionIds),
                    Token = request.Token,
                    TransactionId = request.TransactionId,
                    AdditionalData = request.AdditionalData?.Select(x => new global::MelveDex.Domain.EFT.AdditionalData()
                    {
                        Key = x.Key,
                        Value = x.Value
                    }).ToList(),
                    StaffId = request.StaffID,
                    MerchantOrderId = request.MerchantOrderId
                };
            }
            catch (Exception e)
            {
                Logger.Error(e, "[Opos] => [MelveDex] FinalizePreAuthRequest");
                throw;
            }
        }

        // add external accessory conv

        /// <summary>
        /// Converts a <see cref="OposObjects.LineItem"/> to a <see cref="MelveDex.Domain.ExternalAccessoryManagement.LineItem"/>
        /// </summary>
        /// <param name="lineItem"></param>
        /// <returns></returns>
        public static global::MelveDex.Domain.ExternalAccessoryManagement.LineItem Convert(OposObjects.LineItem lineItem)
        {
            try
            {
                // offers is always a fresh list, empty when the source has no Offer list, so the
                // domain LineItem never gets a null Offer. OfferType is cast by number.
                var offers = new List<global::MelveDex.Domain.ExternalAccessoryManagement.Offer>();
                lineItem.Offer?.ForEach(offer =>
                {
                    offers.Add(new global::MelveDex.Domain.ExternalAccessoryManagement.Offer()
                    {
                        Description = offer.Description,
                        FontColor = offer.FontColor,
                        ID = offer.ID,
                        OfferAmount = offer.OfferAmount,
                        OfferType = (global::MelveDex.Domain.ExternalAccessoryManagement.OfferType)offer.OfferType,
                        SKU = offer.SKU
                    });
                });

                // A null lineItem already throws when lineItem.Offer is read above, and the catch
                // below logs it and rethrows.
                return new global::MelveDex.Domain.ExternalAccessoryManagement.LineItem()
                {
                    Description = lineItem.Description,
                    ExtendedPrice = lineItem.ExtendedPrice,
                    FontColor = lineItem.FontColor,
                    ID = lineItem.ID,
                    Offer = offers,
                    Quantity = lineItem.Quantity,
                    SKU = lineItem.SKU,
                    UnitPrice = lineItem.UnitPrice,
                    UPC = lineItem.UPC,
                    TaxIndex = lineItem.TaxIndex
                };
            }
            catch (Exception e)
            {
                Logger.Error(e, "[Opos] => [MelveDex] LineItem");
                throw;
            }
        }

        /// <summary>
        /// Converts a <see cref="OposObjects.ReceiptLine"/> to a <see cref="MelveDex.Domain.EFT.ReceiptLine"/>
        /// </summary>
        /// <param name="receiptLine"></param>
        /// <returns></returns>
        public static global::MelveDex.Domain.EFT.ReceiptLine Convert(OposObjects.ReceiptLine receiptLine)
        {
            try
            {
                // This is the inverse of the per-line mapping inside the Receipt converter. Size
                // and weight are cast by number in both directions.
                return new global::MelveDex.Domain.EFT.ReceiptLine()
                {
                    Line = receiptLine.Line,
                    TextSize = (global::MelveDex.Domain.EFT.TextSize)receiptLine.TextSize,
                    TextWeight = (global::MelveDex.Domain.EFT.TextWeight)receiptLine.TextWeight
                };
            }
            catch (Exception e)
            {
                Logger.Error(e, "[Opos] => [MelveDex] ReceiptLine");
                throw;
            }
        }

        /// <summary>
        /// Converts a list of <see cref="OposObjects.LineItem"/> to a list of <see cref="MelveDex.Domain.ExternalAccessoryManagement.LineItem"/>
        /// </summary>
        /// <param name="lineItems"></param>
        /// <returns></returns>
        public static List<global::MelveDex.Domain.ExternalAccessoryManagement.LineItem> Convert(List<OposObjects.LineItem> lineItems)
        {
            // Neither list converter uses a try/catch or DefaultIfEmpty. An empty input gives an
            // empty list, and a null input throws a NullReferenceException without being logged.
            // Failures on single items are still logged by the item converter.
            List<global::MelveDex.Domain.ExternalAccessoryManagement.LineItem> result = new List<global::MelveDex.Domain.ExternalAccessoryManagement.LineItem>();
            lineItems.ForEach((OposObjects.LineItem lineItem) =>
            {
                result.Add(Convert(lineItem));
            });
            return result;
        }

        /// <summary>
        /// Converts a list of <see cref="OposObjects.ReceiptLine"/> to a list of <see cref="MelveDex.Domain.EFT.ReceiptLine"/>
        /// </summary>
        /// <param name="receiptLines"></param>
        /// <returns></returns>
        public static List<global::MelveDex.Domain.EFT.ReceiptLine> Convert(List<OposObjects.ReceiptLine> receiptLines)
        {
            // Same shape as the LineItem list converter: empty in, empty out, with items converted
            // in order.
            List<global::MelveDex.Domain.EFT.ReceiptLine> result = new List<global::MelveDex.Domain.EFT.ReceiptLine>();
            receiptLines.ForEach((OposObjects.ReceiptLine receiptLine) =>
            {
                result.Add(Convert(receiptLine));
            });
            return result;
        }

        // verifications conv

        /// <summary>
        /// Converts a <see cref="OposObjects.Verification"/> to a <see cref="MelveDex.Domain.EFT.Verification"/>
        /// </summary>
        /// <param name="verification"></param>
        /// <returns></returns>
        public static global::MelveDex.Domain.EFT.Verification Convert(OposObjects.Verification verification)
        {
            try
            {
                // AcceptedValues stays null when the source has none, whereas the outbound
                // converter gives an empty list. A null verification throws and is logged.
                return new global::MelveDex.Domain.EFT.Verification()
                {
                    DataType = (global::MelveDex.Domain.EFT.DataType)verification.DataType,
                    DisplayText = verification.DisplayText,
                    Value = verification.Value,
                    VerificationType = (global::MelveDex.Domain.EFT.VerificationType)verification.VerificationType,
                    AcceptedValues = verification.AcceptedValues?.Select(x => new global::MelveDex.Domain.EFT.AcceptedValue(x.Key, x.Value)).ToList()
                };
            }
            catch (Exception e)
            {
                Logger.Error(e, "[Opos] => [MelveDex] Verification");
                throw;
            }
        }

        /// <summary>
        /// Converts a list of <see cref="OposObjects.Verification"/> to a list of <see cref="MelveDex.Domain.EFT.Verification"/>
        /// </summary>
        /// <param name="verifications"></param>
        /// <returns></returns>
        public static List<global::MelveDex.Domain.EFT.Verification> Convert(List<OposObjects.Verification> verifications)
        {
            try
            {
                // DefaultIfEmpty again turns an empty list into a list holding a single null, so
                // code that reads the result must allow a null entry.
                return verifications.Select((OposObjects.Verification verification) =>
                {
                    return Convert(verification);
                }).DefaultIfEmpty().ToList();

            }
            catch (Exception e)
            {
                Logger.Error(e, "[Opos] => [MelveDex] Verifications");
                throw;
            }
        }

        // notification conv

        /// <summary>
        /// Converts a <see cref="OposObjects.Notification"/> to a <see cref="MelveDex.Domain.EFT.Notification"/>
        /// </summary>
        /// <param name="notification"></param>
        /// <returns></returns>
        public static global::MelveDex.Domain.EFT.Notification Convert(OposObjects.Notification notification)
        {
            try
            {
                // Only the three display texts and the entry method are copied, with EntryMethod
                // cast by number. A null notification throws and is logged.
                return new global::MelveDex.Domain.EFT.Notification()
                {
                    DisplayText = notification.DisplayText,
                    DisplayTextDetails1 = notification.DisplayTextDetails1,
                    DisplayTextDetails2 = notification.DisplayTextDetails2,
                    EntryMethod = (global::MelveDex.Domain.EFT.EntryMethod)notification.EntryMethod,

                };
            }
            catch (Exception e)
            {
                Logger.Error(e, "[Opos] => [MelveDex] Notification");
                throw;
            }
        }

        /// <summary>
        /// This rebuilds domain settings and drops, with a warning, any whose Key does not parse as
        /// a SettingType. Names match case-insensitively, and numeric strings such as "3" also
        /// parse. Type is cast by number, and null goes in the constructor position after the type.
        /// There is no try/catch.
        /// </summary>
        public static List<global::MelveDex.Domain.ExternalAccessoryManagement.Setting> Convert(List<MelriVik.NAV.Setting> settings)
        {
            List<global::MelveDex.Domain.ExternalAccessoryManagement.Setting> result = new List<global::MelveDex.Domain.ExternalAccessoryManagement.Setting>();
            foreach (var setting in settings)
            {
                if (!Enum.TryParse(setting.Key, true, out global::MelveDex.Domain.ExternalAccessoryManagement.SettingType key))
                {
                    Logger.Warn(
                        $"Failed to parse SettingType [{setting.Key}], value skipped");
                    continue;
                }

                // Value is assigned through the initializer after the constructor runs. IsReadOnly
                // is passed inbound, although the outbound Setting converter does not set it.
                result.Add(new global::MelveDex.Domain.ExternalAccessoryManagement.Setting(key, setting.Description, setting.DefaultValue, (global::MelveDex.Domain.ExternalAccessoryManagement.DataType)setting.Type, null, setting.Required, setting.SensitiveData, setting.IsReadOnly)
                {
                    Value = setting.Value
                });
            }

            return result;
        }
        /// <summary>
        /// This builds a minimal purchase: only TransactionId and AmountBreakdown are set. The
        /// amount goes through the inbound converter, so empty, numeric or unknown currency codes
        /// behave as described there.
        /// </summary>
        public static global::MelveDex.Domain.EFT.PurchaseRequest PurchaseRequest(MelriVik.NAV.Opos.Objects.AmountBreakdown amountBreakdown, string transactionId)
        {
            return new global::MelveDex.Domain.EFT.PurchaseRequest()
            {
                TransactionId = transactionId,
                AmountBreakdown = Convert(amountBreakdown)
            };
        }

        /// <summary>
        /// OriginalIds = { ... } is a nested object initializer. It sets properties on the
        /// OriginalIds object the VoidRequest already holds rather than creating one, so that
        /// property must be non-null after construction. transactionId fills both the new
        /// TransactionId and the original one.
        /// </summary>
        public static global::MelveDex.Domain.EFT.VoidRequest VoidRequest(OposObjects.AmountBreakdown amountBreakdown, OposObjects.TenderType tenderType, string transactionId, string eftTransactionId)
        {
            return new global::MelveDex.Domain.EFT.VoidRequest()
            {
                TransactionId = transactionId,
                AmountBreakdown = Convert(amountBreakdown),
                TenderType = (global::MelveDex.Domain.EFT.TenderType)tenderType,
                OriginalIds =
                {
                    TransactionId = transactionId,
                    EFTTransactionId = eftTransactionId
                }
            };


        }
        /// <summary>
        /// Same shape as the short VoidRequest, and it likewise depends on OriginalIds already
        /// existing after construction. transactionId is used for both the new and the original id.
        /// </summary>
        public static global::MelveDex.Domain.EFT.RefundRequest RefundRequest(OposObjects.AmountBreakdown amountBreakdown, OposObjects.TenderType tenderType, string transactionId, string eftTransactionId)
        {
            return new global::MelveDex.Domain.EFT.RefundRequest()
            {
                TransactionId = transactionId,
                AmountBreakdown = Convert(amountBreakdown),
                TenderType = (global::MelveDex.Domain.EFT.TenderType)tenderType,
                OriginalIds =
                {
                    TransactionId = transactionId,
                    EFTTransactionId = eftTransactionId
                }
            };
        }

        /// <summary>
        /// This sets only the amounts, the token and the original ids, again through a nested
        /// initializer on the existing OriginalIds. The request's own TransactionId is not set.
        /// </summary>
        public static global::MelveDex.Domain.EFT.FinalizePreAuthRequest FinalizePreAuthRequest(OposObjects.AmountBreakdown amountBreakdown, string token, string originalTransactionId, string originalEFTTransactionId)
        {
            return new global::MelveDex.Domain.EFT.FinalizePreAuthRequest()
            {
                AmountBreakdown = Convert(amountBreakdown),
                Token = token,
                OriginalIds =
                {
                    EFTTransactionId = originalEFTTransactionId,
                    TransactionId = originalTransactionId
                }
            };
        }
    }
}
