// Stand-in for the OPOS Line Display control object (OposLineDisplay_CCO, a COM device these machines lack), a display
// of 2 rows of 20 columns. Its output file always holds what the display shows.
using System;
using System.Linq;

namespace OposLineDisplay_CCO
{
    public class OPOSLineDisplay : OposStandIn.OposControl
    {
        private readonly char[][] _screen = Enumerable.Range(0, 2).Select(_ => new string(' ', 20).ToCharArray()).ToArray();
        private int _row, _column;

        public OPOSLineDisplay() : base(true) { }

        public int DeviceRows => _screen.Length;
        public int DeviceColumns => _screen[0].Length;
        public int CharacterSet { get; set; } = 998;
        public string CharacterSetList => "998";

        public int ClearText()
        {
            if (NotEnabled()) return ResultCode;
            foreach (char[] row in _screen) for (int i = 0; i < row.Length; i++) row[i] = ' ';
            _row = _column = 0;
            Refresh();
            return ResultCode;
        }

        /// <summary>Writes at the cursor, on to the next row at the end of one; what does not fit is dropped.</summary>
        public int DisplayText(string data, int attribute)
        {
            if (NotEnabled()) return ResultCode;
            foreach (char c in data)
            {
                if (_column == DeviceColumns) { _row++; _column = 0; }
                if (_row >= DeviceRows) break;
                _screen[_row][_column++] = c;
            }
            Refresh();
            return ResultCode;
        }

        public int DisplayTextAt(int row, int column, string data, int attribute)
        {
            if (NotEnabled()) return ResultCode;
            if (Fails(row < 0 || row >= DeviceRows || column < 0 || column >= DeviceColumns, OPOS_E_ILLEGAL)) return ResultCode;
            _row = row;
            _column = column;
            return DisplayText(data, attribute);
        }

        private void Refresh() => Show(string.Join(Environment.NewLine, _screen.Select(r => new string(r))) + Environment.NewLine);
    }
}
