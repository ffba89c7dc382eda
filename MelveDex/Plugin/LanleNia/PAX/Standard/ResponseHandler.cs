/*
 * Turns one JSON reply from the terminal into either a TransactionResponse or an exception.
 * ProcessTransactionResponse deserializes the reply into GPBaseResponse and classifies its string
 * status code with GetResultCode. On success it maps amounts, ids and card details, and it turns
 * the processor's payment type, status and verification method into domain values through three
 * small helpers. On an error code it logs the message and throws an EFT or EA exception chosen by
 * the code. Any other failure during mapping is wrapped as an unexpected EFTException.
 */
namespace MelveDex.Plugin.LanleNia.PAX.Standard
{
    using MelveDex.Core;
    using MelveDex.Domain;
    using MelveDex.Domain.EFT;
    using global::LanleNia.PAX.Standard.COM.Model;
    using MelveDex.Domain.ExternalAccessoryManagement;
    using Newtonsoft.Json;
    using System;

    public class ResponseHandler
    {
        public static TransactionResponse ProcessTransactionResponse(string response)
        {
            GPBaseResponse model;
            try
            {
                model = JsonConvert.DeserializeObject<GPBaseResponse>(response);
            }
            catch (Exception ex)
            {
                PluginLogger.Log(LoggingLevel.Error, ex.Message);
                // Malformed JSON is reported as a JSON error, with the parser exception kept as
                // the inner exception.
                throw new EFTException(EFTException.EFTErrorCode.EftErrorCodeJSONError, "Could not parse the response from the terminal", ex);
            }
            try
            {
                // "200", "499" and any unrecognized or missing code count as success. A success
                // code then needs ProcessorResponseData and its string fields, because the mapping
                // reads them directly.
                var resultCode = GetResultCode(model.StatusCode);
                if (resultCode.Equals(ResultCode.Success))
                {
                    return new TransactionResponse
                    {
                        AmountBreakdown = new AmountBreakdown
                        {
                            TotalAmount = AmountService.ParseAmount(model.ProcessorResponseData.Amount) / 100,
                            TipAmount = AmountService.ParseAmount(model.ProcessorResponseData.TipAmount) / 100,
                            CurrencyCode = CurrencyCodeService.Instance.GetCurrencyCode(model.ProcessorResponseData.Currency)
                        },
                        Ids = new TransactionIdentification
                        {
                            TransactionId = model.PosTransactionId,
                            EFTTransactionId = model.ProcessorResponseData.Identifier,
                            AdditionalId = model.ProcessorResponseData.ReferenceId
                        },
                        CardDetails = new CardDetails
                        {
                            CardNumber = model.ProcessorResponseData.AccountNumber,
                            CardIssuer = model.ProcessorResponseData.Scheme,
                            CardExpiryDate = model.ProcessorResponseData.ExpiryMonth + @"\" + model.ProcessorResponseData.ExpiryYear
                        },
                        EftMessage = "Status code: " + model.StatusCode,
                        ResultCode = GetResultCode(model.StatusCode),
                        TransactionType = GetTransactionType(model.ProcessorResponseData.PaymentType),
                        AuthorizationStatus = GetAuthorizationStatus(model.ProcessorResponseData.Status),
                        VerificationMethod = GetVerificationStatus(model.ProcessorResponseData.VerificationMethod)
                    };
                }
                else
                {
                    // Only codes that GetResultCode maps to Error reach this switch. 404, 412 and
                    // 502 have no case of their own, so they fall to the default and surface as
                    // EftErrorUnexpected.
                    switch (model.StatusCode)
                    {
                        case "400":
                            PluginLogger.Log(LoggingLevel.Error, model.ErrorMessage);
                            throw new EFTException(EFTException.EFTErrorCode.EftErrorCodeJSONError, model.ErrorMessage);
                        case "401":
                            PluginLogger.Log(LoggingLevel.Error, model.ErrorMessage);
                            throw new EFTException(EFTException.EFTErrorCode.EftErrorUnauthorized, model.ErrorMessage);
                        case "407":
                            PluginLogger.Log(LoggingLevel.Error, model.ErrorMessage);
                            throw new EFTException(EFTException.EFTErrorCode.EftErrorCodeMissingEssentialValue, model.ErrorMessage);
                        case "409":
                            PluginLogger.Log(LoggingLevel.Error, model.ErrorMessage);
                            // 409, 500 and 503 raise EAException rather than EFTException, each
                            // with a device or application error code.
                            throw new EAException(EAException.EAErrorCode.EaErrorPaymentDeviceIsBusy, model.ErrorMessage);
                        case "415":
                            PluginLogger.Log(LoggingLevel.Error, model.ErrorMessage);
                            throw new EFTException(EFTException.EFTErrorCode.EftErrorArgumentOutOfRange, model.ErrorMessage);
                        case "500":
                            PluginLogger.Log(LoggingLevel.Error, model.ErrorMessage);
                            throw new EAException(EAException.EAErrorCode.EaErrorConfigurationProfileIsMissing, model.ErrorMessage);
                        case "503":
                            PluginLogger.Log(LoggingLevel.Error, model.ErrorMessage);
                            throw new EAException(EAException.EAErrorCode.EaErrorApplicationNotRunning, model.ErrorMessage);
                        default:
                            PluginLogger.Log(LoggingLevel.Error, model.ErrorMessage);
                            throw new EFTException(EFTException.EFTErrorCode.EftErrorUnexpected, model.ErrorMessage);
                    }
                }
            }
            catch (EngineException)
            {
                // Rethrows EngineException as it is, keeping its type and stack trace, instead of
                // letting the handler below wrap it.
                throw;
            }
            catch (Exception ex)
            {
                // If the JSON was the literal null, the model is null here and no error message
                // is available.
                PluginLogger.Log(LoggingLevel.Error, model?.ErrorMessage);
                // Any other failure, such as a null reference while mapping, is wrapped as an
                // unexpected error and keeps the original exception as the inner one.
                throw new EFTException(EFTException.EFTErrorCode.EftErrorUnexpected, model?.ErrorMessage, ex);
            }
        }

        /// <summary>
        /// Unlisted codes, including null, fall to the default and count as success. For example, a
        /// reply with status_code "201", or with no code at all, takes the success path.
        /// </summary>
        private static ResultCode GetResultCode(string statusCode)
        {
            switch (statusCode)
            {
                case "200":
                    return ResultCode.Success;
                case "400":
                    return ResultCode.Error;
                case "401":
                    return ResultCode.Error;
                case "404":
                    return ResultCode.Error;
                case "407":
                    return ResultCode.Error;
                case "409":
                    return ResultCode.Error;
                case "412":
                    return ResultCode.Error;
                case "415":
                    return ResultCode.Error;
                case "499":
                    return ResultCode.Success;
                case "500":
                    return ResultCode.Error;
                case "502":
                    return ResultCode.Error;
                case "503":
                    return ResultCode.Error;
                default:
                    return ResultCode.Success;
            }
        }

        private static TransactionType GetTransactionType(string type)
        {
            // Matching is case-insensitive through ToUpper, so "charge" and "Charge" both give
            // Purchase; any other value gives Unknown.
            switch (type.ToUpper())
            {
                case "CHARGE":
                    return TransactionType.Purchase;
                case "PREAUTHORIZE":
                    return TransactionType.Authorisation;
                case "REFUND":
                    return TransactionType.Refund;
                default:
                    return TransactionType.Unknown;
            }
        }

        private static AuthorizationStatus GetAuthorizationStatus(string status)
        {
            // ACCEPTED, APPROVED and SUCCESS all map to Accepted, and PENDING maps to OnLine.
            // UNKNOWN and any unlisted value give NotProcessed.
            switch (status.ToUpper())
            {
                case "ACCEPTED":
                    return AuthorizationStatus.Accepted;
                case "APPROVED":
                    return AuthorizationStatus.Accepted;
                case "SUCCESS":
                    return AuthorizationStatus.Accepted;
                case "DECLINED":
                    return AuthorizationStatus.Rejected;
                case "ABORTED":
                    return AuthorizationStatus.Aborted;
                case "PENDING":
                    return AuthorizationStatus.OnLine;
                case "UNKNOWN":
                    return AuthorizationStatus.NotProcessed;
                default:
                    return AuthorizationStatus.NotProcessed;
            }
        }

        private static EFTVerificationMethod GetVerificationStatus(string method)
        {
            // Only the exact word NONE, in any case, maps to None; any other unrecognized method
            // gives Unknown.
            switch (method.ToUpper())
            {
                case "PIN":
                    return EFTVerificationMethod.Pin;
                case "SIGNATURE":
                    return EFTVerificationMethod.Signature;
                case "PINANDSIGNATURE":
                    return EFTVerificationMethod.PinAndSignature;
                case "NONE":
                    return EFTVerificationMethod.None;
                default:
                    return EFTVerificationMethod.Unknown;
            }
        }
    }
}
