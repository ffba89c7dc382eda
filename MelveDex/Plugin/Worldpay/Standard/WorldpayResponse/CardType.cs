/*
 * Translates the terminal's three-digit card type ids into display names and into debit or credit
 * tender types. Any id that is not listed, null included, falls through to "Unknown" or
 * TenderType.Unknown.
 */
using MelveDex.Domain.EFT;

namespace MelveDex.Plugin.Worldpay.Standard.WorldpayResponse
{
    static class CardType
    {
        #region Constants
        private const string VisaDebit = "Visa Debit";
        private const string UKElectron = "UK Electron";
        private const string VISAPurchasing = "VISA";
        private const string VISA = "VISA";
        private const string MasterCard = "Mastercard";
        private const string UKMaestro = "UK Maestro ";
        private const string JCB = "JCB";
        private const string Maestro = "Maestro";
        private const string VISAatm = "VISA ATM";
        private const string Amex = "Amex";
        private const string Dankort = "Dankort";
        private const string Discover = "Discover";
        #endregion

        #region Public methods

        /// <summary>
        /// Matching is on the exact string, so "1" or " 001" are not recognised. Ids "003" and
        /// "004" both return "VISA", and gaps such as "007" or "011" return "Unknown".
        /// </summary>
        public static string GetCardType(string cardTypeId)
        {
            switch (cardTypeId)
            {
                case "001":
                    return VisaDebit;

                case "002":
                    return UKElectron;

                case "003":
                    return VISAPurchasing;

                case "004":
                    return VISA;

                case "005":
                    return MasterCard;

                case "006":
                    return UKMaestro;

                case "008":
                    return JCB;

                case "009":
                    return Maestro;

                case "010":
                    return VISAatm;

                case "012":
                    return Amex;

                case "019":
                    return Dankort;

                case "020":
                    return Discover;

                default:
                    return "Unknown";
            }
        }

        /// <summary>
        /// "012" has a name in GetCardType but appears in neither list here, so it yields
        /// TenderType.Unknown, as null does.
        /// </summary>
        public static TenderType GetCardTenderType(string cardTypeId)
        {
            // Example: "009" (Maestro) matches this first check and gives Debit, while "005"
            // (Mastercard) fails it and reaches the Credit check.
            if (cardTypeId == "001" || cardTypeId == "002" || cardTypeId == "003" || cardTypeId == "006" || cardTypeId == "009" || cardTypeId == "010" || cardTypeId == "019")
            {
                return TenderType.Debit;
            }
            else if (cardTypeId == "004" || cardTypeId == "005" || cardTypeId == "008" || cardTypeId == "019" || cardTypeId == "020")
            {
                return TenderType.Credit;
            }
            return TenderType.Unknown;
        }
        #endregion
    }
}
