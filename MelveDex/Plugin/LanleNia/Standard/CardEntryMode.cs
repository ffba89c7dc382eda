/*
 * Single-digit string codes naming how a card was read, from swipe, chip or tap to manual entry.
 */
namespace MelveDex.Plugin.LanleNia.Standard
{
    class CardEntryMode
    {
        /// <summary>
        /// These are static readonly fields rather than constants, so they cannot be used as switch
        /// case labels.
        /// </summary>
        public static readonly string MagneticStrype = "0";
        public static readonly string InsertChip = "1";
        public static readonly string TapContactless = "2";
        public static readonly string ManualEntry = "3";
        public static readonly string ChipFallbackToSwipe = "4";
        public static readonly string ChipFallbackToManual = "5";
        public static readonly string CardNotPresentManual = "6";
    }
}
