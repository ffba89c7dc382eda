/*
 * Two-row line display test double that keeps each row's text in a public field, so tests can read
 * back what was shown.
 */
using MelriVik.NAV.Opos;

namespace MelriVik.NAV.HWST
{
    public class MockLineDisplay : MockDevice, IDisplay
    {
        public int CharacterSet { get; set; }

        public string CharacterSetList { get; }

        public string displayedTextLine1 = "";
        public string displayedTextLine2 = "";

        public bool ClearText()
        {
            displayedTextLine1 = "";
            displayedTextLine2 = "";
            return true;
        }

        /// <summary>
        /// Example: a 45-character text fills row 1 with characters 0-19 and row 2 with characters
        /// 20-39, and the last five are dropped. A null text throws at PadRight.
        /// </summary>
        public bool DisplayText(string text, int attribute)
        {
            // Characters 0 to 19 go to row 1 and 20 to 39 go to row 2, anything after is dropped,
            // and shorter text is padded with spaces.
            text = text.PadRight(40);
            displayedTextLine1 = text.Substring(0, 20);
            displayedTextLine2 = text.Substring(20, 20);
            return true;
        }

        /// <summary>
        /// The column offset is cut from a 20-space string, so column must be 0-20 or Substring
        /// throws. The text is appended without truncation, so a row can grow past 20 characters.
        /// Any row other than 1 or 2 returns false and leaves both rows unchanged.
        /// </summary>
        public bool DisplayTextAt(int row, int column, string text, int attribute)
        {
            if (row == 1)
                displayedTextLine1 = "                    ".Substring(0, column) + text;
            else if (row == 2)
                displayedTextLine2 = "                    ".Substring(0, column) + text;
            else
                return false;
            return true;
        }
    }

}
