using MelriVik.NAV.Opos;
using MelriVik.NAV.Opos.Objects;
using Microsoft.AspNet.SignalR;
using Microsoft.AspNet.SignalR.Hubs;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MelriVik.NAV.HWST.Hubs
{
    /// <summary>
    /// Hub to handle EFT related requests and operations
    /// </summary>
    [HubName("eftHub")]
    public class EFTHub : Hub
    {
        /// <summary>
        /// Set once in the constructor. Hub methods only read it.
        /// </summary>
        private readonly HardwareStation _hardwareStation;

        /// <summary>
        /// SignalR builds a new hub instance for each call through this parameterless constructor,
        /// so the shared HardwareStation.Instance is used. The other constructor lets a different
        /// station be passed in. No per-call state should be kept in fields, because the instance
        /// does not outlive the call.
        /// </summary>
        public EFTHub() : this(HardwareStation.Instance) { }

        public EFTHub(HardwareStation hardwareStation)
        {
            _hardwareStation = hardwareStation;
        }

        /// <summary>
        /// Function called from the NAV (Hardware station library) to request a generic request
        /// </summary>
        /// <param name="request">Request to be sent to the EFT device</param>
        /// <param name="transactionID">TransactionID of the request.</param>
        public EFTResponse Request(string deviceID, GenericEFTRequest request, string transactionId)
        {
            // Transaction-style calls pass Context.ConnectionId to identify the calling client,
            // and OnDisconnected later reports that same ID. GetPairingCode, GetConfig,
            // PairDevice, UnpairDevice, IsPaired and Cancel pass an empty string instead, so those
            // calls carry no client identity.
            return _hardwareStation.DeviceService.EFT(deviceID, Context.ConnectionId).Request(request, transactionId);
        }

        /// <summary>
        /// This function is called from the NAV (Hardware station library) to start a purchase request towards the EFT device
        /// </summary>
        /// <param name="amountBreakdown">Amounts to be paid including the total</param>
        /// <param name="transactionID">Used for tracking the request and making sure the EFT device only pays once.</param>
        /// <param name="customData">Custom Data not used specified in the InputParameter because of the lack of customer data in the NAV.</param>
        public EFTResponse Purchase(string deviceID, AmountBreakdown amountBreakdown, string transactionId, string customData) 
            => _hardwareStation.DeviceService.EFT(deviceID, Context.ConnectionId).Purchase(amountBreakdown, transactionId);

        /// <summary>
        /// This function is called from the POS from the NAV (Hardware station library) to start a void request towards the EFT device
        /// </summary>
        /// <param name="amountBreakdown">Amount to be voided, including the total</param>
        /// <param name="tenderType">Tender type either given among the defined ones in the nav or custom tender type in body format: MID:Value,TID:Value,INT:Value>, any combination of the three</param>
        /// <param name="transactionID">Used for tracking the request and making sure the EFT device only voids once.</param>
        /// <param name="eftTransactionID">EFT Transaction ID that is unique, this is the transaction to be voided.</param>
        /// <param name="customData">Custom Data not used specified in the InputParameter because of the lack of customer data in the NAV.</param>
        public EFTResponse Void(string deviceID, AmountBreakdown amountBreakdown, TenderType tenderType, string transactionId, string eftTransactionId, string customData)
            => _hardwareStation.DeviceService.EFT(deviceID, Context.ConnectionId).Void(amountBreakdown, tenderType, transactionId, eftTransactionId);

        /// <summary>
        /// This function is called from the POS from the NAV (Hardware station library) to start a refund request towards the EFT device
        /// </summary>
        /// <param name="amountBreakdown">Amount to be refunded, including the total of the refund.</param>
        /// <param name="tenderType">Tender type either given among the defined ones in the nav or custom tender type in body format: MID:Value,TID:Value,INT:Value>, any combination of the three</param>
        /// <param name="transactionID">Used for tracking the request and making sure the EFT device only refunds once.</param>
        /// <param name="eftTransactionID">EFT Transaction ID is the transaction to be refunded.</param>
        /// <param name="customData">Custom Data not used specified in the InputParameter because of the lack of customer data in the NAV.</param>
        public EFTResponse Refund(string deviceID, AmountBreakdown amountBreakdown, TenderType tenderType, string transactionId, string eftTransactionId, string customData) 
            => _hardwareStation.DeviceService.EFT(deviceID, Context.ConnectionId).Refund(amountBreakdown, tenderType, transactionId, eftTransactionId);

        /// <summary>
        /// Gets the code associated with the device pairing pin pad
        /// </summary>
        /// <returns>Pairing pin pad code</returns>
        public string GetPairingCode(string deviceID) => _hardwareStation.DeviceService.EFT(deviceID, "").GetPairingCode();

        /// <summary>
        /// Trigger function to return a list of all custom configurable settings of the EFT implementation.
        /// </summary>
        /// <returns>The list of settings</returns>
        public List<Setting> GetConfig(string deviceID) => _hardwareStation.DeviceService.EFT(deviceID, "").GetConfig();

        /// <summary>
        /// This function is merely a abstraction of the other function, for the convience of the DLL developer.
        /// This is equivalent to calling PairDevice(deviceID, null)
        /// </summary>
        /// <returns>If the pairing was successfully carried out</returns>
        public bool PairDevice(string deviceID) => PairDevice(deviceID, null);

        /// <summary>
        /// Triggers the EFT device to start a pair of this POS with the EFT device.
        /// This is a blocking I/O operation.
        /// </summary>
        /// <returns></returns>
        public bool PairDevice(string deviceID, string pin) => _hardwareStation.DeviceService.EFT(deviceID, "").PairDevice(pin);

        /// <summary>
        /// Unpairs the device that was previously paired with the POS, letting 3rd party do their own stuff
        /// </summary>
        /// <returns>If the operation was successfull</returns>
        public bool UnpairDevice(string deviceID) => _hardwareStation.DeviceService.EFT(deviceID, "").UnpairDevice();

        /// <summary>
        /// Checks if the EFT device that is communication over the selected channel/port is paired with the POS.
        /// </summary>
        /// <returns>If the EFT device is paired or not</returns>
        public bool IsPaired(string deviceID) => _hardwareStation.DeviceService.EFT(deviceID, "").IsPaired();

        /// <summary>
        /// Reprint function on the EFT device so the cashier is able to re-print missing receipts.
        /// </summary>
        public void Reprint(string deviceID) => _hardwareStation.DeviceService.EFT(deviceID, Context.ConnectionId).Reprint();

        /// <summary>
        /// Gets the latest transaction from the EFT device.
        /// </summary>
        /// <returns>The transaction</returns>
        public EFTResponse GetTransaction(string deviceID, string transactionID) => _hardwareStation.DeviceService.EFT(deviceID, Context.ConnectionId).GetTransaction(transactionID);

        /// <summary>
        /// Gets the last stored raw transaction from latest transaction.
        /// </summary>
        /// <returns>If there was a raw transaction otherwise throws EFTException</returns>
        public string GetLastRawTransaction(string deviceID) => _hardwareStation.DeviceService.EFT(deviceID, Context.ConnectionId).GetLastRawTransaction();

        /// <summary>
        /// Gets the last stored transaction on the EFT device.
        /// </summary>
        /// <returns>The last transaction.</returns>
        public EFTResponse GetLastTransaction(string deviceID) => _hardwareStation.DeviceService.EFT(deviceID, Context.ConnectionId).GetLastTransaction();

        /// <summary>
        /// Cancels the ongoing request on the EFT device
        /// </summary>
        public void Cancel(string deviceID) => _hardwareStation.DeviceService.EFT(deviceID, "").Cancel();

        /// <summary>
        /// Internal transaction that can be run before a pre auth in cases where the card limit is missing/needed
        /// </summary>
        public Dictionary<string, string> GetCardData(string deviceID) =>  _hardwareStation.DeviceService.EFT(deviceID, Context.ConnectionId).GetCardData();

        /// <summary>
        /// This function is called from NAV (Hardware station library) to start a offline purchase request towards the EFT device
        /// </summary>
        /// <param name="amountBreakdown">Amounts to be paid including the total</param>
        /// <param name="transactionID">Used for tracking the request and making sure the EFT device only pays once.</param>
        public EFTResponse OfflinePurchase(string deviceID, AmountBreakdown amountBreakdown, string transactionId) => _hardwareStation.DeviceService.EFT(deviceID, Context.ConnectionId).OfflinePurchase(amountBreakdown, transactionId);

        /// <summary>
        /// Gets the X Report from the EFT Device.
        /// </summary>
        /// <returns>A receipt for the current period. Receipt will be empty if there was an error printing or the EFT device does not support the report</returns>
        public ReportResponse GetXReport(string deviceID) => _hardwareStation.DeviceService.EFT(deviceID, Context.ConnectionId).GetXReport();

        /// <summary>
        /// Gets the Z Report from the EFT Device.
        /// </summary>
        /// <returns>A receipt for the closed period. Receipt will be empty if there was an error printing or the EFT device does not support the report</returns>
        public ReportResponse GetZReport(string deviceID) => _hardwareStation.DeviceService.EFT(deviceID, Context.ConnectionId).GetZReport();

        /// <summary>
        /// Verifies the signature receipt during a transaction.
        /// <param name="confirm">True = confirm the signature, false to deny the signature.</param>
        /// </summary>
        /// <returns>EFTResponse</returns>
        public EFTResponse VerifySignature(string deviceID, bool confirm) => _hardwareStation.DeviceService.EFT(deviceID, Context.ConnectionId).VerifySignature(confirm);

        /// <summary>
        /// Confirms the voice authorization during a transaction.
        /// <param name="authorizationCode">The authorization provided by the merchant service for this transaction</param>
        /// </summary>
        /// <returns>EFTResponse</returns>
        public EFTResponse ConfirmVoiceAuthentication(string deviceID, string authorizationCode) => _hardwareStation.DeviceService.EFT(deviceID, Context.ConnectionId).ConfirmVoiceAuthentication(authorizationCode);

        /// <summary>
        /// Sends a pre authorization request to the EFT device.
        /// </summary>
        /// <param name="amountBreakdown">Amounts to be authorized</param>
        /// <param name="transactionId">Internal Reference of the transaction in NAV</param>
        /// <returns>EFTResponse</returns>
        public EFTResponse PreAuth(string deviceID, AmountBreakdown amountBreakdown, string transactionId) => _hardwareStation.DeviceService.EFT(deviceID, Context.ConnectionId).PreAuth(amountBreakdown, transactionId);

        /// <summary>
        /// Settles a previously authorized transaction.
        /// </summary>
        /// <param name="amountBreakdown">The same or less amout as a value on the authorization</param>
        /// <param name="token">EFT token stored in the POS</param>
        /// <param name="originalTransactionId">Transaction Id on the POS</param>
        /// <param name="originalEFTTransactionId">EFT Transaction Id on the the POS</param>
        /// <returns>EFTResponse</returns>
        public EFTResponse FinalizePreAuth(string deviceID, AmountBreakdown amountBreakdown, string token, string originalTransactionId, string originalEFTTransactionId) => _hardwareStation.DeviceService.EFT(deviceID, Context.ConnectionId).FinalizePreAuth(amountBreakdown, token, originalTransactionId, originalEFTTransactionId);

        /// <summary>
        /// Updates the amount to be settled during the pre auth session.
        /// Example if the prior authorized amount was 500 and 50 is added then the total session must be update to 550.
        /// </summary>
        /// <param name="amountBreakdown">New amount for the whole session</param>
        /// <param name="transactionId">Transaction id from NAV</param>
        /// <returns>EFTResponse</returns>
        public EFTResponse UpdatePreAuth(string deviceID, AmountBreakdown amountBreakdown, string transactionId) => _hardwareStation.DeviceService.EFT(deviceID, Context.ConnectionId).UpdatePreAuth(amountBreakdown, transactionId);

        /// <summary>
        /// SignalR raises this when a client connection ends, whether the client stopped it
        /// (stopCalled true) or it timed out. It fires for every hub client, including ones that
        /// never called a device method.
        /// </summary>
        public override Task OnDisconnected(bool stopCalled)
        {
            _hardwareStation.DeviceService.OnDisconnected(DeviceTypes.EFT, Context.ConnectionId);
            // The base call returns the Task that SignalR awaits to finish its own disconnect
            // handling.
            return base.OnDisconnected(stopCalled);
        }
    }
}
