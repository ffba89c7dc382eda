namespace MelveDex.Plugin.NetworkInternational.Communication.Model
{
    /// <summary>
    /// The status NGPAS reports for the current transaction. Newtonsoft.Json matches the JSON keys
    /// (displayText, complete, ...) to these names without regard to case.
    /// </summary>
    public class NIBaseResponse
    {
        public string DisplayText { get; set; }
        public bool Complete { get; set; }
        public bool InProgress { get; set; }
        /// <summary>
        /// The value NGPAS waits for, e.g. signature or confirmtxn; null when it waits for nothing.
        /// </summary>
        public string Parameter { get; set; }
        public string SourceId { get; set; }
    }
}
