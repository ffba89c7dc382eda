/*
 * Holds fixed display strings for account types; CreditCard's value contains a space.
 */
namespace MelveDex.Plugin.Moneris.Standard.Constants
{
    public class AccountType
    {
        public const string Default_ = "Default";
        public const string Chequing = "Chequing";
        public const string Savings = "Savings";
        public const string CreditCard = "Credit Card";
        public const string Unknown = "Unknown";
    }
}
