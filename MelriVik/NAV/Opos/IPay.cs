/*
 * Declares a payment terminal as a duplex WCF service. Clients call its operations remotely and
 * get replies through IEFTCallback, while the local OnDataEvent serves in-process listeners. Only
 * members marked OperationContract are exposed over WCF. The rest, such as pairing, settings,
 * reports and pre-authorization, can be called only on the object itself. Most calls return an
 * EFTResponse.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using MelriVik.NAV.Opos.Objects;

namespace MelriVik.NAV.Opos {
    [ServiceContract(CallbackContract = typeof(IEFTCallback))]
    public interface IPay : IOposDevice {
        void StartService();

        event EventHandler<EFTEventArgs> OnDataEvent;

        /// <summary>
        /// Each transaction call carries the POS transactionId; Void and Refund also take the
        /// eftTransactionId of the earlier terminal transaction they act on.
        /// </summary>
        [OperationContract]
        EFTResponse Purchase(AmountBreakdown amountBreakdown, string transactionId);

        [OperationContract]
        EFTResponse Void(AmountBreakdown amountBreakdown, TenderType tenderType, string transactionId, string eftTransactionId);

        [OperationContract]
        EFTResponse Refund(AmountBreakdown amountBreakdown, TenderType tenderType, string transactionId, string eftTransactionId);

        [OperationContract]
        void Cancel();

        [OperationContract]
        string GetPairingCode();

        /// <summary>
        /// The empty default pin is fixed into each caller when the caller is compiled.
        /// </summary>
        bool PairDevice(string pin = "");

        [OperationContract]
        bool UnpairDevice();

        bool IsPaired();

        void Reprint();

        [OperationContract]
        string GetLastRawTransaction();

        [OperationContract]
        EFTResponse GetLastTransaction();

        [OperationContract]
        EFTResponse GetTransaction(string transactionID);

        List<Setting> GetSettings();
        void SetSettings(List<Setting> settings);
        Dictionary<string, string> GetCardData();
        EFTResponse OfflinePurchase(AmountBreakdown amountBreakdown, string transactionId);
        ReportResponse GetXReport();
        ReportResponse GetZReport();

        EFTResponse VerifySignature(bool confirm);
        EFTResponse ConfirmVoiceAuthentication(string authorizationCode);

        /// <summary>
        /// FinalizePreAuth points back to the pre-authorization through its token and both original
        /// ids.
        /// </summary>
        EFTResponse PreAuth(AmountBreakdown amountBreakdown, string transactionId);
        EFTResponse FinalizePreAuth(AmountBreakdown amountBreakdown, string token, string originalTransactionId,
                                    string originalEFTTransactionId);
        EFTResponse UpdatePreAuth(AmountBreakdown amountBreakdown, string transactionId);

        [OperationContract]
        EFTResponse Request(GenericEFTRequest request, string transactionId);
    }
}
