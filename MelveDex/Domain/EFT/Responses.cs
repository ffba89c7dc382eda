/*
 * Defines what a plug-in returns. TransactionResponse is built with its amounts, ids, card details
 * and lists already present, while the two receipts, the signature and AdditionalData start null.
 * TransactionResponseValidationService tests the receipts for null when it checks an approved
 * response.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace MelveDex.Domain.EFT
{
    /// <summary>The outcome of a transaction; its amounts and identifiers are always there to be filled in.</summary>
    public class TransactionResponse
    {
        public AmountBreakdown AmountBreakdown { get; set; } = new AmountBreakdown();
        public TransactionIdentification Ids { get; set; } = new TransactionIdentification();
        public CardDetails CardDetails { get; set; } = new CardDetails();
        public AuthorizationStatus AuthorizationStatus { get; set; }
        public ResultCode ResultCode { get; set; }
        public TransactionType TransactionType { get; set; }
        public TenderType TenderType { get; set; }
        public EFTVerificationMethod VerificationMethod { get; set; }
        public Receipt CustomerReceipt { get; set; }
        public Receipt MerchantReceipt { get; set; }
        public List<Receipt> AdditionalReceipts { get; set; } = new List<Receipt>();
        public Signature CustomerSignature { get; set; }
        public string EftMessage { get; set; }
        public string Token { get; set; }
        public List<Verification> VerificationInfo { get; set; } = new List<Verification>();
        public List<AdditionalData> AdditionalData { get; set; }

        /// <summary>The response as the terminal's raw transaction data.</summary>
        public override string ToString() => JsonConvert.SerializeObject(this);
    }

    /// <summary>A report of the terminal; its receipt is always there to be filled in.</summary>
    public class ReportResponse
    {
        public Receipt Receipt { get; set; } = new Receipt();

        public override string ToString() => JsonConvert.SerializeObject(this);
    }

    public class Receipt
    {
        /// <summary>
        /// The constructors chain: the two-argument one runs the one-argument one to set
        /// ReceiptType, then sets Mandatory. The parameterless one leaves both at their defaults,
        /// Merchant and false.
        /// </summary>
        public Receipt() { }

        public Receipt(ReceiptType receiptType) { ReceiptType = receiptType; }

        public Receipt(ReceiptType receiptType, bool mandatory) : this(receiptType) { Mandatory = mandatory; }

        /// <summary>
        /// GetReceiptText reads this list. A null Line joins as an empty line, so the lines A,
        /// null, B give A, an empty line, then B. Setting Lines itself to null makes GetReceiptText
        /// throw.
        /// </summary>
        public List<ReceiptLine> Lines { get; set; } = new List<ReceiptLine>();
        public bool Mandatory { get; set; }
        public ReceiptType ReceiptType { get; set; }

        /// <summary>The lines of the receipt, one a line.</summary>
        public string GetReceiptText() => string.Join("\n", Lines.Select(l => l.Line));
    }

    public class ReceiptLine
    {
        public string Line { get; set; }
        public TextSize TextSize { get; set; }
        public TextWeight TextWeight { get; set; }
    }

    public class Signature
    {
        public string SignatureData { get; set; }
        public string MimeType { get; set; }
    }

    /// <summary>A question that the terminal needs the POS to answer, or its answer.</summary>
    public class Verification
    {
        public VerificationType VerificationType { get; set; }
        public DataType DataType { get; set; }
        public string DisplayText { get; set; }
        /// <summary>
        /// Typed object, so after Newtonsoft.Json reads a response back this holds whatever the
        /// JSON value became, such as a long for a whole number or a string, and not the type first
        /// stored.
        /// </summary>
        public object Value { get; set; }
        public List<AcceptedValue> AcceptedValues { get; set; } = new List<AcceptedValue>();
    }

    public class AcceptedValue
    {
        /// <summary>
        /// This is the only constructor, and the properties have no setters. Newtonsoft.Json can
        /// still build an instance from JSON by matching value and displayText to the parameter
        /// names.
        /// </summary>
        public AcceptedValue(int value, string displayText)
        {
            Value = value;
            DisplayText = displayText;
        }

        public int Value { get; }
        public string DisplayText { get; }
    }

    /// <summary>
    /// Both gift card types have no members, so each serializes as an empty JSON object.
    /// </summary>
    public class GiftCardRequest { }

    public class GiftCardResponse { }
}
