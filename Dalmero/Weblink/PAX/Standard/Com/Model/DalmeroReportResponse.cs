using System.Collections.Generic;

namespace Dalmero.Weblink.PAX.Standard.Com.Model
{
    /// <summary>The terminal's reply to a report request: its type and the lines of its receipt.</summary>
    internal class DalmeroReportResponse
    {
        public string ReportType { get; set; }
        public List<string> Receipt { get; set; }
    }
}
