namespace MelveDex.Plugin.NetworkInternational.Communication.Model
{
    /// <summary>
    /// A receipt line from NGPAS: centred text and/or left and right text, with a style such as
    /// "bold-text large-text".
    /// </summary>
    public class NIReceiptLine
    {
        public string Style { get; set; }
        public string Text { get; set; }
        public string TextLeft { get; set; }
        public string TextRight { get; set; }
    }
}
