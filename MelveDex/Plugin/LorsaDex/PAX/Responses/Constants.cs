/*
 * Defines one string constant, PENDING, whose value is "Pending".
 */
namespace MelveDex.Plugin.LorsaDex.PAX.Responses
{
    static class Constants
    {
        public const string PENDING = "Pending";
    }
}
