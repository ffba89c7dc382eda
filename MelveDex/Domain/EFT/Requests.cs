/*
 * Defines the data the POS sends to a plug-in. Every request derives from BaseRequest and adds
 * only the fields its operation needs. Amounts are decimal. ToString writes the object as JSON
 * through Newtonsoft.Json, with enums as numbers and unset references as null.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace MelveDex.Domain.EFT
{
    /// <summary>The amounts of a transaction.</summary>
    public class AmountBreakdown
    {
        /// <summary>
        /// All amounts default to 0. TransactionResponseValidationService rejects an approved
        /// response whose TotalAmount is 0 or below, so a total of 0.00 fails and 0.01 passes.
        /// </summary>
        public decimal TotalAmount { get; set; }
        public decimal CashbackAmount { get; set; }
        public decimal TipAmount { get; set; }
        public decimal SurchargeAmount { get; set; }
        public decimal TaxAmount { get; set; }
        public decimal PointAmount { get; set; }
        public CurrencyCode CurrencyCode { get; set; }

        public override string ToString() => JsonConvert.SerializeObject(this);
    }

    /// <summary>The identifiers of a transaction at the POS and at the terminal.</summary>
    public class TransactionIdentification
    {
        public string TransactionId { get; set; }
        public string EFTTransactionId { get; set; }
        public string AdditionalId { get; set; }
        public string BatchNumber { get; set; }
        public string TransactionDateTime { get; set; }
        public string MerchantOrderId { get; set; }

        public override string ToString() => JsonConvert.SerializeObject(this);
    }

    public class CardDetails
    {
        public string CardNumber { get; set; }
        public string CardExpiryDate { get; set; }
        public string CardIssuer { get; set; }
    }

    /// <summary>What a card read gave.</summary>
    public class CardReadDetails : CardDetails
    {
        /// <summary>
        /// Starts empty rather than null, so a plug-in can add pairs without creating the
        /// dictionary first.
        /// </summary>
        public Dictionary<string, string> KeyValuePairs { get; set; } = new Dictionary<string, string>();
        public ResultCode ResultCode { get; set; }
        public EntryMethod EntryMethod { get; set; }
    }

    public class AdditionalData
    {
        public string Key { get; set; }
        public string Value { get; set; }
    }

    public class Installments
    {
        public int NumberOfInstallments { get; set; }
        public decimal FirstAmount { get; set; }
        public decimal OtherAmount { get; set; }

        public override string ToString() => JsonConvert.SerializeObject(this);
    }

    /// <summary>A request to the terminal; its amounts and original identifiers are always there to be filled in.</summary>
    public class BaseRequest
    {
        /// <summary>
        /// AmountBreakdown and OriginalIds start as empty objects, so callers can set
        /// request.AmountBreakdown.TotalAmount or request.OriginalIds.EFTTransactionId without a
        /// null check. AdditionalData starts null and needs a new list before items are added.
        /// </summary>
        public AmountBreakdown AmountBreakdown { get; set; } = new AmountBreakdown();
        public string TransactionId { get; set; }
        public TransactionIdentification OriginalIds { get; set; } = new TransactionIdentification();
        public TenderType TenderType { get; set; }
        public string Token { get; set; }
        public bool ManualEntry { get; set; }
        public List<AdditionalData> AdditionalData { get; set; }
        public string StaffId { get; set; }
        public string MerchantOrderId { get; set; }

        public override string ToString() => JsonConvert.SerializeObject(this);
    }

    public class PurchaseRequest : BaseRequest
    {
        public string QRCode { get; set; }
        public bool AskGratuity { get; set; }
        public bool EnablePLB { get; set; }
        /// <summary>
        /// PurchaseRequest and RefundRequest each declare their own ForceFlag, so code that holds
        /// only a BaseRequest cannot reach it.
        /// </summary>
        public bool ForceFlag { get; set; }
        public Installments Installments { get; set; }
    }

    public class RefundRequest : BaseRequest
    {
        public bool ForceFlag { get; set; }
    }

    public class VoidRequest : BaseRequest
    {
        /// <summary>
        /// VoidRequest and FinalizePreAuthRequest each carry a CardDetails that starts null, unlike
        /// the objects the base creates.
        /// </summary>
        public CardDetails CardDetails { get; set; }
    }

    public class FinalizePreAuthRequest : BaseRequest
    {
        public CardDetails CardDetails { get; set; }
    }

    /// <summary>What the terminal shows the cardholder while it waits for a card.</summary>
    public class Notification
    {
        public string DisplayText { get; set; }
        public string DisplayTextDetails1 { get; set; }
        public string DisplayTextDetails2 { get; set; }
        public EntryMethod EntryMethod { get; set; }
    }

    /// <summary>The customer details of a transaction, for an invoice.</summary>
    public class TransactionDetails
    {
        public string CustomerName { get; set; }
        public string TaxId { get; set; }
        public string HomeAddress { get; set; }
        public string District { get; set; }
        public string City { get; set; }
        public string Country { get; set; }
        public string Province { get; set; }
        public string Mail { get; set; }
        public string TaxOffice { get; set; }
    }
}
