/*
 * Names the three EBT kinds that RequestHandler.EBTPurchaseAsync maps to API options.
 */
namespace MelveDex.Plugin.Shift4.Standard
{
    public class EBTValues
    {
        public const string EBTFOOD = "FOOD";
        public const string EBTWITHDRAWAL = "WITHDRAWAL";
        public const string EBTCASH = "CASH";
    }
}
