using System.Drawing;

namespace MelriVik.NAV.Opos.CommonObjects
{
    /// <summary>
    /// A part of a print buffer line as it is drawn: its text, where it goes and how. A struct, so that a part is
    /// filled in field by field.
    /// </summary>
    public struct PrintLinePart
    {
        public string Text;
        public RectangleF DesignRect;
        public Font Font;
        public StringFormat StrFormat;
        public FontType FontType;
    }
}
