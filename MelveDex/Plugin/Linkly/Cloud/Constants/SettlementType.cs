namespace MelveDex.Plugin.Linkly.Cloud.Constants
{
    /// <summary>
    /// Settlement type constants
    /// </summary>
    public class SettlementType
    {
        /// <summary>
        /// Pre-settlement
        /// </summary>
        public const string PreSettlement = "P";
        /// <summary>
        /// Full settlement
        /// </summary>
        public const string FullSettlement = "S";
    }
}
