/*
 * Payment terminal test double that implements the full payment interface on top of the MockDevice
 * lifecycle. Only StartService, GetSettings and SetSettings complete without error. Every
 * transaction, pairing, report, printing, barcode, gift card, line item and reader method throws
 * NotImplementedException. Two API shapes sit side by side: methods taking an AmountBreakdown plus
 * ids return EFTResponse, and methods taking a request object return EFTTransactionResponse. A
 * test can open, enable and configure this mock, but any payment flow that reaches a transaction
 * call fails with that exception.
 */
using System;
using System.Collections.Generic;
using MelriVik.NAV.Opos.Objects;

namespace MelriVik.NAV.HWST
{
    public class MockPay : MockDevice, Opos.IPay2Full
    {
        /// <summary>
        /// Returns at once with no effect, so it can be called before or after OpenDevice.
        /// </summary>
        public void StartService()
        {
        }

        /// <summary>
        /// No method of this class raises this event, so handlers that tests subscribe are not
        /// called by this mock.
        /// </summary>
        public event EventHandler<MelriVik.NAV.Opos.EFTEventArgs> OnDataEvent;

        /// <summary>
        /// This AmountBreakdown-based purchase throws instead of returning an EFTResponse, so
        /// callers never get a response object from it.
        /// </summary>
        public MelriVik.NAV.Opos.Objects.EFTResponse Purchase(AmountBreakdown amountBreakdown, string transactionId)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Void and Refund take the tender type and both transaction ids, and both throw before
        /// reading any argument.
        /// </summary>
        public MelriVik.NAV.Opos.Objects.EFTResponse Void(AmountBreakdown amountBreakdown, MelriVik.NAV.Opos.Objects.TenderType tenderType, string transactionId, string eftTransactionId)
        {
            throw new NotImplementedException();
        }

        public MelriVik.NAV.Opos.Objects.EFTResponse Refund(AmountBreakdown amountBreakdown, MelriVik.NAV.Opos.Objects.TenderType tenderType, string transactionId, string eftTransactionId)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// This parameterless Cancel throws, as does the request-based Cancel overload further
        /// down.
        /// </summary>
        public void Cancel()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Throws, so no pairing code can be obtained, and each pairing-related call below throws
        /// as well.
        /// </summary>
        public string GetPairingCode()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// PairDevice has three overloads, chosen by argument type at compile time: no argument, a
        /// pin string, or a BaseRequest. All three throw, and so do both overloads of UnpairDevice
        /// and IsPaired.
        /// </summary>
        public bool PairDevice()
        {
            throw new NotImplementedException();
        }

        public bool PairDevice(string pin)
        {
            throw new NotImplementedException();
        }

        public bool UnpairDevice()
        {
            throw new NotImplementedException();
        }

        public bool IsPaired()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Reprint exists with no argument and with a BaseRequest or an EFTTransactionRequest
        /// argument, and every version throws.
        /// </summary>
        public void Reprint()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Both last-transaction getters throw, so there is no stored transaction to read back.
        /// </summary>
        public string GetLastRawTransaction()
        {
            throw new NotImplementedException();
        }

        public EFTResponse GetLastTransaction()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Looking up a transaction by id throws whatever id is passed, including null.
        /// </summary>
        public EFTResponse GetTransaction(string transactionID)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Throws instead of returning a provider map, so callers cannot list provider types from
        /// this mock.
        /// </summary>
        public Dictionary<string, int> GetPaymentProviderTypes()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Returns a new empty list on each call, so callers see no settings and changes made to
        /// the returned list are not kept.
        /// </summary>
        public List<Setting> GetSettings()
        {
            return new List<Setting>();
        }

        /// <summary>
        /// Ignores the list without reading it, so a later GetSettings still returns an empty list,
        /// and a null argument is accepted.
        /// </summary>
        public void SetSettings(List<Setting> settings)
        {
        }

        /// <summary>
        /// Throws, so no card data dictionary is ever produced.
        /// </summary>
        public Dictionary<string, string> GetCardData()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// The offline purchase throws like the online one and takes the same arguments.
        /// </summary>
        public MelriVik.NAV.Opos.Objects.EFTResponse OfflinePurchase(AmountBreakdown amountBreakdown, string transactionId)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Both report getters throw instead of returning a ReportResponse.
        /// </summary>
        public ReportResponse GetXReport()
        {
            throw new NotImplementedException();
        }

        public ReportResponse GetZReport()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Signature verification and voice authorization confirmation throw whatever the confirm
        /// flag or code.
        /// </summary>
        public EFTResponse VerifySignature(bool confirm)
        {
            throw new NotImplementedException();
        }

        public EFTResponse ConfirmVoiceAuthentication(string authorizationCode)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Pre-authorization start, finalize and update throw. FinalizePreAuth also takes a token
        /// and both original ids, but none of them is read.
        /// </summary>
        public EFTResponse PreAuth(AmountBreakdown amountBreakdown, string transactionId)
        {
            throw new NotImplementedException();
        }

        public EFTResponse FinalizePreAuth(AmountBreakdown amountBreakdown, string token, string originalTransactionId, string originalEFTTransactionId)
        {
            throw new NotImplementedException();
        }

        public EFTResponse UpdatePreAuth(AmountBreakdown amountBreakdown, string transactionId)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// The generic request entry point throws whatever the request contains.
        /// </summary>
        public EFTResponse Request(GenericEFTRequest request, string transactionId)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// From here on every method takes a request object and returns EFTTransactionResponse.
        /// Each throws without inspecting the request, so a null request gives the same exception.
        /// </summary>
        public EFTTransactionResponse IsPaired(BaseRequest request)
        {
            throw new NotImplementedException();
        }

        public EFTTransactionResponse UnpairDevice(BaseRequest request)
        {
            throw new NotImplementedException();
        }

        public EFTTransactionResponse PairDevice(BaseRequest request)
        {
            throw new NotImplementedException();
        }

        public EFTTransactionResponse GetConnectionStatus(BaseRequest request)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// This overload takes a BaseRequest and sits beside the inherited
        /// GetProperties(Dictionary) overload. The inherited one returns without changes, while
        /// this one throws.
        /// </summary>
        public EFTTransactionResponse GetProperties(BaseRequest request)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// SetProperties takes an EAMRequest rather than a BaseRequest and throws like the rest.
        /// </summary>
        public EFTTransactionResponse SetProperties(EAMRequest request)
        {
            throw new NotImplementedException();
        }

        public EFTTransactionResponse GetPluginFeatures(BaseRequest request)
        {
            throw new NotImplementedException();
        }

        public EFTTransactionResponse Update(BaseRequest request)
        {
            throw new NotImplementedException();
        }

        public EFTTransactionResponse Reprint(BaseRequest request)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// The request-based purchase, void and refund mirror the AmountBreakdown versions above
        /// and also throw.
        /// </summary>
        public EFTTransactionResponse Purchase(EFTTransactionRequest request)
        {
            throw new NotImplementedException();
        }

        public EFTTransactionResponse Void(EFTTransactionRequest request)
        {
            throw new NotImplementedException();
        }

        public EFTTransactionResponse Refund(EFTTransactionRequest request)
        {
            throw new NotImplementedException();
        }

        public EFTTransactionResponse GetLastTransaction(EFTTransactionRequest request)
        {
            throw new NotImplementedException();
        }

        public EFTTransactionResponse GetLastRawTransactionData(EFTTransactionRequest request)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Session start and finish both throw, so no session state is ever kept between calls.
        /// </summary>
        public EFTTransactionResponse StartSession(EFTTransactionRequest request)
        {
            throw new NotImplementedException();
        }

        public EFTTransactionResponse FinishSession(EFTTransactionRequest request)
        {
            throw new NotImplementedException();
        }

        public EFTTransactionResponse PurchaseOffline(EFTTransactionRequest request)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// The QR purchase, void and refund throw like their card counterparts.
        /// </summary>
        public EFTTransactionResponse QRPurchase(EFTTransactionRequest request)
        {
            throw new NotImplementedException();
        }

        public EFTTransactionResponse QRVoid(EFTTransactionRequest request)
        {
            throw new NotImplementedException();
        }

        public EFTTransactionResponse QRRefund(EFTTransactionRequest request)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// The request-based pre-authorization group adds CancelPreAuth, which has no
        /// AmountBreakdown counterpart. All four throw.
        /// </summary>
        public EFTTransactionResponse PreAuth(EFTTransactionRequest request)
        {
            throw new NotImplementedException();
        }

        public EFTTransactionResponse FinalizePreAuth(EFTTransactionRequest request)
        {
            throw new NotImplementedException();
        }

        public EFTTransactionResponse UpdatePreAuth(EFTTransactionRequest request)
        {
            throw new NotImplementedException();
        }

        public EFTTransactionResponse CancelPreAuth(EFTTransactionRequest request)
        {
            throw new NotImplementedException();
        }

        public EFTTransactionResponse GetTransaction(EFTTransactionRequest request)
        {
            throw new NotImplementedException();
        }

        public EFTTransactionResponse GetRawTransaction(EFTTransactionRequest request)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// This request-based Cancel throws regardless of the request.
        /// </summary>
        public EFTTransactionResponse Cancel(EFTTransactionRequest request)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// The card data, card details and the two verification calls throw without reading the
        /// request.
        /// </summary>
        public EFTTransactionResponse GetCardData(EFTTransactionRequest request)
        {
            throw new NotImplementedException();
        }

        public EFTTransactionResponse GetCardDetails(EFTTransactionRequest request)
        {
            throw new NotImplementedException();
        }

        public EFTTransactionResponse Verify(EFTTransactionRequest request)
        {
            throw new NotImplementedException();
        }

        public EFTTransactionResponse VerifyCardData(EFTTransactionRequest request)
        {
            throw new NotImplementedException();
        }

        public EFTTransactionResponse ConfirmCashback(EFTTransactionRequest request)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// X and Z reports in request form throw, matching GetXReport and GetZReport above.
        /// </summary>
        public EFTTransactionResponse XReport(EFTTransactionRequest request)
        {
            throw new NotImplementedException();
        }

        public EFTTransactionResponse ZReport(EFTTransactionRequest request)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// The signature capture, signature verification, voice authorization and transaction
        /// detail calls all throw.
        /// </summary>
        public EFTTransactionResponse SignatureCapture(EFTTransactionRequest request)
        {
            throw new NotImplementedException();
        }

        public EFTTransactionResponse VerifySignature(EFTTransactionRequest request)
        {
            throw new NotImplementedException();
        }

        public EFTTransactionResponse ConfirmVoiceAuthentication(EFTTransactionRequest request)
        {
            throw new NotImplementedException();
        }

        public EFTTransactionResponse SendTransactionDetails(EFTTransactionRequest request)
        {
            throw new NotImplementedException();
        }

        public EFTTransactionResponse SetTransactionType(EFTTransactionRequest request)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// The four barcode calls take a BaseRequest and all throw.
        /// </summary>
        public EFTTransactionResponse BarcodeSetMode(BaseRequest request)
        {
            throw new NotImplementedException();
        }

        public EFTTransactionResponse BarcodePowerOn(BaseRequest request)
        {
            throw new NotImplementedException();
        }

        public EFTTransactionResponse BarcodePowerOff(BaseRequest request)
        {
            throw new NotImplementedException();
        }

        public EFTTransactionResponse BarcodeOverrideScanEvent(BaseRequest request)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// GiftcardActivate takes an EFTTransactionRequest while the other gift card calls take a
        /// BaseRequest, and all of them throw.
        /// </summary>
        public EFTTransactionResponse GiftcardActivate(EFTTransactionRequest request)
        {
            throw new NotImplementedException();
        }

        public EFTTransactionResponse GiftcardAddValue(BaseRequest request)
        {
            throw new NotImplementedException();
        }

        public EFTTransactionResponse GiftcardBalanceInquiry(BaseRequest request)
        {
            throw new NotImplementedException();
        }

        public EFTTransactionResponse GiftcardCloseCard(BaseRequest request)
        {
            throw new NotImplementedException();
        }

        public EFTTransactionResponse GiftcardDeactivate(BaseRequest request)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// The five line item calls share LineItemRequest, and each throws without reading it.
        /// </summary>
        public EFTTransactionResponse AddLineItems(LineItemRequest request)
        {
            throw new NotImplementedException();
        }

        public EFTTransactionResponse UpdateLineItem(LineItemRequest request)
        {
            throw new NotImplementedException();
        }

        public EFTTransactionResponse RemoveLineItem(LineItemRequest request)
        {
            throw new NotImplementedException();
        }

        public EFTTransactionResponse RemoveAllLineItems(LineItemRequest request)
        {
            throw new NotImplementedException();
        }

        public EFTTransactionResponse ShowLineItemScreen(LineItemRequest request)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// The text and feed printing calls take a BaseRequest and throw.
        /// </summary>
        public EFTTransactionResponse LineFeed(BaseRequest request)
        {
            throw new NotImplementedException();
        }

        public EFTTransactionResponse FinishOnLineFeed(BaseRequest request)
        {
            throw new NotImplementedException();
        }

        public EFTTransactionResponse GetFontFamily(BaseRequest request)
        {
            throw new NotImplementedException();
        }

        public EFTTransactionResponse SetAbsolutePath(BaseRequest request)
        {
            throw new NotImplementedException();
        }

        public EFTTransactionResponse PrintText(BaseRequest request)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// The receipt and bitmap printing calls take an EFTPrintingRequest and throw.
        /// </summary>
        public EFTTransactionResponse PrintReceipt(EFTPrintingRequest request)
        {
            throw new NotImplementedException();
        }

        public EFTTransactionResponse PrintBitmap(EFTPrintingRequest request)
        {
            throw new NotImplementedException();
        }

        public EFTTransactionResponse Reprint(EFTTransactionRequest request)
        {
            throw new NotImplementedException();
        }

        public EFTTransactionResponse ReprintLast(BaseRequest request)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Read is the only method that returns EFTReaderResponse, and it throws as well.
        /// </summary>
        public EFTReaderResponse Read(EFTReaderRequest request)
        {
            throw new NotImplementedException();
        }
    }
}
