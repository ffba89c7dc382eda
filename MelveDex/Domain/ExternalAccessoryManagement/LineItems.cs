using System.Collections.Generic;

namespace MelveDex.Domain.ExternalAccessoryManagement
{
    /// <summary>The kind of an offer on a line item, as the POS numbers them.</summary>
    public enum OfferType
    {
    }

    /// <summary>An offer on a line item that a customer display shows.</summary>
    public class Offer
    {
        public int ID { get; set; }
        public string SKU { get; set; }
        public string Description { get; set; }
        public string FontColor { get; set; }
        public decimal OfferAmount { get; set; }
        public OfferType OfferType { get; set; }
    }

    /// <summary>A line of the sale that a customer display shows.</summary>
    public class LineItem
    {
        public int ID { get; set; }
        public int Quantity { get; set; }
        public int TaxIndex { get; set; }
        public string SKU { get; set; }
        public string UPC { get; set; }
        public string Description { get; set; }
        public string FontColor { get; set; }
        public decimal UnitPrice { get; set; }
        public decimal ExtendedPrice { get; set; }
        public List<Offer> Offer { get; set; }
    }

    public class AddLineItemRequest
    {
        public List<LineItem> LineItems { get; set; }
        public decimal RunningSubTotal { get; set; }
        public decimal RunningTaxAmount { get; set; }
        public decimal RunningTransAmount { get; set; }
    }
}
