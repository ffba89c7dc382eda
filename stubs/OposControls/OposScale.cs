// Stand-in for the OPOS Scale control object (OposScale_CCO, a COM device these machines lack). The last line of its
// input file is the weight on the scale, in kilograms ("1.250"); ReadWeight waits for one up to its timeout.
using System.Globalization;

namespace OposScale_CCO
{
    public class OPOSScale : OposStandIn.OposInputControl
    {
        public const int SCAL_WU_KILOGRAM = 2;
        private int? _weight;

        public OPOSScale() : base(true) { }

        public event System.Action<int> DataEvent;

        public bool CapDisplay => true;
        public bool CapDisplayText => true;
        public bool CapPriceCalculating => true;
        public bool CapStatusUpdate => false;
        public bool CapTareWeight => true;
        public bool CapZeroScale => true;
        public int MaxDisplayTextChars => 20;
        /// <summary>Weights are in thousandths of the weight unit.</summary>
        public int MaximumWeight => 15000;
        public int WeightUnit => SCAL_WU_KILOGRAM;
        public int TareWeight { get; set; }
        public decimal UnitPrice { get; set; }
        public decimal SalesPrice { get; private set; }
        public bool ZeroValid { get; set; }

        public int DisplayText(string data)
        {
            if (NotEnabled()) return ResultCode;
            Write("display " + data);
            return ResultCode;
        }

        /// <summary>The weight less the tare, in thousandths of a kilogram; the sales price when a unit price is set.</summary>
        public int ReadWeight(out int weightData, int timeout)
        {
            weightData = 0;
            if (NotEnabled()) return ResultCode;
            if (!WaitFor(() => _weight.HasValue && (_weight > 0 || ZeroValid), timeout)) return ResultCode = OPOS_E_TIMEOUT;
            weightData = _weight.Value - TareWeight;
            SalesPrice = UnitPrice * weightData / 1000m;
            Write("weight " + weightData);
            return ResultCode = OPOS_SUCCESS;
        }

        public int ZeroScale()
        {
            if (NotEnabled()) return ResultCode;
            _weight = 0;
            return ResultCode;
        }

        protected override void OnInput(string line)
        {
            if (decimal.TryParse(line, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal kilograms))
                _weight = (int)(kilograms * 1000m);
            base.OnInput(line);
        }

        protected override void RaiseData(string line) => DataEvent?.Invoke(0);
    }
}
