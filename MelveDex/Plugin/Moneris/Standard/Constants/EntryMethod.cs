/*
 * Entry method codes that RequestConstructor writes into a transaction request's EntryMethod
 * field.
 */
namespace MelveDex.Plugin.Moneris.Standard.Constants
{
    public class EntryMethod
    {
        public const string SwipedInserted = "";
        public const string ManualEntered = "M";
        public const string CashbackAllowed = "B";
    }
}
