/*
 * Holds the command name that every transaction start here uses.
 */
namespace MelveDex.Plugin.Transbank.Standard
{
    internal static class Commands
    {
        internal static string Sale = "Venta";
    }
}
