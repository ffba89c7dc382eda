/*
 * Wraps a single state string in its own object.
 */
namespace MelveDex.Plugin.LorsaDex.PAX.Responses
{
    class State
    {
        public string state { get; set; }
    }
}
