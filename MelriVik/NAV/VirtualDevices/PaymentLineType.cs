namespace MelriVik.NAV.VirtualDevices
{
    /// <summary>
    /// The codes of the fiscal printer's predefined payment lines, as the POS sends them in a
    /// payment's description.
    /// </summary>
    public static class PaymentLineType
    {
        public const string Cash = "Cash";
        public const string Cards = "Cards";
        public const string Check = "Check";
        public const string Coupons = "Coupons";
        public const string Currency = "Currency";
        public const string CustomerAccount = "CustomerAccount";
        public const string GiftCard = "GiftCard";
        public const string MemberCardPayment = "MemberCardPayment";
        public const string SpecialOrderDeposit = "SpecialOrderDeposit";
        public const string Voucher = "Voucher";
    }
}
