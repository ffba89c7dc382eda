/*
 * Extends IPay with a second set of methods that each take one request object and return an
 * EFTTransactionResponse. Many share names with IPay members but differ in parameters, so they
 * overload those members rather than hide them, and an implementer must provide both sets. IPay2
 * has no ServiceContract, and none of its own members is an operation contract, so none of them is
 * exposed over WCF.
 */
using System;
using MelriVik.NAV.Opos.Objects;
using MelriVik.NAV.Opos;

namespace MelriVik.NAV.Opos
{
    public interface IPay2 : IPay
    {
        /// <summary>
        /// Connection and configuration calls take a BaseRequest; only SetProperties takes an
        /// EAMRequest.
        /// </summary>
        EFTTransactionResponse IsPaired(BaseRequest request);
        EFTTransactionResponse UnpairDevice(BaseRequest request);
        EFTTransactionResponse PairDevice(BaseRequest request);
        EFTTransactionResponse GetConnectionStatus(BaseRequest request);
        EFTTransactionResponse GetProperties(BaseRequest request);
        EFTTransactionResponse SetProperties(EAMRequest request);

        EFTTransactionResponse GetPluginFeatures(BaseRequest request);
        EFTTransactionResponse Update(BaseRequest request);

        /// <summary>
        /// Transaction calls take an EFTTransactionRequest, including the overloads of IPay's
        /// Purchase, Void, Refund, Cancel and GetLastTransaction.
        /// </summary>
        EFTTransactionResponse Purchase(EFTTransactionRequest request);
        EFTTransactionResponse Void(EFTTransactionRequest request);
        EFTTransactionResponse Refund(EFTTransactionRequest request);
        EFTTransactionResponse GetLastTransaction(EFTTransactionRequest request);
        EFTTransactionResponse GetLastRawTransactionData(EFTTransactionRequest request);
        EFTTransactionResponse StartSession(EFTTransactionRequest request);
        EFTTransactionResponse FinishSession(EFTTransactionRequest request);

        EFTTransactionResponse PurchaseOffline(EFTTransactionRequest request);

        /// <summary>
        /// CancelPreAuth has no counterpart in IPay, which has only PreAuth, FinalizePreAuth and
        /// UpdatePreAuth.
        /// </summary>
        EFTTransactionResponse PreAuth(EFTTransactionRequest request);
        EFTTransactionResponse FinalizePreAuth(EFTTransactionRequest request);
        EFTTransactionResponse UpdatePreAuth(EFTTransactionRequest request);
        EFTTransactionResponse CancelPreAuth(EFTTransactionRequest request);

        EFTTransactionResponse GetTransaction(EFTTransactionRequest request);
        EFTTransactionResponse GetRawTransaction(EFTTransactionRequest request);

        EFTTransactionResponse Cancel(EFTTransactionRequest request);

        /// <summary>
        /// This GetCardData overloads IPay's parameterless version, which returns a dictionary
        /// instead of a response.
        /// </summary>
        EFTTransactionResponse GetCardData(EFTTransactionRequest request);
        EFTTransactionResponse GetCardDetails(EFTTransactionRequest request);
        EFTTransactionResponse Verify(EFTTransactionRequest request);
        EFTTransactionResponse VerifyCardData(EFTTransactionRequest request);


        EFTTransactionResponse ConfirmCashback(EFTTransactionRequest request);

        EFTTransactionResponse XReport(EFTTransactionRequest request);
        EFTTransactionResponse ZReport(EFTTransactionRequest request);

        EFTTransactionResponse SignatureCapture(EFTTransactionRequest request);

        EFTTransactionResponse VerifySignature(EFTTransactionRequest request);
        EFTTransactionResponse ConfirmVoiceAuthentication(EFTTransactionRequest request);

        EFTTransactionResponse SendTransactionDetails(EFTTransactionRequest request);
        EFTTransactionResponse SetTransactionType(EFTTransactionRequest request);
    }
}
