namespace MelveDex.Plugin.Ixdara.UK.Standard.Communication.Constants
{
    /// <summary>
    /// The report XML that follows "XML=" in a report status message; the lines are separated by ';'.
    /// </summary>
    public class UKReportData
    {
        public string ReportData { get; set; }
    }
}
