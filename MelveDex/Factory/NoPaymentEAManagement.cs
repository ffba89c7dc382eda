/*
 * Serves as the accessory for a device that has no payment provider. It reports NotConnected and
 * keeps a settings store under a name built from the device id. Its EFT throws a NotSupported
 * EFTException from every payment call and claims none of the optional features.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using MelveDex.Core;
using MelveDex.Domain;
using MelveDex.Domain.EFT;
using MelveDex.Domain.ExternalAccessoryManagement;

namespace MelveDex.Factory.Standard2
{
    /// <summary>The accessory of a device without a payment provider: it connects to nothing and takes no payment.</summary>
    internal class NoPaymentEAManagement : IEAManagement
    {
        private readonly ISettingsService _settingsService;
        private readonly NoPaymentEFT _eft = new NoPaymentEFT();

        public NoPaymentEAManagement(string id)
        {
            // The store name carries the device id, so each device keeps its own settings; id "7"
            // gives "MelveDex.NoPayment-7".
            _settingsService = new SettingsService("MelveDex.NoPayment-" + id);
        }

        public event ConnectionStatusChanged ConnectionStatusChanged;

        public Task InitAsync()
        {
            // Init only raises NotConnected once, to handlers already attached; nothing is opened,
            // so TerminateAsync has nothing to close.
            ConnectionStatusChanged?.Invoke(ConnectionStatus.NotConnected);
            return Task.FromResult(0);
        }

        public Task TerminateAsync() => Task.FromResult(0);
        public IEFT GetEFT() => _eft;
        public Task<ConnectionStatus> GetConnectionStatusAsync() => Task.FromResult(ConnectionStatus.NotConnected);
        /// <summary>
        /// The feature list comes from InterfaceService, given this instance.
        /// </summary>
        public Task<List<InterfaceTypes>> GetPluginFeaturesAsync() => InterfaceService.GetTypesAsync(this);
        public ISettingsService GetSettingsService() => _settingsService;
        /// <summary>
        /// The log service is ignored; this accessory writes no log.
        /// </summary>
        public void SetLogService(ILogService logService) { }

        private class NoPaymentEFT : IPED
        {
            /// <summary>
            /// Handlers are dropped on add, since no progress is ever raised.
            /// </summary>
            public event EFTProgressUpdate ProgressUpdate { add { } remove { } }

            /// <summary>
            /// It throws at once instead of returning a faulted task, so a caller gets the
            /// EFTException at the call itself, before any await.
            /// </summary>
            private static Task<T> Refuse<T>() =>
                throw new EFTException(EFTException.EFTErrorCode.NotSupported, "The device has no payment provider.");

            public Task<TransactionResponse> PurchaseAsync(PurchaseRequest purchaseRequest) => Refuse<TransactionResponse>();
            public Task<TransactionResponse> RefundAsync(RefundRequest refundRequest) => Refuse<TransactionResponse>();
            public Task<TransactionResponse> VoidAsync(VoidRequest voidRequest) => Refuse<TransactionResponse>();
            public Task<TransactionResponse> GetLastTransactionAsync() => Refuse<TransactionResponse>();
            public Task<string> GetLastRawTransactionDataAsync() => Refuse<string>();
            /// <summary>
            /// Every capability flag below is false: none of these features exist without a
            /// provider.
            /// </summary>
            public bool IsCashbackFromPOS => false;
            public bool IsCashbackOnTerminal => false;
            public bool IsTipFromPOS => false;
            public bool IsTipOnTerminal => false;
            public bool IsSurchargeFromPOS => false;
            public bool IsTaxFromPOS => false;
            public bool IsManualEntryFromPOS => false;
            public bool IsMOTOFromPOS => false;
            public bool IsTokenInResponse => false;
            public bool IsTokenEFT => false;
            public bool IsReferencedRefund => false;
            public bool IsStandaloneRefund => false;
            public bool IsVoidAny => false;
            public bool IsProductLevelBlocking => false;
            public bool IsVoucher => false;
            public bool IsReceiptInResponse => false;
            public bool IsVoidHandledAsRefund => false;
            public bool IsForceFlagPossible => false;
            public bool IsInstallmentFromPOS => false;
            public bool IsInstallmentFromPED => false;
        }
    }
}
