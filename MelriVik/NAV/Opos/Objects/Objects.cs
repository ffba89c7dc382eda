/*
 * Holds the plain data shapes that travel inside the device envelopes: card, amount and
 * transaction identifiers, line items with offers, verification prompts, receipts, EFT results,
 * and scale checksum and weight readings. Most are bare holders whose members are filled by
 * callers or a serializer. The few with behaviour set their starting state through Clear methods
 * called from default constructors and offer Clone methods that build fresh objects, so callers
 * can change a copy without touching a shared reference. CustomPropertyProfile groups
 * CustomProperty items under one profile ID and clones them deeply.
 */
using System;
using System.Collections.Generic;

namespace MelriVik.NAV.Opos.Objects
{
    public class CustomProperty
    {

        /// <summary>
        /// Clear sets Name and Value to empty strings but leaves ProfileID alone, so a default
        /// instance has a null ProfileID; IsEmpty still reports true for it.
        /// </summary>
        public CustomProperty()
        {
            Clear();
        }
        /// <summary>
        /// Sets all three fields directly; unlike the default constructor it does not call Clear,
        /// so null arguments stay null.
        /// </summary>
        public CustomProperty(string profileID, string name, string value)
        {
            ProfileID = profileID;
            Name = name;
            Value = value;
        }

        public string ProfileID { get; set; }
        public string Name { get; set; }
        public string Value { get; set; }

        /// <summary>
        /// True only when all three strings are null or empty; for example a property with just a
        /// Name set is not empty.
        /// </summary>
        public bool IsEmpty
        {
            get { return String.IsNullOrEmpty(ProfileID) && String.IsNullOrEmpty(Name) && String.IsNullOrEmpty(Value); }
        }

        public void Clear()
        {
            Name = "";
            Value = "";
        }

        //"clone" added for creating a new object if needed rather than changing a reference
        public CustomProperty Clone()
        {
            // Strings are immutable, so copying the three references gives an independent object.
            return new CustomProperty(ProfileID, Name, Value);
        }
        public override string ToString()
        {
            return Utils.Serialize(this);
        }
    }

    public class CustomPropertyProfile
    {
        /// <summary>
        /// Clear gives a default profile an empty ID and description and an empty, non-null
        /// Properties list, which Clone relies on.
        /// </summary>
        public CustomPropertyProfile()
        {
            Clear();
        }
        public CustomPropertyProfile(string profileID, string description)
        {
            ProfileID = profileID;
            Description = description;
            Properties = new List<CustomProperty>();
        }

        public string ProfileID { get; set; }
        public string Description { get; set; }
        public List<CustomProperty> Properties { get; set; }

        public void Clear()
        {
            ProfileID = "";
            Description = "";
            Properties = new List<CustomProperty>();
        }
        /// <summary>
        /// Deep copy: each CustomProperty is cloned into the new profile's own list, so edits to
        /// the copy's properties leave the source untouched. Properties must be non-null here
        /// because the loop enumerates it; both constructors set it to a list.
        /// </summary>
        public CustomPropertyProfile Clone()
        {
            var newProfile = new CustomPropertyProfile(ProfileID, Description);
            foreach (var property in Properties)
            {
                newProfile.Properties.Add(property.Clone());
            }
            return newProfile;
        }
    }

    public class EAMProperty
    {
        public EAMProperties Key { get; set; }
        public string Value { get; set; }

    }

    public class GenericEFTRequest
    {
        public RequestType RequestType { get; set; }
        public AmountBreakdown AmountBreakdown { get; set; }
        public TenderType TenderType { get; set; }
        public String TransactionID { get; set; }
        public EFTResponse Response { get; set; }
        public String CustomData { get; set; }
    }

    public class CardDetails
    {
        public string CardNumber { get; set; }      //Card PAN. Masked if applicable
        public string CardExpiryDate { get; set; }  //Card expiry yymm
        public string CardIssuer { get; set; }
    }

    /// <summary>
    /// All amounts are decimal, so they keep exact base-10 values; no field is checked against
    /// TotalAmount here.
    /// </summary>
    public class AmountBreakdown
    {
        public decimal TotalAmount { get; set; }
        public decimal TaxAmount { get; set; }
        public decimal CashbackAmount { get; set; }
        public decimal SurchargeAmount { get; set; }
        public decimal TipAmount { get; set; }
        public string CurrencyCode { get; set; }
        public decimal PointAmount { get; set; }
        public override string ToString()
        {
            return Utils.Serialize(this);
        }
    }

    public class TransactionIdentification
    {
        public string TransactionId { get; set; }   //Merchant assigned Transaction Id. Could be system generated, Order Number etc
        public string EFTTransactionId { get; set; } //This is usually unique per transaction
        public string TransactionDateTime { get; set; }
        public string AdditionalId { get; set; }
        public string BatchNumber { get; set; }
        public string MerchantOrderId { get; set; }
    }

    public class Installments
    {
        public int NumberOfInstallments { get; set; }
    }

    /// <summary>
    /// Public fields rather than properties; Json.NET serializes public fields as well, so these
    /// still appear when a LineItemRequest is serialized.
    /// </summary>
    public class LineItem
    {
        public int ID;
        public string SKU;
        public string UPC;
        public string Description;
        public int Quantity;
        public decimal UnitPrice;
        public decimal ExtendedPrice;
        public string FontColor;
        /// <summary>
        /// Offers attached to this line; null when none are set, since the field has no
        /// initializer.
        /// </summary>
        public List<Offer> Offer;
        public int TaxIndex;
    }

    public class Offer
    {
        public OfferType OfferType;
        public int ID;
        public string SKU;
        public string Description;
        public decimal OfferAmount;
        public string FontColor;
    }

    /// <summary>
    /// Value is typed as object, so its runtime type is not checked against DataType here;
    /// AcceptedValues pairs an int key with a string.
    /// </summary>
    public class Verification
    {
        public string DisplayText { get; set; }
        public Object Value { get; set; }    // value to verify 
        public DataType DataType { get; set; }
        public VerificationType VerificationType { get; set; }
        public List<KeyValue<int, string>> AcceptedValues { get; set; }
    }

    /// <summary>
    /// A simple settable pair; a list of these can hold repeated keys and keeps insertion order,
    /// unlike a Dictionary.
    /// </summary>
    public class KeyValue<TKey, TValue>
    {
        public TKey Key { get; set; }
        public TValue Value { get; set; }
    }

    public class Signature
    {
        public string SignatureData;
        public string MimeType;             //image/bmp, image/gif, image/jpeg, image/png
    }

    public class ReportResponse
    {
        public ResultCode ResultCode { get; set; }
        public string Message { get; set; }
        /// <summary>
        /// Starts with an empty Receipt, so a report response has one to fill even when nothing
        /// else is set.
        /// </summary>
        public Receipt Receipt = new Receipt();
    }

    public class Receipt
    {
        public bool Mandatory { get; set; }
        public ReceiptType Type { get; set; }

        /// <summary>
        /// Keyed by an int per line; Dictionary enumeration order is not guaranteed to follow the
        /// keys, and Add with an existing key throws, so each line needs a distinct key.
        /// </summary>
        public Dictionary<int, ReceiptLine> Lines = new Dictionary<int, ReceiptLine>();

        public enum ReceiptType
        {
            Merchant,
            Customer,
            XReport,
            ZReport,
            Additional,
            Report
        }
    }

    public class ReceiptLine
    {
        public String Line;
        public TextSize TextSize;
        public TextWeight TextWeight;
    }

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

    public class Notification
    {
        public string DisplayText { get; set; }
        public string DisplayTextDetails1 { get; set; }
        public string DisplayTextDetails2 { get; set; }
        public EntryMethod EntryMethod { get; set; }
    }

    public class CardReadDetails : CardDetails
    {
        /// <summary>
        /// Starts empty rather than null, so readers can add or look up pairs without a null check.
        /// </summary>
        public Dictionary<string, string> KeyValuePairs { get; set; } = new Dictionary<string, string>();
        public ResultCode ResultCode { get; set; }
        public EntryMethod EntryMethod { get; set; }
    }

    /// <summary>
    /// Flat EFT result; NewResponse can carry the structured EFTTransactionResponse alongside these
    /// fields.
    /// </summary>
    public class EFTResponse
    {
        public string Message { get; set; }
        public AmountBreakdown AmountBreakdown { get; set; }
        public ResultCode ResultCode { get; set; }
        public AuthorizationStatus AuthorizationStatus { get; set; }
        public TenderType TenderType { get; set; }
        public string CardNumber { get; set; }
        public string CardType { get; set; }
        public string CardTypeName { get; set; }
        public string MerchantId { get; set; }
        public string BatchNo { get; set; }
        public string TransactionId { get; set; }
        public DateTime TransactionTime { get; set; }
        public string ClientId { get; set; }
        /// <summary>
        /// Receipt lines as plain strings keyed by int, without the size and weight data a
        /// ReceiptLine has.
        /// </summary>
        public Dictionary<int, string> CustomerReceipt { get; set; }
        public Dictionary<int, string> MerchantReceipt { get; set; }
        public bool CustomerReceiptIsMandatory { get; set; }
        public bool MerchantReceiptIsMandatory { get; set; }
        public EFTVerificationMethod VerificationMethod { get; set; }
        public TransactionType TransactionType { get; set; }
        //If VerificationMethod = Signature, then this will have a signature
        public Signature CustomerSignature { get; set; }
        public string Token { get; set; }
        public string TransactionDateTime { get; set; }
        public string BatchNumber { get; set; }
        public EFTTransactionResponse NewResponse { get; set; }

        public override string ToString()
        {
            return Utils.Serialize(this);
        }
    }

    public class ScaleLegalInfo
    {
        public List<ScaleLegalObject> Modules;
        public string TestCertificateNumber;
        public string HWSTVersion;
        public string LSCentralVersion;

        /// <summary>
        /// Every string starts empty rather than null and Modules starts as an empty list, so Add
        /// and ToString work on a new instance.
        /// </summary>
        public ScaleLegalInfo()
        {
            Modules = new List<ScaleLegalObject>();
            HWSTVersion = "";
            TestCertificateNumber = "";
            LSCentralVersion = "";
        }

        /// <summary>
        /// Appends without checking for an existing entry, so adding the same module twice lists it
        /// twice.
        /// </summary>
        public void Add(string module, string version, string checkSum, bool isValid)
        {
            Modules.Add(new ScaleLegalObject { Module = module, Version = version, Checksum = checkSum, IsValid = isValid });
        }

        /// <summary>
        /// One module per line, each ended with CRLF, so two modules give two lines and a trailing
        /// line break; no modules gives an empty string.
        /// </summary>
        public override string ToString()
        {
            string result = "";
            foreach (var module in Modules)
            {
                result += module.ToString() + "\r\n";
            }
            return result;
        }
    }

    public class ScaleLegalObject
    {
        public string Module { get; set; }
        public string Version { get; set; }
        public string Checksum { get; set; }
        public bool IsValid { get; set; }

        public override string ToString()
        {
            return $"Module: {Module}, Version: {Version}, Checksum: {Checksum}, IsValid: {IsValid}";
        }
    }

    public class ChecksumResult
    {
        /// <summary>
        /// Property indicating whether the release control is set.
        /// </summary>
        public bool Release { get; set; }
        /// <summary>
        /// Property indicating is checksum check passed successfully.
        /// </summary>
        public bool Passed { get; set; }
        /// <summary>
        /// Property indicating name of checksum current.
        /// </summary>
        public string SumName { get; set; }
        /// <summary>
        /// Property indicating result of checksum current.
        /// </summary>
        public string SumResult { get; set; }
        /// <summary>
        /// Default constructor.
        /// </summary>
        public ChecksumResult()
        {
            // Defaults are Release true, Passed false and empty names, so a result that is never
            // set reads as failed.
            Clear();
        }
        /// <summary>
        /// Parameterized constructor.
        /// </summary>
        public ChecksumResult(bool passed, string sumName, string sumResult, bool release)
            : this()
        {
            // The constructor chains to this(), so Clear runs first and these assignments then
            // override its defaults.
            Passed = passed;
            SumName = sumName;
            SumResult = sumResult;
            Release = release;
        }
        /// <summary>
        /// Method resetting class properties
        /// </summary>
        void Clear()
        {
            Release = true;
            Passed = false;
            SumName = "";
            SumResult = "";
        }

        public override string ToString()
        {
            return $"Release config: {Release}, Checksum name: {SumName}, Checksum result: {SumResult}, Passed: {Passed}";
        }
    }

    public class WeightInfo
    {
        /// <summary>
        /// Property used to hold the OPOS error code of the weight read.
        /// </summary>
        public int OPOSError { get; set; }
        /// <summary>
        /// Property used to hold readable error description from scale.
        /// </summary>
        public string ErrorText { get; set; }
        /// <summary>
        /// Flag indicating is weight read successfully from scale.
        /// </summary>
        public bool Successful { get; set; }
        /// <summary>
        /// Property used to hold weight read from the scale.
        /// </summary>
        public int Weight { get; set; }
        /// <summary>
        /// Property used to hold the sales price read from the scale.
        /// </summary>
        public decimal SalesPrice { get; set; }

        /// <summary>
        /// Looks only at Weight and SalesPrice, not Successful, so a successful read of zero weight
        /// and zero price still counts as empty.
        /// </summary>
        public bool IsEmpty => Weight == 0 && SalesPrice == 0;

        public WeightInfo()
        {
            Clear();
        }

        /// <summary>
        /// Leaves ErrorText null and OPOSError zero, unlike the default constructor, which sets
        /// ErrorText to an empty string.
        /// </summary>
        public WeightInfo(int weight, decimal salesPrice, bool successful)
        {
            Weight = weight;
            SalesPrice = salesPrice;
            Successful = successful;
        }

        public WeightInfo(int weight, decimal salesPrice, bool successful, string errorText, int oposError)
            : this(weight, salesPrice, successful)
        {
            ErrorText = errorText;
            OPOSError = oposError;
        }

        /// <summary>
        /// Resets everything except OPOSError, which keeps its previous value.
        /// </summary>
        public void Clear()
        {
            Weight = 0;
            SalesPrice = 0;
            Successful = false;
            ErrorText = "";
        }

        public WeightInfo Clone()
        {
            // Goes through the five-argument constructor, so all five values, including the error
            // code, carry over.
            return new WeightInfo(Weight, SalesPrice, Successful, ErrorText, OPOSError);
        }
    }
}
