namespace MelriVik.NAV.Opos.CommonObjects
{
    /// <summary>
    /// A line that is waiting in the print buffer of the Windows printer, with the design that places its parts.
    /// </summary>
    public class PrintBufferLine
    {
        public int LineWidth { get; set; }
        public string Text { get; set; }
        public string Design { get; set; }
        public FontType FontType { get; set; }
        public bool Printed { get; set; }
    }
}
