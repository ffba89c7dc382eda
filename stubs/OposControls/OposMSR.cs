// Stand-in for the OPOS MSR control object (OposMSR_CCO, a COM device these machines lack). A line in its input file
// is a swiped card: its tracks separated by '|', e.g. "%B4111111111111111^DOE/JOHN^2912101?|;4111111111111111=2912101?".
using System.Collections.Generic;

namespace OposMSR_CCO
{
    public class OPOSMSR : OposStandIn.OposInputControl
    {
        private readonly Dictionary<string, string> _cardProperties = new Dictionary<string, string>();

        public OPOSMSR() : base(true) { }

        public event System.Action<int> DataEvent;

        /// <summary>MSR_TR_1 (1), MSR_TR_2 (2), MSR_TR_3 (4) and MSR_TR_4 (8), added up.</summary>
        public int TracksToRead { get; set; } = 7;
        public string Track1Data { get; private set; } = "";
        public string Track2Data { get; private set; } = "";
        public string Track3Data { get; private set; } = "";
        public string Track4Data { get; private set; } = "";

        public int ClearInputProperties()
        {
            Track1Data = Track2Data = Track3Data = Track4Data = "";
            _cardProperties.Clear();
            return ResultCode = OPOS_SUCCESS;
        }

        public int RetrieveCardProperty(string name, out string value)
        {
            if (!_cardProperties.TryGetValue(name, out value))
            {
                value = "";
                return ResultCode = OPOS_E_ILLEGAL;
            }
            return ResultCode = OPOS_SUCCESS;
        }

        protected override void RaiseData(string line)
        {
            string[] tracks = line.Split('|');
            string Track(int i) => tracks.Length > i && (TracksToRead & (1 << i)) != 0 ? tracks[i] : "";
            Track1Data = Track(0);
            Track2Data = Track(1);
            Track3Data = Track(2);
            Track4Data = Track(3);
            ReadCardProperties();
            Write("swiped " + line);
            // The status given here is always 0, whereas the OPOS MSR reports the lengths of the
            // track data in the bytes of its DataEvent status.
            DataEvent?.Invoke(0);
        }

        /// <summary>The account, name and expiry of an ISO 7813 card: track 1 "%B PAN ^ SURNAME/FIRST ^ YYMM SSS", track 2 "; PAN = YYMM SSS".</summary>
        private void ReadCardProperties()
        {
            _cardProperties.Clear();
            string[] track1 = Track1Data.Trim('%', '?').Split('^');
            if (track1.Length >= 3 && track1[0].StartsWith("B"))
            {
                _cardProperties["AccountNumber"] = track1[0].Substring(1);
                string[] name = track1[1].Split('/');
                _cardProperties["Surname"] = name[0].Trim();
                _cardProperties["FirstName"] = name.Length > 1 ? name[1].Trim() : "";
                AddExpiry(track1[2]);
                return;
            }
            string[] track2 = Track2Data.Trim(';', '?').Split('=');
            if (track2.Length == 2)
            {
                _cardProperties["AccountNumber"] = track2[0];
                AddExpiry(track2[1]);
            }
        }

        private void AddExpiry(string data)
        {
            if (data.Length >= 4) _cardProperties["ExpirationDate"] = data.Substring(0, 4);
            if (data.Length >= 7) _cardProperties["ServiceCode"] = data.Substring(4, 3);
        }
    }
}
