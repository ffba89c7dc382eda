/*
 * Offer kinds numbered 0 to 3; merchant coupon is the default.
 */
namespace MelriVik.NAV.Opos.Objects
{
    public enum OfferType
    {
        MERCHANT_COUPON = 0,
        LOYALTY_CARD = 1,
        MANUFACTURER_COUPON = 2,
        OTHER_COUPON = 3
    }
}
