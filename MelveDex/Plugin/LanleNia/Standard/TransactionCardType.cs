/*
 * Two-digit card type codes as strings. ResponseHandler matches the value of field 300 against
 * them to pick an issuer name and a tender type.
 */
namespace MelveDex.Plugin.LanleNia.Standard
{
    class TransactionCardType
    {
        /// <summary>
        /// Matching compares whole strings, so a value of "1" would not match Visa's "01".
        /// </summary>
        public const string Debit = "00";
        public const string Visa = "01";
        public const string MasterCard = "02";
        public const string Amex = "03";
        public const string DinersClub = "04";
        public const string DiscoverCard = "05";
        public const string JCB = "06";
        public const string UnionPayCard = "07";
        public const string OtherCreditCard = "08";
        public const string GiftCard = "09";
        public const string Cash = "10";
        public const string EBTFoodStamp = "11";
        public const string EBTCashBenefit = "12";
    }
}
