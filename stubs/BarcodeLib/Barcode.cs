// Stand-in for BarcodeLib (not served by NuGet), with the members the Windows printer (023) calls: it encodes EAN-13,
// UPC-A, UPC-E, Code 39 and Code 128 (code set B) into modules and draws them.
using System;
using System.Drawing;
using System.Linq;
using System.Text;

namespace BarcodeLib
{
    /// <summary>
    /// Only five encodings plus UNSPECIFIED, far fewer than the TYPE enum of BarcodeLib.
    /// </summary>
    public enum TYPE { UNSPECIFIED, EAN13, CODE39, CODE128, UPCA, UPCE }

    public class Barcode
    {
        private static readonly string[] Left = { "0001101", "0011001", "0010011", "0111101", "0100011", "0110001", "0101111", "0111011", "0110111", "0001011" };
        private static readonly string[] EanFirstDigitParity = { "LLLLLL", "LLGLGG", "LLGGLG", "LLGGGL", "LGLLGG", "LGGLLG", "LGGGLL", "LGLGLG", "LGLGGL", "LGGLGL" };
        private static readonly string[] UpcEParity = { "GGGLLL", "GGLGLL", "GGLLGL", "GGLLLG", "GLGGLL", "GLLGGL", "GLLLGG", "GLGLGL", "GLGLLG", "GLLGLG" };
        private const string Code39Characters = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ-. $/+%*";
        private static readonly string[] Code39 =
        {
            "000110100", "100100001", "001100001", "101100000", "000110001", "100110000", "001110000", "000100101", "100100100", "001100100",
            "100001001", "001001001", "101001000", "000011001", "100011000", "001011000", "000001101", "100001100", "001001100", "000011100",
            "100000011", "001000011", "101000010", "000010011", "100010010", "001010010", "000000111", "100000110", "001000110", "000010110",
            "110000001", "011000001", "111000000", "010010001", "110010000", "011010000", "010000101", "110000100", "011000100", "010101000",
            "010100010", "010001010", "000101010", "010010100"
        };
        private static readonly string[] Code128 =
        {
            "212222", "222122", "222221", "121223", "121322", "131222", "122213", "122312", "132212", "221213", "221312", "231212",
            "112232", "122132", "122231", "113222", "123122", "123221", "223211", "221132", "221231", "213212", "223112", "312131",
            "311222", "321122", "321221", "312212", "322112", "322211", "212123", "212321", "232121", "111323", "131123", "131321",
            "112313", "132113", "132311", "211313", "231113", "231311", "112133", "112331", "132131", "113123", "113321", "133121",
            "313121", "211331", "231131", "213113", "213311", "213131", "311123", "311321", "331121", "312113", "312311", "332111",
            "314111", "221411", "431111", "111224", "111422", "121124", "121421", "141122", "141221", "112214", "112412", "122114",
            "122411", "142112", "142211", "241211", "221114", "413111", "241112", "134111", "111242", "121142", "121241", "114212",
            "124112", "124211", "411212", "421112", "421211", "212141", "214121", "412121", "111143", "111341", "131141", "114113",
            "114311", "411113", "411311", "113141", "114131", "311141", "411131", "211412", "211214", "211232", "2331112"
        };
        private const int Code128StartB = 104, Code128Stop = 106;

        private readonly string _data;
        private readonly TYPE _type;

        public Barcode(string data, TYPE type)
        {
            _data = data;
            _type = type;
        }

        /// <summary>The height of the bars, in the units of the graphics it is drawn on.</summary>
        public float Height { get; set; }
        /// <summary>The width of one module, in the units of the graphics it is drawn on.</summary>
        public float BarWidth { get; set; }
        /// <summary>The modules of the barcode: '1' a bar, '0' a space.</summary>
        public string EncodedValue { get; private set; } = "";

        public void GenerateBarcode()
        {
            switch (_type)
            {
                case TYPE.EAN13: EncodedValue = Ean13(Digits(_data, 12, 13)); break;
                case TYPE.UPCA: EncodedValue = Ean13("0" + Digits(_data, 11, 12)); break;
                case TYPE.UPCE: EncodedValue = UpcE(Digits(_data, 6, 8)); break;
                case TYPE.CODE39: EncodedValue = EncodeCode39(_data.ToUpperInvariant()); break;
                case TYPE.CODE128: EncodedValue = EncodeCode128(_data); break;
                default: throw new ArgumentException("Unsupported barcode type " + _type);
            }
        }

        public void DrawBarcode(Graphics graphics, float x, float y)
        {
            for (int i = 0; i < EncodedValue.Length; i++)
                if (EncodedValue[i] == '1')
                    graphics.FillRectangle(Brushes.Black, x + i * BarWidth, y, BarWidth, Height);
        }

        private static string Digits(string data, int without, int with)
        {
            if (data.Any(c => c < '0' || c > '9') || data.Length < without || data.Length > with)
                throw new ArgumentException("A barcode of this type takes " + without + " to " + with + " digits: " + data);
            return data;
        }

        /// <summary>The check digit of a UPC/EAN number: its digits weighted 3 and 1 from the right.</summary>
        private static int CheckDigit(string digits) =>
            (10 - digits.Reverse().Select((c, i) => (c - '0') * (i % 2 == 0 ? 3 : 1)).Sum() % 10) % 10;

        private static string Right(int digit) => new string(Left[digit].Select(c => c == '0' ? '1' : '0').ToArray());
        private static string Even(int digit) => new string(Right(digit).Reverse().ToArray());

        private static string Ean13(string digits)
        {
            if (digits.Length == 12) digits += CheckDigit(digits);
            else if (digits[12] - '0' != CheckDigit(digits.Substring(0, 12))) throw new ArgumentException("Wrong check digit: " + digits);
            var modules = new StringBuilder("101");
            string parity = EanFirstDigitParity[digits[0] - '0'];
            for (int i = 1; i <= 6; i++)
                modules.Append(parity[i - 1] == 'L' ? Left[digits[i] - '0'] : Even(digits[i] - '0'));
            modules.Append("01010");
            for (int i = 7; i <= 12; i++)
                modules.Append(Right(digits[i] - '0'));
            return modules.Append("101").ToString();
        }

        /// <summary>UPC-E: six digits, optionally with the number system (0 or 1) before and the check digit after.</summary>
        private static string UpcE(string digits)
        {
            string body = digits.Length == 6 ? digits : digits.Substring(1, 6);
            int system = digits.Length == 6 ? 0 : digits[0] - '0';
            if (system > 1) throw new ArgumentException("UPC-E has number system 0 or 1: " + digits);
            int check = CheckDigit(system + ExpandUpcE(body));
            if (digits.Length == 8 && digits[7] - '0' != check) throw new ArgumentException("Wrong check digit: " + digits);
            var modules = new StringBuilder("101");
            string parity = UpcEParity[check];
            for (int i = 0; i < 6; i++)
                modules.Append((parity[i] == 'L') == (system == 0) ? Left[body[i] - '0'] : Even(body[i] - '0'));
            return modules.Append("010101").ToString();
        }

        /// <summary>The manufacturer and item numbers of UPC-A that a UPC-E body stands for.</summary>
        private static string ExpandUpcE(string e)
        {
            switch (e[5])
            {
                case '0': case '1': case '2': return e.Substring(0, 2) + e[5] + "0000" + e.Substring(2, 3);
                case '3': return e.Substring(0, 3) + "00000" + e.Substring(3, 2);
                case '4': return e.Substring(0, 4) + "00000" + e[4];
                default: return e.Substring(0, 5) + "0000" + e[5];
            }
        }

        /// <summary>Code 39 between its start and stop characters, with wide elements three modules wide.</summary>
        private static string EncodeCode39(string data)
        {
            var modules = new StringBuilder();
            foreach (char c in "*" + data + "*")
            {
                int index = Code39Characters.IndexOf(c);
                if (index < 0 || (c == '*' && modules.Length > 0 && modules.Length < 2)) throw new ArgumentException("Code 39 can't encode '" + c + "'");
                string widths = Code39[index];
                for (int i = 0; i < widths.Length; i++)
                    modules.Append(i % 2 == 0 ? '1' : '0', widths[i] == '1' ? 3 : 1);
                modules.Append('0');
            }
            return modules.ToString(0, modules.Length - 1);
        }

        /// <summary>Code 128, code set B, with its check symbol.</summary>
        private static string EncodeCode128(string data)
        {
            // Only code set B is used, so control characters are refused and runs of digits are
            // never packed as code set C. BarcodeLib's CODE128 instead switches between code sets
            // A, B and C as the data needs.
            if (data.Any(c => c < ' ' || c > 127)) throw new ArgumentException("Code 128 B can't encode " + data);
            var symbols = new[] { Code128StartB }.Concat(data.Select(c => c - ' ')).ToList();
            symbols.Add(symbols.Select((value, i) => value * Math.Max(i, 1)).Sum() % 103);
            symbols.Add(Code128Stop);
            var modules = new StringBuilder();
            foreach (int symbol in symbols)
                for (int i = 0; i < Code128[symbol].Length; i++)
                    modules.Append(i % 2 == 0 ? '1' : '0', Code128[symbol][i] - '0');
            return modules.ToString();
        }
    }
}
