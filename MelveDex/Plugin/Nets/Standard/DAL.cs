using MelveDex.Domain;
using MelveDex.Domain.EFT;
using MelveDex.Domain.ExternalAccessoryManagement;
using MelveDex.Plugin.Nets.Standard.ComBridge;
using NetsComBridge;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace MelveDex.Plugin.Nets.Standard
{
    /// <summary>
    /// Written from its callers (EAManagement, EFT): the folder lacks it. It drives the terminal through the vendor's
    /// COM bridge (Api) on the settings' COM port: each job calls the bridge, then waits on the TerminalListener's
    /// signal for the callbacks that end its steps (each wait bounded by the Timeout setting) and reads the listener's
    /// flags and TransactionResponse. The terminal's messages are passed on through ComBridgeEvent.
    /// </summary>
    public class DAL
    {
        public event ComBridgeEventHandler ComBridgeEvent;

        private readonly ISettingsService settingsService;
        private readonly ComBridge.ComBridgeEvent comBridgeEvent;
        private Api api;
        private TerminalListener listener;
        private ConnectionStatus terminalStatus = ConnectionStatus.Unlinked;
        private TransactionResponse lastTransaction;

        public DAL(ISettingsService settingsService)
        {
            this.settingsService = settingsService;
            // The terminal's ready state links it, and its locked or missing state unlinks it.
            comBridgeEvent = new ComBridge.ComBridgeEvent(message => ComBridgeEvent?.Invoke(message),
                status => terminalStatus = status == ConnectionStatus.Connected ? ConnectionStatus.Linked : ConnectionStatus.Unlinked);
        }

        /// <summary>Opens the terminal on the COM port of the settings; it is open once it has reported ready.</summary>
        public async Task InitializeConnection()
        {
            int port = settingsService.GetValueInt(SettingType.ComPort);
            PluginLogger.Log(LoggingLevel.Debug, $"InitializeConnection: COM{port}");
            api = new Api();
            listener = new TerminalListener(api, comBridgeEvent.OnComBridgeEventActivated, comBridgeEvent.OnComBridgeConnectEventActivated);
            api.OpenTerminal(port);
            await Wait(); // OpenTerminalDone
            if (!listener.TerminalOpenAndReady)
            {
                PluginLogger.Log(LoggingLevel.Error, $"The terminal on COM{port} could not be opened");
                throw new EAException(EAException.EAErrorCode.ConnectionFailed, $"The terminal on COM{port} could not be opened");
            }
        }

        public Task<bool> IsOpenAsync()
        {
            return Task.FromResult(listener != null && listener.TerminalOpenAndReady);
        }

        public ConnectionStatus GetTerminalStatus()
        {
            return terminalStatus;
        }

        public async Task CloseConnectionAsync()
        {
            if (await IsOpenAsync())
            {
                Reset();
                api.CloseTerminal();
                await Wait(); // CloseTerminalDone
            }
        }

        /// <summary>The terminal answers with the time it has set, which the listener passes on as a message.</summary>
        public Task ClockSync()
        {
            Reset();
            api.ClockSync();
            return Task.CompletedTask;
        }

        public Task<TransactionResponse> PurchaseAsync(PurchaseRequest purchaseRequest, bool online = true)
        {
            var amounts = purchaseRequest.AmountBreakdown;
            var response = Start(TransactionType.Purchase, amounts);
            listener.OfflineTransaction = !online;
            api.Purchase(Minor(amounts.TotalAmount), Minor(amounts.CashbackAmount), amounts.CurrencyCode.ToString(), online);
            return Complete(response);
        }

        public Task<TransactionResponse> RefundAsync(RefundRequest refundRequest)
        {
            var response = Start(TransactionType.Refund, refundRequest.AmountBreakdown);
            api.Refund(Minor(refundRequest.AmountBreakdown.TotalAmount), refundRequest.AmountBreakdown.CurrencyCode.ToString());
            return Complete(response);
        }

        /// <summary>
        /// Voids the last transaction (EFT has matched the request to it): the listener checks the terminal's reversal
        /// against it.
        /// </summary>
        public Task<TransactionResponse> VoidAsync(VoidRequest voidRequest)
        {
            var original = lastTransaction;
            var response = Start(TransactionType.Void, voidRequest.AmountBreakdown);
            listener.ReversalInformation(original.CardDetails.CardNumber, original.Ids.TransactionId, voidRequest.AmountBreakdown.TotalAmount);
            api.Reversal(original.Ids.TransactionId, Minor(voidRequest.AmountBreakdown.TotalAmount));
            return Complete(response);
        }

        public Task<TransactionResponse> GetLastTransactionAsync()
        {
            return Task.FromResult(lastTransaction);
        }

        /// <summary>The terminal's journal record of its last transaction.</summary>
        public Task<string> GetLastRawTransactionAsync()
        {
            return Task.FromResult(listener?.LastJournalData?.ToString());
        }

        /// <summary>
        /// Answers false when the cancel is sent, and true when there is nothing to cancel, as EFT reads it.
        /// </summary>
        public Task<bool> CancelTransactionAsync()
        {
            if (listener == null)
            {
                return Task.FromResult(true);
            }
            listener.CancelledByPOS = true;
            return Task.FromResult(!api.Cancel());
        }

        public async Task FlushTerminalAsync()
        {
            Reset();
            listener.FlushDone = false;
            listener.FlushInProgress = true;
            api.Flush();
            await Wait(); // FlushDone
            if (!listener.FlushDone)
            {
                throw new EFTException(EFTException.EFTErrorCode.ZReportFailed, "The terminal did not end the flush");
            }
        }

        /// <summary>Reads a card; the terminal asks for it to be checked against the stop list.</summary>
        public async Task<Dictionary<string, string>> GetCardDataAsync()
        {
            Start(TransactionType.None, new AmountBreakdown());
            api.ReadCard();
            await Wait(); // CheckStopListRequest
            return new Dictionary<string, string>
            {
                { "pan", listener.CheckVoiceApproval.MaskedCardData },
                { "verificationMethod", listener.TransactionResponse.VerificationMethod.ToString() }
            };
        }

        public Task<TransactionResponse> SendVoiceAuthenticationNumberAsync(string authorisationNumber)
        {
            if (listener == null || !listener.CheckStopList || listener.CheckVoiceApproval.VoiceApprovalRequested == 0)
            {
                throw new EFTException(EFTException.EFTErrorCode.InvalidVerificationStatus, "The terminal asks for no voice authorisation");
            }
            listener.CheckStopList = false;
            listener.TransactionResponse.VerificationInfo.Clear();
            api.VoiceAuthorisation(authorisationNumber);
            return Complete(listener.TransactionResponse);
        }

        public async Task<TransactionResponse> VerifySignatureAsync(bool signatureConfirmation)
        {
            if (listener == null || !listener.VerifySignature)
            {
                throw new EFTException(EFTException.EFTErrorCode.InvalidVerificationStatus, "The terminal asks for no signature");
            }
            listener.VerifySignature = false;
            listener.TransactionResponse.VerificationInfo.Clear();
            api.VerifySignature(signatureConfirmation);
            await Wait(); // TransactionDone
            return Receipts(listener.TransactionResponse);
        }

        /// <summary>A terminal job needs the terminal open; the listener's signal and flags start afresh for it.</summary>
        private void Reset()
        {
            if (listener == null || !listener.TerminalOpenAndReady)
            {
                PluginLogger.Log(LoggingLevel.Error, "The terminal is not open");
                throw new EFTException(EFTException.EFTErrorCode.TerminalConnectionError, "The terminal is not open");
            }
            listener.signal = new SemaphoreSlim(0);
            listener.ErrorInProcess = false;
            listener.CancelledByPOS = false;
            listener.CheckStopList = false;
            listener.VerifySignature = false;
            listener.CustomerReceipt = null;
            listener.MerchantReceipt = null;
        }

        private TransactionResponse Start(TransactionType type, AmountBreakdown amounts)
        {
            Reset();
            listener.TransactionResponse = new TransactionResponse { TransactionType = type, AmountBreakdown = amounts, AuthorizationStatus = AuthorizationStatus.Unknown };
            return listener.TransactionResponse;
        }

        /// <summary>
        /// The transaction's data, or the terminal's question (a voice referral or a signature), which the till answers
        /// through SendVoiceAuthenticationNumberAsync or VerifySignatureAsync; then the transaction's end.
        /// </summary>
        private async Task<TransactionResponse> Complete(TransactionResponse response)
        {
            await Wait(); // TransactionData or CheckStopListRequest
            if (listener.CheckStopList)
            {
                return Question(response, VerificationType.VoiceAuthorisation, ResultCode.VoiceAuthentication, AuthorizationStatus.WaitingAdditionalInput,
                    $"Call for the authorisation of card {listener.CheckVoiceApproval.MaskedCardData}");
            }
            if (listener.VerifySignature)
            {
                return Question(response, VerificationType.Signature, ResultCode.SignatureRequired, AuthorizationStatus.WaitingSignatureVerification,
                    "Check the cardholder's signature");
            }
            await Wait(); // TransactionDone
            return Receipts(response);
        }

        private TransactionResponse Question(TransactionResponse response, VerificationType type, ResultCode resultCode, AuthorizationStatus status, string text)
        {
            response.ResultCode = resultCode;
            response.AuthorizationStatus = status;
            response.VerificationInfo.Add(new Verification { VerificationType = type, DisplayText = text });
            return Receipts(response);
        }

        /// <summary>The receipts the terminal printed; the response becomes the last transaction.</summary>
        private TransactionResponse Receipts(TransactionResponse response)
        {
            response.CustomerReceipt = Receipt(listener.CustomerReceipt, ReceiptType.Customer);
            response.MerchantReceipt = Receipt(listener.MerchantReceipt, ReceiptType.Merchant);
            lastTransaction = response;
            return response;
        }

        private static Receipt Receipt(string text, ReceiptType type)
        {
            if (text == null)
            {
                return null;
            }
            return new Receipt(type) { Lines = text.Split('\n').Select(line => new ReceiptLine { Line = line }).ToList() };
        }

        /// <summary>Waits for the listener's signal; an error the terminal reported ends the job.</summary>
        private async Task Wait()
        {
            int timeout = settingsService.GetValueInt(SettingType.Timeout);
            if (!await listener.signal.WaitAsync(timeout))
            {
                PluginLogger.Log(LoggingLevel.Error, $"No answer from the terminal within {timeout} ms");
                throw new EFTException(EFTException.EFTErrorCode.TransactionTimeout, $"No answer from the terminal within {timeout} ms");
            }
            if (listener.ErrorInProcess)
            {
                PluginLogger.Log(LoggingLevel.Error, $"Terminal error: {listener.ErrorMessageFromProcess}");
                throw new EFTException(EFTException.EFTErrorCode.TerminalError, listener.ErrorMessageFromProcess);
            }
        }

        /// <summary>Minor units, truncated as the listener stores a reversal's amount.</summary>
        private static int Minor(decimal amount)
        {
            return (int)(amount * 100);
        }
    }
}
