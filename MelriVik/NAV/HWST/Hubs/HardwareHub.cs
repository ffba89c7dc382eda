/*
 * Makes payment-terminal (EFT), barcode and printing operations callable from SignalR clients.
 * Each public method first passes its request to NullCheck, which logs and throws if the request
 * is null. It then asks HardwareStation's DeviceService for the device named by request.DeviceID,
 * together with the calling client's Context.ConnectionId, and returns that device object's
 * response unchanged. Every method except PrintRaw goes through DeviceService.EFT and calls the
 * method of the same name, apart from EFTRead, which calls Read; PrintRaw uses
 * DeviceService.Printer. The hub keeps no state between calls beyond the HardwareStation
 * reference.
 */
using MelriVik.NAV.Opos;
using MelriVik.NAV.Opos.Objects;
using Microsoft.AspNet.SignalR;
using System;
using System.Linq;
using NLog;
using System.Runtime.CompilerServices;

namespace MelriVik.NAV.HWST.Hubs
{
    /// <summary>
    /// This class manages EFTInterface class instances, its called from javascript via signalR
    /// </summary>
    public class HardwareHub : Hub
    {
        /// <summary>
        /// Set once by a constructor; every hub method reads DeviceService through it.
        /// </summary>
        private readonly HardwareStation _hardwareStation;

        /// <summary>
        /// SignalR uses this constructor when it creates the hub, which ties the hub to the shared
        /// HardwareStation.Instance.
        /// </summary>
        public HardwareHub() : this(HardwareStation.Instance) { }
        /// <summary>
        /// Accepts any HardwareStation and stores it without a null check.
        /// </summary>
        public HardwareHub(HardwareStation hardwareStation)
        {
            _hardwareStation = hardwareStation;
        }

        /// <summary>
        /// Guards every hub method against a null request. [CallerMemberName] has the compiler fill
        /// in caller with the calling method's name, so a null passed to Purchase produces
        /// "Purchase request failed. Request object is null". The message is logged before the
        /// throw, so it reaches the log as well as the exception. The exception is a plain
        /// System.Exception. Only the request itself is checked; a null or unknown DeviceID inside
        /// it passes through to DeviceService.
        /// </summary>
        private static void NullCheck(BaseRequest request, [CallerMemberName] string caller = "")
        {
            if (request == null)
            {
                var exMessage = $"{caller} request failed. Request object is null";
                Log.Instance.Error(exMessage);
                throw new Exception(exMessage);
            }
        }

        /// <summary>
        /// The barcode calls take a plain BaseRequest and are still served by the EFT device
        /// object, not a separate scanner lookup.
        /// </summary>
        public EFTTransactionResponse BarcodeSetMode(BaseRequest request)
        {
            NullCheck(request);
            // Passing Context.ConnectionId gives DeviceService the calling client's SignalR
            // connection id; the forecourt and scale hubs pass an empty string in that place.
            return _hardwareStation.DeviceService.EFT(request.DeviceID, Context.ConnectionId).BarcodeSetMode(request);
        }
        public EFTTransactionResponse BarcodePowerOn(BaseRequest request)
        {
            NullCheck(request);
            return _hardwareStation.DeviceService.EFT(request.DeviceID, Context.ConnectionId).BarcodePowerOn(request);
        }
        public EFTTransactionResponse BarcodePowerOff(BaseRequest request)
        {
            NullCheck(request);
            return _hardwareStation.DeviceService.EFT(request.DeviceID, Context.ConnectionId).BarcodePowerOff(request);
        }
        public EFTTransactionResponse BarcodeOverrideScanEvent(BaseRequest request)
        {
            NullCheck(request);
            return _hardwareStation.DeviceService.EFT(request.DeviceID, Context.ConnectionId).BarcodeOverrideScanEvent(request);
        }
        /// <summary>
        /// Payment methods from here onward take EFTTransactionRequest, which must derive from
        /// BaseRequest because it is handed to NullCheck.
        /// </summary>
        public EFTTransactionResponse Purchase(EFTTransactionRequest request)
        {
            NullCheck(request);
            return _hardwareStation.DeviceService.EFT(request.DeviceID, Context.ConnectionId).Purchase(request);
        }
        public EFTTransactionResponse Void(EFTTransactionRequest request)
        {
            NullCheck(request);
            return _hardwareStation.DeviceService.EFT(request.DeviceID, Context.ConnectionId).Void(request);
        }
        public EFTTransactionResponse Refund(EFTTransactionRequest request)
        {
            NullCheck(request);
            return _hardwareStation.DeviceService.EFT(request.DeviceID, Context.ConnectionId).Refund(request);
        }
        public EFTTransactionResponse GetLastTransaction(EFTTransactionRequest request)
        {
            NullCheck(request);
            return _hardwareStation.DeviceService.EFT(request.DeviceID, Context.ConnectionId).GetLastTransaction(request);
        }
        public EFTTransactionResponse GetLastRawTransactionData(EFTTransactionRequest request)
        {
            NullCheck(request);
            return _hardwareStation.DeviceService.EFT(request.DeviceID, Context.ConnectionId).GetLastRawTransactionData(request);
        }
        /// <summary>
        /// StartSession and FinishSession are separate hub calls with nothing kept in the hub
        /// between them, so any session state lives in the device object.
        /// </summary>
        public EFTTransactionResponse StartSession(EFTTransactionRequest request)
        {
            NullCheck(request);
            return _hardwareStation.DeviceService.EFT(request.DeviceID, Context.ConnectionId).StartSession(request);
        }
        public EFTTransactionResponse FinishSession(EFTTransactionRequest request)
        {
            NullCheck(request);
            return _hardwareStation.DeviceService.EFT(request.DeviceID, Context.ConnectionId).FinishSession(request);
        }
        public EFTTransactionResponse PurchaseOffline(EFTTransactionRequest request)
        {
            NullCheck(request);
            return _hardwareStation.DeviceService.EFT(request.DeviceID, Context.ConnectionId).PurchaseOffline(request);
        }
        /// <summary>
        /// The four pre-authorization calls are passed on independently, with no check beyond
        /// NullCheck.
        /// </summary>
        public EFTTransactionResponse PreAuth(EFTTransactionRequest request)
        {
            NullCheck(request);
            return _hardwareStation.DeviceService.EFT(request.DeviceID, Context.ConnectionId).PreAuth(request);
        }
        public EFTTransactionResponse FinalizePreAuth(EFTTransactionRequest request)
        {
            NullCheck(request);
            return _hardwareStation.DeviceService.EFT(request.DeviceID, Context.ConnectionId).FinalizePreAuth(request);
        }
        public EFTTransactionResponse UpdatePreAuth(EFTTransactionRequest request)
        {
            NullCheck(request);
            return _hardwareStation.DeviceService.EFT(request.DeviceID, Context.ConnectionId).UpdatePreAuth(request);
        }
        public EFTTransactionResponse CancelPreAuth(EFTTransactionRequest request)
        {
            NullCheck(request);
            return _hardwareStation.DeviceService.EFT(request.DeviceID, Context.ConnectionId).CancelPreAuth(request);
        }
        public EFTTransactionResponse GetTransaction(EFTTransactionRequest request)
        {
            NullCheck(request);
            return _hardwareStation.DeviceService.EFT(request.DeviceID, Context.ConnectionId).GetTransaction(request);
        }
        public EFTTransactionResponse GetRawTransaction(EFTTransactionRequest request)
        {
            NullCheck(request);
            return _hardwareStation.DeviceService.EFT(request.DeviceID, Context.ConnectionId).GetRawTransaction(request);
        }
        public EFTTransactionResponse Cancel(EFTTransactionRequest request)
        {
            NullCheck(request);
            return _hardwareStation.DeviceService.EFT(request.DeviceID, Context.ConnectionId).Cancel(request);
        }
        public EFTTransactionResponse GetCardData(EFTTransactionRequest request)
        {
            NullCheck(request);
            return _hardwareStation.DeviceService.EFT(request.DeviceID, Context.ConnectionId).GetCardData(request);
        }
        public EFTTransactionResponse Verify(EFTTransactionRequest request)
        {
            NullCheck(request);
            return _hardwareStation.DeviceService.EFT(request.DeviceID, Context.ConnectionId).Verify(request);
        }
        public EFTTransactionResponse VerifyCardData(EFTTransactionRequest request)
        {
            NullCheck(request);
            return _hardwareStation.DeviceService.EFT(request.DeviceID, Context.ConnectionId).VerifyCardData(request);
        }
        public EFTTransactionResponse ConfirmCashback(EFTTransactionRequest request)
        {
            NullCheck(request);
            return _hardwareStation.DeviceService.EFT(request.DeviceID, Context.ConnectionId).ConfirmCashback(request);
        }
        /// <summary>
        /// XReport and ZReport use the same transaction request and response types as the payment
        /// calls.
        /// </summary>
        public EFTTransactionResponse XReport(EFTTransactionRequest request)
        {
            NullCheck(request);
            return _hardwareStation.DeviceService.EFT(request.DeviceID, Context.ConnectionId).XReport(request);
        }
        public EFTTransactionResponse ZReport(EFTTransactionRequest request)
        {
            NullCheck(request);
            return _hardwareStation.DeviceService.EFT(request.DeviceID, Context.ConnectionId).ZReport(request);
        }
        public EFTTransactionResponse SignatureCapture(EFTTransactionRequest request)
        {
            NullCheck(request);
            return _hardwareStation.DeviceService.EFT(request.DeviceID, Context.ConnectionId).SignatureCapture(request);
        }
        public EFTTransactionResponse VerifySignature(EFTTransactionRequest request)
        {
            NullCheck(request);
            return _hardwareStation.DeviceService.EFT(request.DeviceID, Context.ConnectionId).VerifySignature(request);
        }
        public EFTTransactionResponse ConfirmVoiceAuthentication(EFTTransactionRequest request)
        {
            NullCheck(request);
            return _hardwareStation.DeviceService.EFT(request.DeviceID, Context.ConnectionId).ConfirmVoiceAuthentication(request);
        }
        public EFTTransactionResponse SendTransactionDetails(EFTTransactionRequest request)
        {
            NullCheck(request);
            return _hardwareStation.DeviceService.EFT(request.DeviceID, Context.ConnectionId).SendTransactionDetails(request);
        }
        public EFTTransactionResponse SetTransactionType(EFTTransactionRequest request)
        {
            NullCheck(request);
            return _hardwareStation.DeviceService.EFT(request.DeviceID, Context.ConnectionId).SetTransactionType(request);
        }
        public EFTTransactionResponse GetCardDetails(EFTTransactionRequest request)
        {
            NullCheck(request);
            return _hardwareStation.DeviceService.EFT(request.DeviceID, Context.ConnectionId).GetCardDetails(request);
        }
        /// <summary>
        /// GetPluginFeatures and GetProperties need only a BaseRequest, while SetProperties
        /// requires an EAMRequest.
        /// </summary>
        public EFTTransactionResponse GetPluginFeatures(BaseRequest request)
        {
            NullCheck(request);
            return _hardwareStation.DeviceService.EFT(request.DeviceID, Context.ConnectionId).GetPluginFeatures(request);
        }
        public EFTTransactionResponse GetProperties(BaseRequest request)
        {
            NullCheck(request);
            return _hardwareStation.DeviceService.EFT(request.DeviceID, Context.ConnectionId).GetProperties(request);
        }
        public EFTTransactionResponse SetProperties(EAMRequest request)
        {
            NullCheck(request);
            return _hardwareStation.DeviceService.EFT(request.DeviceID, Context.ConnectionId).SetProperties(request);
        }
        /// <summary>
        /// The hub method is named EFTRead but calls Read, and it is the only method that returns
        /// an EFTReaderResponse.
        /// </summary>
        public EFTReaderResponse EFTRead(EFTReaderRequest request)
        {
            NullCheck(request);
            return _hardwareStation.DeviceService.EFT(request.DeviceID, Context.ConnectionId).Read(request);
        }
        /// <summary>
        /// Both line item calls take a LineItemRequest, and each request is passed to the device
        /// object whole.
        /// </summary>
        public EFTTransactionResponse AddLineItems(LineItemRequest request)
        {
            NullCheck(request);
            return _hardwareStation.DeviceService.EFT(request.DeviceID, Context.ConnectionId).AddLineItems(request);
        }
        public EFTTransactionResponse RemoveAllLineItems(LineItemRequest request)
        {
            NullCheck(request);
            return _hardwareStation.DeviceService.EFT(request.DeviceID, Context.ConnectionId).RemoveAllLineItems(request);
        }
        /// <summary>
        /// LineFeed through PrintText take a plain BaseRequest yet are served by the EFT device
        /// object, not the printer lookup.
        /// </summary>
        public EFTTransactionResponse LineFeed(BaseRequest request)
        {
            NullCheck(request);
            return _hardwareStation.DeviceService.EFT(request.DeviceID, Context.ConnectionId).LineFeed(request);
        }
        public EFTTransactionResponse FinishOnLineFeed(BaseRequest request)
        {
            NullCheck(request);
            return _hardwareStation.DeviceService.EFT(request.DeviceID, Context.ConnectionId).FinishOnLineFeed(request);
        }
        public EFTTransactionResponse GetFontFamily(BaseRequest request)
        {
            NullCheck(request);
            return _hardwareStation.DeviceService.EFT(request.DeviceID, Context.ConnectionId).GetFontFamily(request);
        }
        public EFTTransactionResponse SetAbsolutePath(BaseRequest request)
        {
            NullCheck(request);
            return _hardwareStation.DeviceService.EFT(request.DeviceID, Context.ConnectionId).SetAbsolutePath(request);
        }
        public EFTTransactionResponse PrintText(BaseRequest request)
        {
            NullCheck(request);
            return _hardwareStation.DeviceService.EFT(request.DeviceID, Context.ConnectionId).PrintText(request);
        }
        /// <summary>
        /// PrintReceipt and PrintBitmap take EFTPrintingRequest; Reprint takes a transaction
        /// request and ReprintLast only a BaseRequest.
        /// </summary>
        public EFTTransactionResponse PrintReceipt(EFTPrintingRequest request)
        {
            NullCheck(request);
            return _hardwareStation.DeviceService.EFT(request.DeviceID, Context.ConnectionId).PrintReceipt(request);
        }
        public EFTTransactionResponse PrintBitmap(EFTPrintingRequest request)
        {
            NullCheck(request);
            return _hardwareStation.DeviceService.EFT(request.DeviceID, Context.ConnectionId).PrintBitmap(request);
        }
        public EFTTransactionResponse Reprint(EFTTransactionRequest request)
        {
            NullCheck(request);
            return _hardwareStation.DeviceService.EFT(request.DeviceID, Context.ConnectionId).Reprint(request);
        }
        public EFTTransactionResponse ReprintLast(BaseRequest request)
        {
            NullCheck(request);
            return _hardwareStation.DeviceService.EFT(request.DeviceID, Context.ConnectionId).ReprintLast(request);
        }
        /// <summary>
        /// The only method routed to DeviceService.Printer instead of EFT; it still passes the
        /// connection id and returns a PrinterResponse.
        /// </summary>
        public PrinterResponse PrintRaw(PrinterRequest request)
        {
            NullCheck(request);
            return _hardwareStation.DeviceService.Printer(request.DeviceID, Context.ConnectionId).PrintRaw(request);
        }
    }
}
