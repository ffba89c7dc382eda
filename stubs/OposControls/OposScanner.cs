// Stand-in for the OPOS Scanner control object (OposScanner_CCO, a COM device these machines lack). A line in its
// input file is a scanned label, optionally with its OPOS symbology first ("104:5701234567892"); without one the
// symbology follows from the label (8 digits EAN-8, 12 UPC-A, 13 EAN-13, else Code 128).
namespace OposScanner_CCO
{
    public class OPOSScanner : OposStandIn.OposInputControl
    {
        public const int SCAN_SDT_UPCA = 101, SCAN_SDT_EAN8 = 103, SCAN_SDT_EAN13 = 104, SCAN_SDT_Code128 = 110;

        public OPOSScanner() : base(true) { }

        public event System.Action<int> DataEvent;

        public bool DecodeData { get; set; }
        public string ScanData { get; private set; } = "";
        public string ScanDataLabel { get; private set; } = "";
        public int ScanDataType { get; private set; }

        public int ClearInputProperties()
        {
            ScanData = ScanDataLabel = "";
            ScanDataType = 0;
            return ResultCode = OPOS_SUCCESS;
        }

        protected override void RaiseData(string line)
        {
            string label = line;
            int separator = line.IndexOf(':');
            if (separator > 0 && int.TryParse(line.Substring(0, separator), out int type))
                label = line.Substring(separator + 1);
            else
                type = TypeOf(label);
            ScanData = label;
            ScanDataLabel = DecodeData ? label : "";
            ScanDataType = DecodeData ? type : 0;
            Write("scanned " + label + " (" + type + ")");
            DataEvent?.Invoke(0);
        }

        private static int TypeOf(string label)
        {
            bool digits = label.Length > 0 && label.TrimStart('0', '1', '2', '3', '4', '5', '6', '7', '8', '9').Length == 0;
            if (digits && label.Length == 8) return SCAN_SDT_EAN8;
            if (digits && label.Length == 12) return SCAN_SDT_UPCA;
            if (digits && label.Length == 13) return SCAN_SDT_EAN13;
            return SCAN_SDT_Code128;
        }
    }
}
