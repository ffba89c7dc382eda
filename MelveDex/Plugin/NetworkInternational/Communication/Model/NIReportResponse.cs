using System.Collections.Generic;

namespace MelveDex.Plugin.NetworkInternational.Communication.Model
{
    /// <summary>
    /// An X or Z report from NGPAS.
    /// </summary>
    public class NIReportResponse
    {
        /// <summary>
        /// "X" or "Z".
        /// </summary>
        public string Type { get; set; }
        public List<NIReceiptLine> Receipt { get; set; }
    }
}
