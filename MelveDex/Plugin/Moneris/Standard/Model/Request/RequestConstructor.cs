/*
 * Builds the JSON text for each terminal request. Every builder fills StoreId, ApiToken and
 * TerminalId from settings, sets TxnType, and fills type-specific fields on the child Request. It
 * then serializes with JsonConvert and passes the text through AppendIntegrationMethod, which
 * splices PostbackUrl and Polling fields in after the opening brace. Transaction builders use
 * MonerisTransRequest. Init, pairing, cashback, surcharge and receipt builders use
 * MonerisEARequest. Card read and batch builders use MonerisBaseRequest, which has no child.
 * Amounts are always formatted with decimalFormatSpecifier under the invariant culture.
 */
using MelveDex.Domain;
using MelveDex.Domain.EFT;
using MelveDex.Domain.ExternalAccessoryManagement;
using MelveDex.Plugin.Moneris.Standard.Model.Enum;
using Newtonsoft.Json;
using System;
using System.Globalization;

namespace MelveDex.Plugin.Moneris.Standard.Model.Request
{
    class RequestConstructor
    {
        /// <summary>
        /// Custom format with at least one integer digit, exactly two decimals and no group
        /// separator. With InvariantCulture, 5 gives "5.00", 0.5 gives "0.50" and 1234.567 gives
        /// "1234.57".
        /// </summary>
        private const string decimalFormatSpecifier = "#0.00";

        #region Default

        /// <summary>
        /// MerchantId on the child request repeats the store id setting, and TerminalId appears on
        /// both the outer request and the child.
        /// </summary>
        public string CreateInitRequest(ISettingsService settingsService)
        {
            var monerisEARequest = new MonerisEARequest
            {
                StoreId = settingsService.GetValueString(SettingType.MonerisStoreId),
                ApiToken = settingsService.GetValueString(SettingType.MonerisApiToken),
                TerminalId = settingsService.GetValueString(SettingType.MonerisTerminalId),
                TxnType = Constants.MonerisTransactionType.Init,
                Request = new MonerisEAChildRequest()
            };
            monerisEARequest.Request.TerminalId = settingsService.GetValueString(SettingType.MonerisTerminalId);
            monerisEARequest.Request.MerchantId = settingsService.GetValueString(SettingType.MonerisStoreId);
            var request = JsonConvert.SerializeObject(monerisEARequest);
            request = AppendIntegrationMethod(settingsService, request);

            return request;
        }

        public string CreatePairRequest(ISettingsService settingsService, string pin = null)
        {
            var monerisEARequest = new MonerisEARequest
            {
                StoreId = settingsService.GetValueString(SettingType.MonerisStoreId),
                ApiToken = settingsService.GetValueString(SettingType.MonerisApiToken),
                TerminalId = settingsService.GetValueString(SettingType.MonerisTerminalId),
                TxnType = Constants.MonerisTransactionType.Pair,
                Request = new MonerisEAChildRequest()
            };
            monerisEARequest.Request.TerminalId = settingsService.GetValueString(SettingType.MonerisTerminalId);
            // pin defaults to null, in which case PairingToken is left null.
            monerisEARequest.Request.PairingToken = pin;
            var request = JsonConvert.SerializeObject(monerisEARequest);
            request = AppendIntegrationMethod(settingsService, request);

            return request;
        }

        public string CreateUnpairRequest(ISettingsService settingsService)
        {
            var monerisEARequest = new MonerisEARequest
            {
                StoreId = settingsService.GetValueString(SettingType.MonerisStoreId),
                ApiToken = settingsService.GetValueString(SettingType.MonerisApiToken),
                TerminalId = settingsService.GetValueString(SettingType.MonerisTerminalId),
                TxnType = Constants.MonerisTransactionType.Unpair,
                Request = new MonerisEAChildRequest()
            };
            monerisEARequest.Request.TerminalId = settingsService.GetValueString(SettingType.MonerisTerminalId);
            var request = JsonConvert.SerializeObject(monerisEARequest);
            request = AppendIntegrationMethod(settingsService, request);

            return request;
        }

        /// <summary>
        /// Copies the cashback settings into the child request exactly as stored. No parsing or
        /// range check happens here, so the request carries whatever text the settings hold.
        /// </summary>
        public string CreateCashbackAllowanceRequest(ISettingsService settingsService, PurchaseRequest pPurchaseRequest, string txnType) 
        {
            var monerisEARequest = new MonerisEARequest
            {
                StoreId = settingsService.GetValueString(SettingType.MonerisStoreId),
                ApiToken = settingsService.GetValueString(SettingType.MonerisApiToken),
                TerminalId = settingsService.GetValueString(SettingType.MonerisTerminalId),
                TxnType = Constants.MonerisTransactionType.Cashback,
                Request = new MonerisEAChildRequest()
            };
            monerisEARequest.Request.EnableCashback = settingsService.GetValueString(SettingType.MonerisCashbackEnable);
            monerisEARequest.Request.InteracCashbackLimit = settingsService.GetValueString(SettingType.MonerisCashbackInteracLimit);
            monerisEARequest.Request.VisaCashbackLimit = settingsService.GetValueString(SettingType.MonerisCashbackVisaLimit);
            monerisEARequest.Request.MastercardCashbackLimit = settingsService.GetValueString(SettingType.MonerisCashbackMastercardLimit);
            monerisEARequest.Request.AllowCashbackCustomEntry = settingsService.GetValueString(SettingType.MonerisAllowCustomCashbackEntry);
            monerisEARequest.Request.PredefinedAmount1 = settingsService.GetValueString(SettingType.MonerisPredefinedAmount1);
            monerisEARequest.Request.PredefinedAmount2 = settingsService.GetValueString(SettingType.MonerisPredefinedAmount2);
            monerisEARequest.Request.PredefinedAmount3 = settingsService.GetValueString(SettingType.MonerisPredefinedAmount3);

            var request = JsonConvert.SerializeObject(monerisEARequest);
            request = AppendIntegrationMethod(settingsService, request);

            return request;
        }

        public string CreateSurchargeAllowanceRequest(ISettingsService settingsService)
        {
            var monerisEARequest = new MonerisEARequest
            {
                StoreId = settingsService.GetValueString(SettingType.MonerisStoreId),
                ApiToken = settingsService.GetValueString(SettingType.MonerisApiToken),
                TerminalId = settingsService.GetValueString(SettingType.MonerisTerminalId),
                TxnType = Constants.MonerisTransactionType.Surcharge,
                Request = new MonerisEAChildRequest()
            };
            // Same pass-through as cashback: the enable flag, both Interac fees and the threshold
            // are sent as raw setting strings.
            monerisEARequest.Request.EnableSurcharge = settingsService.GetValueString(SettingType.MonerisSurchargeEnable);
            monerisEARequest.Request.SurchargeFeeOnInterac = settingsService.GetValueString(SettingType.MonerisSurchargeInteracFee);
            monerisEARequest.Request.SurchargeFeeOnInteracCashback = settingsService.GetValueString(SettingType.MonerisSurchargeInteracCashbackFee);
            monerisEARequest.Request.ThresholdLimit = settingsService.GetValueString(SettingType.MonerisSurchargeThreshold);

            var request = JsonConvert.SerializeObject(monerisEARequest);
            request = AppendIntegrationMethod(settingsService, request);

            return request;
        }

        #endregion Default

        #region CreditCard

        /// <summary>
        /// txnType is sent as given and drives the branches below. PreAuthCompletion references the
        /// original transaction. Every other type gets an entry method and may carry cashback. Only
        /// Purchase may receive a SetTip code.
        /// </summary>
        public string CreatePurchaseRequest(ISettingsService settingsService, Domain.EFT.PurchaseRequest pPurchaseRequest, string txnType)
        {
            MonerisTransRequest monerisEARequest = new MonerisTransRequest
            {
                StoreId = settingsService.GetValueString(SettingType.MonerisStoreId),
                ApiToken = settingsService.GetValueString(SettingType.MonerisApiToken),
                TerminalId = settingsService.GetValueString(SettingType.MonerisTerminalId),
                TxnType = txnType,
                Request = new MonerisTransChildRequest()
            };
            var totalAmount = pPurchaseRequest.AmountBreakdown.TotalAmount;

            if (txnType != Constants.MonerisTransactionType.PreAuthCompletion)
            {
                // ManualEntry forces ManualEntered; otherwise the MonerisEntryMethod setting
                // string is sent as is.
                monerisEARequest.Request.EntryMethod = pPurchaseRequest.ManualEntry ? Constants.EntryMethod.ManualEntered : settingsService.GetValueString(SettingType.MonerisEntryMethod);

                // With cashback, the entry method becomes CashbackAllowed, overriding
                // ManualEntered, and the cashback is taken out of Amount. Example: TotalAmount
                // 50.00 with CashbackAmount 20.00 sends Amount "30.00" and EntryMethod "B".
                if (pPurchaseRequest.AmountBreakdown.CashbackAmount > 0)
                {
                    monerisEARequest.Request.EntryMethod = Constants.EntryMethod.CashbackAllowed;
                    totalAmount -= pPurchaseRequest.AmountBreakdown.CashbackAmount;
                }
            }
            else
            {
                // A completion names the pre-authorization by its EFT transaction id, and no entry
                // method is set. If OriginalIds is null, TxnNumber stays null.
                monerisEARequest.Request.TxnNumber = pPurchaseRequest.OriginalIds?.EFTTransactionId;
            }
            
            // OrderId is always this request's own TransactionId, completions included.
            // CreateFinalizePreAuthRequest uses the original transaction id instead.
            monerisEARequest.Request.OrderId = pPurchaseRequest.TransactionId;
            monerisEARequest.Request.Amount = totalAmount.ToString(decimalFormatSpecifier, CultureInfo.InvariantCulture);

            // A tip prompt is only requested for Purchase, and only when the MonerisTipOption
            // setting is non-empty. Text that fails to parse still ends up as the Disabled code.
            if (txnType == Constants.MonerisTransactionType.Purchase &&
                !string.IsNullOrEmpty(settingsService.GetValueString(SettingType.MonerisTipOption)))
            {
                monerisEARequest.Request.SetTip = GetTipOption(settingsService);
            }

            var request = JsonConvert.SerializeObject(monerisEARequest);
            request = AppendIntegrationMethod(settingsService, request);

            return request;
        }

        /// <summary>
        /// Works like CreatePurchaseRequest without cashback, so Amount is the full TotalAmount.
        /// OrderId comes from OriginalIds.TransactionId, so a null OriginalIds leaves both OrderId
        /// and TxnNumber null.
        /// </summary>
        public string CreateFinalizePreAuthRequest(ISettingsService settingsService, FinalizePreAuthRequest finalizePreAuthRequest, string txnType)
        {
            MonerisTransRequest monerisEARequest = new MonerisTransRequest
            {
                StoreId = settingsService.GetValueString(SettingType.MonerisStoreId),
                ApiToken = settingsService.GetValueString(SettingType.MonerisApiToken),
                TerminalId = settingsService.GetValueString(SettingType.MonerisTerminalId),
                TxnType = txnType,
                Request = new MonerisTransChildRequest()
            };

            if (txnType != Constants.MonerisTransactionType.PreAuthCompletion)
            {
                monerisEARequest.Request.EntryMethod = finalizePreAuthRequest.ManualEntry ? Constants.EntryMethod.ManualEntered : settingsService.GetValueString(SettingType.MonerisEntryMethod);
            }
            else
            {
                monerisEARequest.Request.TxnNumber = finalizePreAuthRequest.OriginalIds?.EFTTransactionId;
            }

            monerisEARequest.Request.OrderId = finalizePreAuthRequest.OriginalIds?.TransactionId;
            monerisEARequest.Request.Amount = finalizePreAuthRequest.AmountBreakdown.TotalAmount.ToString(decimalFormatSpecifier, CultureInfo.InvariantCulture);

            if (txnType == Constants.MonerisTransactionType.Purchase &&
               !string.IsNullOrEmpty(settingsService.GetValueString(SettingType.MonerisTipOption)))
            {
                monerisEARequest.Request.SetTip = GetTipOption(settingsService);
            }

            var request = JsonConvert.SerializeObject(monerisEARequest);
            request = AppendIntegrationMethod(settingsService, request);

            return request;
        }

        /// <summary>
        /// By default OrderId is the new TransactionId. When an original EFT transaction id is
        /// present, OrderId is replaced by the original TransactionId and TxnNumber is set as well.
        /// </summary>
        public string CreateRefundRequest(ISettingsService settingsService, RefundRequest pRefundRequest)
        {
            MonerisTransRequest monerisEARequest = new MonerisTransRequest
            {
                StoreId = settingsService.GetValueString(SettingType.MonerisStoreId),
                ApiToken = settingsService.GetValueString(SettingType.MonerisApiToken),
                TerminalId = settingsService.GetValueString(SettingType.MonerisTerminalId),
                TxnType = Constants.MonerisTransactionType.Refund,
                Request = new MonerisTransChildRequest()
            };

            monerisEARequest.Request.EntryMethod = pRefundRequest.ManualEntry ? Constants.EntryMethod.ManualEntered : settingsService.GetValueString(SettingType.MonerisEntryMethod);
            monerisEARequest.Request.OrderId = pRefundRequest.TransactionId;
            monerisEARequest.Request.Amount = pRefundRequest.AmountBreakdown.TotalAmount.ToString(decimalFormatSpecifier, CultureInfo.InvariantCulture);

            // An empty EFT transaction id counts as absent, the same as null.
            if (!string.IsNullOrEmpty(pRefundRequest?.OriginalIds?.EFTTransactionId))
            {
                monerisEARequest.Request.OrderId = pRefundRequest.OriginalIds?.TransactionId;
                monerisEARequest.Request.TxnNumber = pRefundRequest.OriginalIds?.EFTTransactionId;
            }

            var request = JsonConvert.SerializeObject(monerisEARequest);
            request = AppendIntegrationMethod(settingsService, request);

            return request;
        }

        /// <summary>
        /// A void is sent as PurchaseCorrect with the full amount and both original ids. A null
        /// OriginalIds sends null OrderId and TxnNumber.
        /// </summary>
        public string CreateVoidRequest(ISettingsService settingsService, VoidRequest pVoidRequest)
        {
            MonerisTransRequest monerisEARequest = new MonerisTransRequest
            {
                StoreId = settingsService.GetValueString(SettingType.MonerisStoreId),
                ApiToken = settingsService.GetValueString(SettingType.MonerisApiToken),
                TerminalId = settingsService.GetValueString(SettingType.MonerisTerminalId),
                TxnType = Constants.MonerisTransactionType.PurchaseCorrect,
                Request = new MonerisTransChildRequest()
            };

            monerisEARequest.Request.EntryMethod = pVoidRequest.ManualEntry ? Constants.EntryMethod.ManualEntered : settingsService.GetValueString(SettingType.MonerisEntryMethod);
            monerisEARequest.Request.Amount = pVoidRequest.AmountBreakdown.TotalAmount.ToString(decimalFormatSpecifier, CultureInfo.InvariantCulture);
            monerisEARequest.Request.OrderId = pVoidRequest.OriginalIds?.TransactionId;
            monerisEARequest.Request.TxnNumber = pVoidRequest.OriginalIds?.EFTTransactionId;

            var request = JsonConvert.SerializeObject(monerisEARequest);
            request = AppendIntegrationMethod(settingsService, request);

            return request;
        }

        public string CreateGetReceiptRequest(ISettingsService settingsService, ReceiptType type)
        {
            var monerisEARequest = new MonerisEARequest
            {
                StoreId = settingsService.GetValueString(SettingType.MonerisStoreId),
                ApiToken = settingsService.GetValueString(SettingType.MonerisApiToken),
                TerminalId = settingsService.GetValueString(SettingType.MonerisTerminalId),
                TxnType = Constants.MonerisTransactionType.GetReceipt,
                Request = new MonerisEAChildRequest()
            };

            // Merchant maps to "M" and Customer to "C"; any other ReceiptType leaves the field
            // unset.
            if (type == ReceiptType.Merchant)
            {
                monerisEARequest.Request.ReceiptType = "M";
            }
            else if (type == ReceiptType.Customer)
            {
                monerisEARequest.Request.ReceiptType = "C";
            }

            var request = JsonConvert.SerializeObject(monerisEARequest);
            request = AppendIntegrationMethod(settingsService, request);

            return request;
        }

        public string CreateCardReadRequest(ISettingsService settingsService)
        {
            // No child Request is built, so only the top-level fields set here plus any
            // integration fields are serialized.
            var monerisEARequest = new MonerisBaseRequest
            {
                StoreId = settingsService.GetValueString(SettingType.MonerisStoreId),
                ApiToken = settingsService.GetValueString(SettingType.MonerisApiToken),
                TerminalId = settingsService.GetValueString(SettingType.MonerisTerminalId),
                TxnType = Constants.MonerisTransactionType.CardRead
            };

            var request = JsonConvert.SerializeObject(monerisEARequest);
            request = AppendIntegrationMethod(settingsService, request);

            return request;
        }

        /// <summary>
        /// txnType is sent unchanged; nothing here restricts it to a batch type.
        /// </summary>
        public string CreateBatchRequest(ISettingsService settingsService, string txnType)
        {
            var monerisEARequest = new MonerisBaseRequest
            {
                StoreId = settingsService.GetValueString(SettingType.MonerisStoreId),
                ApiToken = settingsService.GetValueString(SettingType.MonerisApiToken),
                TerminalId = settingsService.GetValueString(SettingType.MonerisTerminalId),
                TxnType = txnType
            };

            var request = JsonConvert.SerializeObject(monerisEARequest);
            request = AppendIntegrationMethod(settingsService, request);

            return request;
        }

        private string GetTipOption(ISettingsService settingsService)
        {
            // Enum.TryParse is case-sensitive and also accepts numeric text. "ByPercentage" or "2"
            // yields "TC". "bypercentage" fails to parse and, like the out-of-range "9", reaches
            // the default "TF".
            var tipOption = System.Enum.TryParse(settingsService.GetValueString(SettingType.MonerisTipOption), out TipOption t) ? t : TipOption.Disabled;
            switch (tipOption)
            {
                case TipOption.ByAmountOrPercentage:
                    return "TH";
                case TipOption.ByDollarAmount:
                    return "TB";
                case TipOption.ByPercentage:
                    return "TC";
                default:
                    return "TF";
            }
        }

        /// <summary>
        /// Inserts text right after the first character, which must be the JSON opening brace.
        /// Postback and Both add PostbackUrl. Both also adds Polling, inserted second so it ends up
        /// first. Example with Both: {"StoreId":...} becomes { "Polling": "true", "PostbackUrl":
        /// "u","StoreId":...}. A numeric value such as "7" parses and adds only PostbackUrl.
        /// Unparseable text returns the request unchanged.
        /// </summary>
        private string AppendIntegrationMethod(ISettingsService settingsService, string request)
        {
            if (System.Enum.TryParse(settingsService.GetValueString(SettingType.MonerisIntegrationMethod), out IntegrationMethod t))
            {
                if (t != IntegrationMethod.Polling)
                {
                    // The URL setting is placed between quotes verbatim, with no JSON escaping.
                    request = request.Substring(0, 1) + $" \"PostbackUrl\": \"{settingsService.GetValueString(SettingType.MonerisPostbackUrl)}\"," + request.Substring(1);
                }
                if (t == IntegrationMethod.Both)
                {
                    request = request.Substring(0, 1) + " \"Polling\": \"true\"," + request.Substring(1);
                }
            }
            return request;
        }

        #endregion CreditCard
    }
}
