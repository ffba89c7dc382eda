/*
 * Connects the host's EFT interfaces to a payment terminal reached through the external-accessory
 * layer's dal object. The request-driven transaction methods all follow one path. They validate
 * the request, have RequestConstructor build a terminal message and send its ToString text through
 * dal. They then copy currency or amount data from the request into the response, run
 * TransactionResponseValidationService and return the response. StartSessionAsync opens the dal
 * connection, FinishSessionAsync closes it, and dal progress text reaches callers through
 * ProgressUpdate after PublishProgressUpdate strips fixed markers. Throughout, EngineException is
 * logged and rethrown unchanged, while other exceptions are wrapped in an EFTException that keeps
 * the original as its inner exception.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using MelveDex.Core;
using MelveDex.Domain;
using MelveDex.Domain.EFT;
using MelveDex.Domain.ExternalAccessoryManagement;
using MelveDex.Plugin.Worldpay.Standard.WorldpayRequest;
using MelveDex.Plugin.Worldpay.Standard.WorldpayResponse;

namespace MelveDex.Plugin.Worldpay.Standard
{
    /// <summary>
    /// One instance serves every capability interface listed here, so the host can cast it to any
    /// of them, and each validation call hands this same instance to the response validator.
    /// </summary>
    internal class EFT : IEFT, IPayFeatureFlag, IPED, IReport, IPreAuth, ICancelPreAuth, ICancel, IGetTransaction, ISession, ISignatureVerification, IVerification, IVoiceAuthentication, IAmountConfirmation
    {
        /// <summary>
        /// Held as the concrete EAManagement type, because every terminal exchange goes through its
        /// dal member, which the interface type does not expose.
        /// </summary>
        private readonly EAManagement eaManagement;
        /// <summary>
        /// Builds the terminal message objects; callers only ever send the string that ToString
        /// produces from them.
        /// </summary>
        private readonly RequestConstructor requestConstructor;
        private readonly ResponseConstructor responseConstructor;

        #region FeatureFlags

        /// <summary>
        /// The flags are constant answers to IPayFeatureFlag: cashback and tip are marked as taken
        /// on the terminal, while every other amount or entry mode listed here is marked as not
        /// coming from the POS.
        /// </summary>
        public bool IsCashbackFromPOS => false;

        /// <summary>
        /// Pairs with ConfirmAmountAsync, which sends the cashback amount back to the terminal when
        /// a verification step asks for it.
        /// </summary>
        public bool IsCashbackOnTerminal => true;

        public bool IsTipFromPOS => false;

        public bool IsTipOnTerminal => true;

        public bool IsSurchargeFromPOS => false;

        public bool IsTaxFromPOS => false;

        public bool IsManualEntryFromPOS => false;

        public bool IsMOTOFromPOS => false;

        public bool IsTokenInResponse => true;

        /// <summary>
        /// Pairs with the Token branches in PurchaseAsync and RefundAsync, which pick a token
        /// request whenever the request's Token is non-empty.
        /// </summary>
        public bool IsTokenEFT => true;

        public bool IsReferencedRefund => false;

        /// <summary>
        /// Standalone refunds are enabled and referenced refunds are not, which fits RefundAsync
        /// building its request from the refund data and token alone.
        /// </summary>
        public bool IsStandaloneRefund => true;

        public bool IsProductLevelBlocking => false;

        public bool IsVoidAny => true;

        public bool IsVoucher => false;

        public bool IsReceiptInResponse => true;

        public bool IsVoidHandledAsRefund => false;

        public bool IsForceFlagPossible => false;

        public bool IsInstallmentFromPOS => false;

        public bool IsInstallmentFromPED => false;
        #endregion

        /// <summary>
        /// Raised from PublishProgressUpdate with cleaned dal messages; when nothing is subscribed,
        /// the message is only logged.
        /// </summary>
        public event EFTProgressUpdate ProgressUpdate;

        /// <summary>
        /// Any IEAManagement other than the concrete EAManagement is refused with a GENERIC
        /// EAException, so no half-built instance without dal exists.
        /// </summary>
        public EFT(IEAManagement eaManagement)
        {
            if (eaManagement is EAManagement)
            {
                this.eaManagement = (EAManagement)eaManagement;
                this.requestConstructor = new RequestConstructor();
                this.responseConstructor = new ResponseConstructor();
                // Subscribing here means terminal progress text starts flowing to ProgressUpdate
                // as soon as the object exists, before any session is started.
                this.eaManagement.dal.ProgressUpdateEvent += PublishProgressUpdate;
            }
            else
            {
                throw new EAException(EAException.EAErrorCode.GENERIC, "Unknown EA management");
            }
        }

        /// <summary>
        /// The transactionId argument plays no part in opening the connection; any failure to open
        /// is logged and reported as FAILURE instead of being thrown.
        /// </summary>
        public async Task<SessionResponse> StartSessionAsync(string transactionId)
        {
            PluginLogger.Log(LoggingLevel.Info, "StartSessionAsync()");
            try
            {
                await eaManagement.dal.OpenConnection();
                return SessionResponse.SUCCESS;
            }
            catch (System.Exception ex)
            {
                PluginLogger.Log(LoggingLevel.Critical, "Exception in StartSession: " + ex);
                return SessionResponse.FAILURE;
            }
        }

        /// <summary>
        /// CloseConnection runs on a thread-pool thread and is awaited, so an exception it throws
        /// still lands in the catch below and becomes ERROR, unlike StartSessionAsync, which
        /// reports FAILURE.
        /// </summary>
        public async Task<SessionResponse> FinishSessionAsync()
        {
            PluginLogger.Log(LoggingLevel.Info, "FinishSessionAsync()");
            try
            {
                await Task.Run(() => this.eaManagement.dal.CloseConnection());
                return SessionResponse.SUCCESS;
            }
            catch (System.Exception ex)
            {
                PluginLogger.Log(LoggingLevel.Critical, "Exception in FinishSession: " + ex);
                return SessionResponse.ERROR;
            }
        }

        /// <summary>
        /// Validation runs before any message is built, so bad request data never reaches the
        /// terminal and its exception is wrapped as a GENERIC EFTException.
        /// </summary>
        public async Task<TransactionResponse> PurchaseAsync(PurchaseRequest purchaseRequest)
        {
            PluginLogger.Log(LoggingLevel.Info, "PurchaseAsync()");
            PluginLogger.Log(LoggingLevel.Debug, purchaseRequest.ToString());

            try
            {
                DataValidation.VerifyRequestData(purchaseRequest);
                WorldpayBaseRequest request = new WorldpayBaseRequest();
                // A non-empty Token selects the token purchase message; a null or empty token
                // falls through to the standard purchase.
                if (!string.IsNullOrEmpty(purchaseRequest.Token))
                {
                    request = requestConstructor.CreateTokenPurchaseRequest(purchaseRequest);
                }
                else
                {
                    request = requestConstructor.CreatePurchaseRequest(purchaseRequest);
                }

                // The false flag matches the other requests that begin a transaction, while
                // follow-up replies such as signature, voice, amount and cancel pass true.
                var r = await eaManagement.dal.HandleMessageAsync(request.ToString(), false);
                // The response's currency is overwritten with the request's before validation, so
                // the validator and the caller see the currency that was asked for, and a response
                // without an AmountBreakdown fails here and is wrapped as GENERIC.
                r.AmountBreakdown.CurrencyCode = purchaseRequest.AmountBreakdown.CurrencyCode;
                TransactionResponseValidationService.ValidateTransactionResponse(r, TransactionType.PURCHASE, this, PluginLogger.GetLogHandle());
                return r;
            }
            catch (EngineException engineEx)
            {
                PluginLogger.Log(LoggingLevel.Critical, "Exception in purchase (" + engineEx.Message + ")");
                throw;
            }
            catch (System.Exception ex)
            {
                PluginLogger.Log(LoggingLevel.Critical, "Exception in purchase (" + ex.Message + ")");
                throw new EFTException(EFTException.EFTErrorCode.GENERIC, "Could not complete the purchase", ex);
            }
        }

        public async Task<TransactionResponse> RefundAsync(RefundRequest refundRequest)
        {
            PluginLogger.Log(LoggingLevel.Info, "RefundAsync()");
            PluginLogger.Log(LoggingLevel.Debug, refundRequest.ToString());
            try
            {
                // The refund path mirrors PurchaseAsync: validate, pick the token or plain refund
                // message, send with false, copy the request currency, then validate as REFUND.
                DataValidation.VerifyRequestData(refundRequest);
                WorldpayBaseRequest request = new WorldpayBaseRequest();
                if (!string.IsNullOrEmpty(refundRequest.Token))
                {
                    request = requestConstructor.CreateTokenRefundRequest(refundRequest);
                }
                else
                {
                    request = requestConstructor.CreateRefundRequest(refundRequest);
                }

                var r = await eaManagement.dal.HandleMessageAsync(request.ToString(), false);
                r.AmountBreakdown.CurrencyCode = refundRequest.AmountBreakdown.CurrencyCode;
                TransactionResponseValidationService.ValidateTransactionResponse(r, TransactionType.REFUND, this, PluginLogger.GetLogHandle());
                return r;
            }
            catch (EngineException engineEx)
            {
                PluginLogger.Log(LoggingLevel.Critical, "Exception in refund (" + engineEx.Message + ")");
                throw;
            }
            catch (System.Exception ex)
            {
                PluginLogger.Log(LoggingLevel.Critical, "Exception in refund (" + ex.Message + ")");
                throw new EFTException(EFTException.EFTErrorCode.GENERIC, "Could not complete the refund", ex);
            }
        }

        public async Task<TransactionResponse> VoidAsync(VoidRequest voidRequest)
        {
            PluginLogger.Log(LoggingLevel.Info, "VoidAsync()");
            PluginLogger.Log(LoggingLevel.Debug, voidRequest.ToString());
            try
            {
                DataValidation.VerifyRequestData(voidRequest);
                // A void needs no token choice; the message comes straight from the void request.
                WorldpayVoidRequest request = requestConstructor.CreateVoidRequest(voidRequest);
                var r = await eaManagement.dal.HandleMessageAsync(request.ToString(), false);
                PluginLogger.Log(LoggingLevel.Debug, string.Format("Response: [{0}]", r));
                // Unlike the other transactions, the whole AmountBreakdown is replaced by the
                // request's, not just the currency code, so amounts in the terminal reply are
                // discarded before validation.
                r.AmountBreakdown = voidRequest.AmountBreakdown;
                TransactionResponseValidationService.ValidateTransactionResponse(r, TransactionType.VOID, this, PluginLogger.GetLogHandle());
                return r;
            }
            catch (EngineException engineEx)
            {
                PluginLogger.Log(LoggingLevel.Critical, "Exception in void (" + engineEx.Message + ")");
                throw;
            }
            catch (System.Exception ex)
            {
                PluginLogger.Log(LoggingLevel.Critical, "Exception in void (" + ex.Message + ")");
                throw new EFTException(EFTException.EFTErrorCode.GENERIC, "Could not void the transaction", ex);
            }
        }

        public async Task<TransactionResponse> PreAuthAsync(PurchaseRequest purchaseRequest)
        {
            PluginLogger.Log(LoggingLevel.Info, "PreAuth()");
            PluginLogger.Log(LoggingLevel.Debug, purchaseRequest.ToString());
            try
            {
                DataValidation.VerifyRequestData(purchaseRequest);
                // A pre-auth always uses the dedicated pre-auth message, and the Token property is
                // not consulted here.
                WorldpayBaseRequest request = requestConstructor.CreatePreAuthRequest(purchaseRequest);
                var r = await eaManagement.dal.HandleMessageAsync(request.ToString(), false);
                r.AmountBreakdown.CurrencyCode = purchaseRequest.AmountBreakdown.CurrencyCode;
                TransactionResponseValidationService.ValidateTransactionResponse(r, TransactionType.PRE_AUTH, this, PluginLogger.GetLogHandle());
                return r;
            }
            catch (EngineException engineEx)
            {
                PluginLogger.Log(LoggingLevel.Critical, "Exception in PreAuth (" + engineEx.Message + ")");
                throw;
            }
            catch (System.Exception ex)
            {
                PluginLogger.Log(LoggingLevel.Critical, "Exception in PreAuth (" + ex.Message + ")");
                throw new EFTException(EFTException.EFTErrorCode.GENERIC, "Could not complete the pre-auth", ex);
            }
        }

        public async Task<TransactionResponse> FinalizePreAuthAsync(FinalizePreAuthRequest finalizePreAuthRequest)
        {
            PluginLogger.Log(LoggingLevel.Info, "FinalizePreAuthAsync()");
            PluginLogger.Log(LoggingLevel.Debug, finalizePreAuthRequest.ToString());
            try
            {
                DataValidation.VerifyRequestData(finalizePreAuthRequest);
                WorldPayPreAuthConfirmationRequest request = requestConstructor.CreatePreAuthConfirmationRequest(finalizePreAuthRequest);
                var r = await eaManagement.dal.HandleMessageAsync(request.ToString(), false);
                r.AmountBreakdown.CurrencyCode = finalizePreAuthRequest.AmountBreakdown.CurrencyCode;
                // Checks the original-transaction identifiers of the finalize request against the
                // response after the currency copy and before the general validation; any failure
                // is wrapped as GENERIC.
                DataValidation.VerifyOriginalIdData(finalizePreAuthRequest, r);
                TransactionResponseValidationService.ValidateTransactionResponse(r, TransactionType.FINALISE_PREAUTH, this, PluginLogger.GetLogHandle());
                return r;
            }
            catch (EngineException engineEx)
            {
                PluginLogger.Log(LoggingLevel.Critical, "Exception in FinalizePreAuth (" + engineEx.Message + ")");
                throw;
            }
            catch (System.Exception ex)
            {
                PluginLogger.Log(LoggingLevel.Critical, "Exception in FinalizePreAuth (" + ex.Message + ")");
                throw new EFTException(EFTException.EFTErrorCode.GENERIC, "Could not finalize the pre-auth", ex);
            }
        }

        public async Task<TransactionResponse> CancelPreAuthAsync(VoidRequest voidRequest)
        {
            PluginLogger.Log(LoggingLevel.Info, "CancelPreAuthAsync()");
            PluginLogger.Log(LoggingLevel.Debug, voidRequest.ToString());
            try
            {
                DataValidation.VerifyRequestData(voidRequest);
                // A pre-auth cancellation is sent as the same confirmation-request type that
                // FinalizePreAuthAsync uses, but built by the cancel constructor from a
                // VoidRequest, and it is validated as VOID_PREAUTH.
                WorldPayPreAuthConfirmationRequest request = requestConstructor.CreatePreAuthCancelRequest(voidRequest);
                var r = await eaManagement.dal.HandleMessageAsync(request.ToString(), false);
                r.AmountBreakdown.CurrencyCode = voidRequest.AmountBreakdown.CurrencyCode;
                TransactionResponseValidationService.ValidateTransactionResponse(r, TransactionType.VOID_PREAUTH, this, PluginLogger.GetLogHandle());
                return r;
            }
            catch (EngineException engineEx)
            {
                PluginLogger.Log(LoggingLevel.Critical, "Exception in CancelPreAuthAsync (" + engineEx.Message + ")");
                throw;
            }
            catch (System.Exception ex)
            {
                PluginLogger.Log(LoggingLevel.Critical, "Exception in CancelPreAuthAsync (" + ex.Message + ")");
                throw new EFTException(EFTException.EFTErrorCode.GENERIC, "Could not cancel the pre-auth", ex);
            }
        }

        /// <summary>
        /// This method is not async, so the FEATURE_NOT_SUPPORTED exception is thrown at the call
        /// itself rather than being carried in a returned task.
        /// </summary>
        public Task<TransactionResponse> UpdatePreAuthAsync(PurchaseRequest purchaseRequest)
        {
            PluginLogger.Log(LoggingLevel.Info, "UpdatePreAuthAsync()");
            throw new EFTException(EFTException.EFTErrorCode.FEATURE_NOT_SUPPORTED, "UpdatePreAuthAsync is not supported by WorldPay");
        }

        /// <summary>
        /// Sends the operator's yes or no on the signature as a reply inside the running
        /// transaction, which is why the second dal argument is true.
        /// </summary>
        public async Task<TransactionResponse> VerifySignatureAsync(bool signatureConfirmation)
        {
            PluginLogger.Log(LoggingLevel.Info, "VerifySignatureAsync()");
            PluginLogger.Log(LoggingLevel.Debug, "Signature Confirmed: " + signatureConfirmation);

            try
            {
                var r = await eaManagement.dal.HandleMessageAsync(
                    this.requestConstructor.CreateSignatureVerificationRequest(signatureConfirmation).ToString(), true);
                // The validator is given the transaction type the terminal reported, because this
                // reply is not tied to one fixed transaction type.
                TransactionResponseValidationService.ValidateTransactionResponse(r, r.TransactionType, this, PluginLogger.GetLogHandle());
                return r;
            }
            catch (EngineException engineEx)
            {
                PluginLogger.Log(LoggingLevel.Critical, "Exception in VerifySignatureAsync (" + engineEx.Message + ")");
                throw;
            }
            catch (System.Exception ex)
            {
                PluginLogger.Log(LoggingLevel.Critical, "Exception in VerifySignatureAsync (" + ex.Message + ")");
                throw new EFTException(EFTException.EFTErrorCode.GENERIC, "Could not verify the signature", ex);
            }
        }

        /// <summary>
        /// Sends the authorisation number typed by the operator back to the terminal as a
        /// mid-transaction reply; the response is validated against whatever type the terminal
        /// reports.
        /// </summary>
        public async Task<TransactionResponse> ConfirmVoiceAuthenticationAsync(string authorisationNumber)
        {
            PluginLogger.Log(LoggingLevel.Info, "ConfirmVoiceAuthenticationAsync()");
            PluginLogger.Log(LoggingLevel.Debug, "VoiceAutentication code: " + authorisationNumber);

            try
            {
                var r = await eaManagement.dal.HandleMessageAsync(this.requestConstructor.CreateVoiceAuthenticationRequest(authorisationNumber).ToString(), true);
                TransactionResponseValidationService.ValidateTransactionResponse(r, r.TransactionType, this, PluginLogger.GetLogHandle());
                return r;
            }
            catch (EngineException engineEx)
            {
                PluginLogger.Log(LoggingLevel.Critical, "Exception in ConfirmVoiceAuthenticationAsync (" + engineEx.Message + ")");
                throw;
            }
            catch (System.Exception ex)
            {
                PluginLogger.Log(LoggingLevel.Critical, "Exception in ConfirmVoiceAuthenticationAsync (" + ex.Message + ")");
                throw new EFTException(EFTException.EFTErrorCode.GENERIC, "Could not verify the signature", ex);
            }
        }

        /// <summary>
        /// Only the CashbackAmount is taken from the breakdown and sent; the other parts of the
        /// breakdown are used only for logging here.
        /// </summary>
        public async Task<TransactionResponse> ConfirmAmountAsync(AmountBreakdown amountBreakdown)
        {
            PluginLogger.Log(LoggingLevel.Info, "ConfirmAmountAsync()");
            PluginLogger.Log(LoggingLevel.Debug, "CashbackAmount: " + amountBreakdown.CashbackAmount.ToString());

            try
            {
                var r = await eaManagement.dal.HandleMessageAsync(this.requestConstructor.CreateCashbackConfirmationRequest(amountBreakdown.CashbackAmount).ToString(), true);
                TransactionResponseValidationService.ValidateTransactionResponse(r, r.TransactionType, this, PluginLogger.GetLogHandle());
                return r;
            }
            catch (EngineException engineEx)
            {
                PluginLogger.Log(LoggingLevel.Critical, "Exception in ConfirmAmountAsync (" + engineEx.Message + ")");
                throw;
            }
            catch (System.Exception ex)
            {
                PluginLogger.Log(LoggingLevel.Critical, "Exception in ConfirmAmountAsync (" + ex.Message + ")");
                throw new EFTException(EFTException.EFTErrorCode.GENERIC, "Could not confirm the amount", ex);
            }
        }

        /// <summary>
        /// Verifications are sent one at a time in list order, and each response replaces the
        /// previous one, so only the last is returned; for example [BOOLEAN, STRING] sends a
        /// signature reply, then a voice reply, and returns the voice response, while an empty list
        /// sends nothing and returns null.
        /// </summary>
        public async Task<TransactionResponse> VerifyAsync(List<Verification> verifications, TransactionIdentification ids)
        {
            PluginLogger.Log(LoggingLevel.Info, "VerifyAsync()");
            TransactionResponse response = null;
            try
            {
                foreach (var verification in verifications)
                {
                    if (verification.VerificationType == VerificationType.BOOLEAN)
                    {
                        // VerificationService.ParseBoolean turns the untyped Value into the bool
                        // that VerifySignatureAsync needs.
                        response = await VerifySignatureAsync(VerificationService.ParseBoolean(verification.Value));
                    }
                    else if (verification.VerificationType == VerificationType.STRING)
                    {
                        response = await ConfirmVoiceAuthenticationAsync(verification.Value.ToString());
                    }
                    else if (verification.VerificationType == VerificationType.AMMOUNT_BREAKDOWN)
                    {
                        // The cast requires Value to be an AmountBreakdown; any other object
                        // throws InvalidCastException, which the general catch below turns into a
                        // GENERIC EFTException.
                        response = await ConfirmAmountAsync((AmountBreakdown)verification.Value);
                    }
                    else
                    {
                        // A type outside the three handled ones stops the loop at that point, but
                        // verifications earlier in the list have already been sent to the
                        // terminal.
                        throw new EFTException(EFTException.EFTErrorCode.FEATURE_NOT_SUPPORTED, "VerificationType: " + verification.VerificationType + " is not supported by Worldpay");
                    }
                }

                return response;
            }
            catch (EngineException engineEx)
            {
                PluginLogger.Log(LoggingLevel.Critical, "Verification Error: " + engineEx.Message);
                throw;
            }
            catch (System.Exception ex)
            {
                PluginLogger.Log(LoggingLevel.Critical, "Verification Error: " + ex.Message);
                // Unlike the other methods, this wrap passes no inner exception, so the original
                // error appears only in the log line above.
                throw new EFTException(EFTException.EFTErrorCode.GENERIC, "Could not complete the verification");
            }
        }

        public async Task<TransactionResponse> GetTransactionAsync(TransactionIdentification transactionIdentification)
        {
            PluginLogger.Log(LoggingLevel.Info, "GetTransactionAsync()");
            try
            {
                // The list order is fixed and is the order handed to the dal: the transaction
                // record first, then the merchant receipt, then the customer receipt, each keyed
                // by the same TransactionId.
                List<string> commands = new List<string>();
                commands.Add(requestConstructor.CreateGetLastTransactionRequest(transactionIdentification.TransactionId).ToString());
                commands.Add(requestConstructor.CreateGetMerchantReceipt(transactionIdentification.TransactionId).ToString());
                commands.Add(requestConstructor.CreateGetCustomerReceipt(transactionIdentification.TransactionId).ToString());

                var r = await this.eaManagement.dal.HandleLastTransactionAsync(commands);
                TransactionResponseValidationService.ValidateTransactionResponse(r, r.TransactionType, this, PluginLogger.GetLogHandle());
                return r;
            }
            catch (EngineException engineEx)
            {
                PluginLogger.Log(LoggingLevel.Critical, "Exception in get transaction (" + engineEx.Message + ")");
                throw;
            }
            catch (System.ArgumentException argumentEx)
            {
                PluginLogger.Log(LoggingLevel.Critical, "ArgumentException in get transaction (" + argumentEx.Message + ")");
                throw new EFTException(EFTException.EFTErrorCode.INVALID_ARGUMENT, "Could not parse the request", argumentEx);
            }
            catch (System.Exception ex)
            {
                PluginLogger.Log(LoggingLevel.Critical, "Exception in get transaction (" + ex.Message + ")");
                throw new EFTException(EFTException.EFTErrorCode.GENERIC, "Could not get the transaction", ex);
            }
        }

        public async Task<string> GetRawTransactionAsync(TransactionIdentification transactionIdentification)
        {
            PluginLogger.Log(LoggingLevel.Info, "GetRawTransactionAsync()");
            try
            {
                // The raw form is the ToString of the fully validated TransactionResponse from
                // GetTransactionAsync, so it carries the same record and receipts.
                TransactionResponse r = await GetTransactionAsync(transactionIdentification);

                PluginLogger.Log(LoggingLevel.Debug, string.Format("Response: [{0}]", r));

                return r.ToString();
            }
            catch (EngineException engineEx)
            {
                PluginLogger.Log(LoggingLevel.Critical, "Exception in get raw transaction (" + engineEx.Message + ")");
                throw;
            }
            catch (System.ArgumentException argumentEx)
            {
                PluginLogger.Log(LoggingLevel.Critical, "ArgumentException in get raw transaction (" + argumentEx.Message + ")");
                throw new EFTException(EFTException.EFTErrorCode.INVALID_ARGUMENT, "Could not parse the request", argumentEx);
            }
            catch (System.Exception ex)
            {
                PluginLogger.Log(LoggingLevel.Critical, "Exception in get raw transaction (" + ex.Message + ")");
                throw new EFTException(EFTException.EFTErrorCode.GENERIC, "Could not get last raw transaction data", ex);
            }
        }

        public async Task<TransactionResponse> GetLastTransactionAsync()
        {
            PluginLogger.Log(LoggingLevel.Info, "GetLastTransactionAsync()");
            try
            {
                // Unlike the other requests, this one is built inline with a fixed
                // transaction-type code, not through requestConstructor, and it carries no
                // transaction id.
                WorldpayGetLastTransactionRequest request = new WorldpayGetLastTransactionRequest
                {
                    TransactionType = "35"
                };

                // The reply is validated against the transaction type the terminal reports, since
                // the last transaction can be of any kind.
                var r = await eaManagement.dal.HandleMessageAsync(request.ToString(), false);
                TransactionResponseValidationService.ValidateTransactionResponse(r, r.TransactionType, this, PluginLogger.GetLogHandle());
                return r;
            }
            catch (EngineException engineEx)
            {
                PluginLogger.Log(LoggingLevel.Critical, "Exception in GetLastTransactionAsync (" + engineEx.Message + ")");
                throw;
            }
            catch (System.ArgumentException argumentEx)
            {
                PluginLogger.Log(LoggingLevel.Critical, "ArgumentException in GetLastTransactionAsync(" + argumentEx.Message + ")");
                throw new EFTException(EFTException.EFTErrorCode.INVALID_ARGUMENT, "Could not parse the request", argumentEx);
            }
            catch (System.Exception ex)
            {
                PluginLogger.Log(LoggingLevel.Critical, "Exception in GetLastTransactionAsync (" + ex.Message + ")");
                throw new EFTException(EFTException.EFTErrorCode.GENERIC, "Could not get last transaction", ex);
            }
        }

        public async Task<string> GetLastRawTransactionDataAsync()
        {
            PluginLogger.Log(LoggingLevel.Info, "GetLastRawTransactionDataAsync()");
            try
            {
                // Delegates to GetLastTransactionAsync, so validation has already run before the
                // response is turned into text.
                TransactionResponse r = await GetLastTransactionAsync();

                PluginLogger.Log(LoggingLevel.Debug, string.Format("Response: [{0}]", r));

                return r.ToString();
            }
            catch (EngineException engineEx)
            {
                PluginLogger.Log(LoggingLevel.Critical, "Exception in get last raw transaction (" + engineEx.Message + ")");
                throw;
            }
            catch (System.ArgumentException argumentEx)
            {
                PluginLogger.Log(LoggingLevel.Critical, "ArgumentException in get last raw transaction (" + argumentEx.Message + ")");
                throw new EFTException(EFTException.EFTErrorCode.INVALID_ARGUMENT, "Could not parse the request", argumentEx);
            }
            catch (System.Exception ex)
            {
                PluginLogger.Log(LoggingLevel.Critical, "Exception in get last raw transaction (" + ex.Message + ")");
                throw new EFTException(EFTException.EFTErrorCode.GENERIC, "Could not get last raw transaction data", ex);
            }
        }

        public async Task<ReportResponse> XReportAsync()
        {
            PluginLogger.Log(LoggingLevel.Info, "GetXReportAsync()");
            try
            {
                // Reports use a separate dal path, HandleReportMessageAsync, that returns a
                // ReportResponse, and no transaction validation is applied to them.
                WorldpayBaseRequest xReportRequest = requestConstructor.CreateGetXReportRequest();

                var reponse = await this.eaManagement.dal.HandleReportMessageAsync(xReportRequest.ToString());
                // Logged at Verbose rather than Debug, so the full report text appears only at the
                // most detailed log level.
                PluginLogger.Log(LoggingLevel.Verbose, string.Format("X-Report response:{0}", reponse));

                return reponse;
            }
            catch (EngineException engineEx)
            {
                PluginLogger.Log(LoggingLevel.Critical, "Exception in XReportAsync (" + engineEx.Message + ")");
                throw;
            }
            catch (System.Exception ex)
            {
                PluginLogger.Log(LoggingLevel.Critical, "Exception in XReportAsync (" + ex.Message + ")");
                throw new EFTException(EFTException.EFTErrorCode.GENERIC, "Could not complete X-report", ex);
            }
        }

        public async Task<ReportResponse> ZReportAsync()
        {
            PluginLogger.Log(LoggingLevel.Info, "GetZReportAsync()");
            try
            {
                // Same flow as XReportAsync, differing only in the request the constructor builds
                // and in the log and error text.
                WorldpayBaseRequest zReportRequest = requestConstructor.CreateGetZReportRequest();

                var reponse = await this.eaManagement.dal.HandleReportMessageAsync(zReportRequest.ToString());
                PluginLogger.Log(LoggingLevel.Verbose, string.Format("Z-Report response:{0}", reponse));

                return reponse;
            }
            catch (EngineException engineEx)
            {
                PluginLogger.Log(LoggingLevel.Critical, "Exception in ZReportAsync (" + engineEx.Message + ")");
                throw;
            }
            catch (System.Exception ex)
            {
                PluginLogger.Log(LoggingLevel.Critical, "Exception in ZReportAsync (" + ex.Message + ")");
                throw new EFTException(EFTException.EFTErrorCode.GENERIC, "Could not complete Z-report", ex);
            }
        }

        public async Task CancelAsync()
        {
            PluginLogger.Log(LoggingLevel.Info, "CancelAsync()");
            try
            {
                // The cancel message carries no fields from the caller and is sent as a
                // mid-transaction reply with true; the terminal's response is discarded.
                var request = new WorlPayCancelRequest();

                await eaManagement.dal.HandleMessageAsync(request.ToString(), true);
            }
            catch (EngineException)
            {
                throw;
            }
            catch (System.Exception ex)
            {
                throw new EFTException(EFTException.EFTErrorCode.GENERIC, "Could not cancel the transaction", ex);
            }
        }

        private async Task CheckConnection()
        {
            // Asks the accessory manager for the live status, and any status other than CONNECTED,
            // busy included, throws CONNECTION_CLOSED.
            var status = await eaManagement.GetConnectionStatusAsync();
            if (!status.Equals(ConnectionStatus.CONNECTED))
            {
                throw new EAException(EAException.EAErrorCode.CONNECTION_CLOSED, "Device is Busy or not connected");
            }
        }

        /// <summary>
        /// Runs as the dal progress handler, so it is called for each progress message and must
        /// tolerate having no ProgressUpdate subscribers.
        /// </summary>
        private void PublishProgressUpdate(string message)
        {
            PluginLogger.Log(LoggingLevel.Debug, "Message: " + message);
            // Replace removes every occurrence of the marker, so "info:Insert card" becomes
            // "Insert card"; message must be non-null or Replace throws inside the dal's event
            // call.
            string updateMessage = message.Replace("info:", string.Empty);
            // The second fixed marker is removed the same way, after the first, and the raw text
            // stays available only in the debug log above.
            updateMessage = updateMessage.Replace("99=0", string.Empty);
            ProgressUpdate?.Invoke(updateMessage);
        }
    }
}
