/*
 * Single-digit string codes for the channel of a card-not-present sale.
 */
namespace MelveDex.Plugin.LanleNia.Standard
{
    class CardNotPresent
    {
        public const string NoCardPresent = "0";
        public const string PhoneOrder = "1";
        public const string MailOrder = "2";
        public const string ECommerce = "3";
    }
}
