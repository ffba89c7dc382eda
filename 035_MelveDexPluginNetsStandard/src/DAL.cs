using MelveDex.Domain;
using MelveDex.Domain.EFT;
using MelveDex.Domain.ExternalAccessoryManagement;
using MelveDex.Plugin.Nets.Standard.ComBridge;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MelveDex.Plugin.Nets.Standard
{
    /// <summary>
    /// Written from its callers (EAManagement, EFT): the folder lacks it. The real one drives the
    /// terminal through the vendor's COM bridge and its TerminalListener callbacks; the bridge's
    /// object, its methods and their order are nowhere in the code, so no exchange is made here:
    /// nothing is opened, and every terminal operation answers NotSupported.
    /// </summary>
    public class DAL
    {
        public event ComBridgeEventHandler ComBridgeEvent;

        private readonly ISettingsService settingsService;

        public DAL(ISettingsService settingsService)
        {
            this.settingsService = settingsService;
        }

        private static EFTException NoBridge(string operation)
        {
            PluginLogger.Log(LoggingLevel.Error, $"{operation}: the Nets COM bridge is not available");
            return new EFTException(EFTException.EFTErrorCode.NotSupported, $"{operation}: the Nets COM bridge is not available");
        }

        public Task InitializeConnection()
        {
            throw new EAException(EAException.EAErrorCode.EAMFunctionNotSupported, "InitializeConnection: the Nets COM bridge is not available");
        }

        public Task<bool> IsOpenAsync()
        {
            return Task.FromResult(false);
        }

        public ConnectionStatus GetTerminalStatus()
        {
            return ConnectionStatus.Unlinked;
        }

        public Task CloseConnectionAsync()
        {
            return Task.CompletedTask;
        }

        public Task ClockSync() => throw NoBridge("ClockSync");

        public Task<TransactionResponse> PurchaseAsync(PurchaseRequest purchaseRequest, bool online = true) => throw NoBridge("Purchase");

        public Task<TransactionResponse> RefundAsync(RefundRequest refundRequest) => throw NoBridge("Refund");

        public Task<TransactionResponse> VoidAsync(VoidRequest voidRequest) => throw NoBridge("Void");

        public Task<TransactionResponse> GetLastTransactionAsync() => throw NoBridge("GetLastTransaction");

        public Task<string> GetLastRawTransactionAsync() => throw NoBridge("GetLastRawTransaction");

        public Task<bool> CancelTransactionAsync() => throw NoBridge("CancelTransaction");

        public Task FlushTerminalAsync() => throw NoBridge("FlushTerminal");

        public Task<Dictionary<string, string>> GetCardDataAsync() => throw NoBridge("GetCardData");

        public Task<TransactionResponse> SendVoiceAuthenticationNumberAsync(string authorisationNumber) => throw NoBridge("SendVoiceAuthenticationNumber");

        public Task<TransactionResponse> VerifySignatureAsync(bool signatureConfirmation) => throw NoBridge("VerifySignature");
    }
}
