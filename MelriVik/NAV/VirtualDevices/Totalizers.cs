using System.Collections.Generic;

namespace MelriVik.NAV.VirtualDevices
{
    /// <summary>
    /// One set of the fiscal printer's totals (a receipt, a day or the grand total). Prices include
    /// VAT; net and not paid follow from the other totals.
    /// </summary>
    public class Totalizers
    {
        public decimal Gross { get; set; }
        public decimal ItemVoid { get; set; }
        public decimal Discount { get; set; }
        public decimal DiscountVoid { get; set; }
        public decimal Surcharge { get; set; }
        public decimal SurchargeVoid { get; set; }
        public decimal SubtotalDiscount { get; set; }
        public decimal SubtotalDiscountVoid { get; set; }
        public decimal SubtotalSurcharges { get; set; }
        public decimal SubtotalSurchargesVoid { get; set; }
        public decimal Refund { get; set; }
        public decimal RefundVoid { get; set; }
        public decimal Paid { get; set; }
        public decimal Vat { get; set; }

        /// <summary>
        /// The VAT and the price (VAT included) of each VAT category.
        /// </summary>
        public Dictionary<int, decimal> VatCategory { get; } = new Dictionary<int, decimal>();
        public Dictionary<int, decimal> VatCategoryPrice { get; } = new Dictionary<int, decimal>();

        public decimal Item { get { return Gross; } }

        public decimal Net
        {
            get
            {
                return Gross - ItemVoid - Discount + DiscountVoid + Surcharge - SurchargeVoid - SubtotalDiscount + SubtotalDiscountVoid
                    + SubtotalSurcharges - SubtotalSurchargesVoid - Refund + RefundVoid;
            }
        }

        public decimal NotPaid { get { return Net - Paid; } }

        /// <summary>
        /// Adds a price to its VAT category and the VAT it holds, at the rate in the VAT table.
        /// </summary>
        public void SetVatAmount(int vatInfo, decimal amount, Dictionary<int, decimal> vatTable)
        {
            decimal rate = vatTable.ContainsKey(vatInfo) ? vatTable[vatInfo] : 0;
            decimal vat = amount * rate / (1 + rate);
            Add(VatCategoryPrice, vatInfo, amount);
            Add(VatCategory, vatInfo, vat);
            Vat += vat;
        }

        /// <summary>
        /// Adds another set of totals to this one, as a receipt's to the day's.
        /// </summary>
        public void AddTotalizers(Totalizers other)
        {
            Gross += other.Gross;
            ItemVoid += other.ItemVoid;
            Discount += other.Discount;
            DiscountVoid += other.DiscountVoid;
            Surcharge += other.Surcharge;
            SurchargeVoid += other.SurchargeVoid;
            SubtotalDiscount += other.SubtotalDiscount;
            SubtotalDiscountVoid += other.SubtotalDiscountVoid;
            SubtotalSurcharges += other.SubtotalSurcharges;
            SubtotalSurchargesVoid += other.SubtotalSurchargesVoid;
            Refund += other.Refund;
            RefundVoid += other.RefundVoid;
            Paid += other.Paid;
            Vat += other.Vat;
            foreach (KeyValuePair<int, decimal> pair in other.VatCategory)
                Add(VatCategory, pair.Key, pair.Value);
            foreach (KeyValuePair<int, decimal> pair in other.VatCategoryPrice)
                Add(VatCategoryPrice, pair.Key, pair.Value);
        }

        private static void Add(Dictionary<int, decimal> totals, int key, decimal amount)
        {
            totals[key] = (totals.ContainsKey(key) ? totals[key] : 0) + amount;
        }
    }
}
