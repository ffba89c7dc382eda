/*
 * Single-digit string codes for tender kinds; the numbering jumps from 2 to 7.
 */
namespace MelveDex.Plugin.LanleNia.Standard
{
    class TenderTypes
    {
        public const string AllCards = "0";
        public const string Debit = "1";
        public const string Credit = "2";
        public const string Cash = "7";
    }
}
