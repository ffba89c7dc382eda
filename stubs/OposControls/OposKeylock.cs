// Stand-in for the OPOS Keylock control object (OposKeylock_CCO, a COM device these machines lack). A line in its
// input file turns the key: a position number (1 lock, 2 normal, 3 supervisor) or, for an electronic key, the key value.
namespace OposKeylock_CCO
{
    public class OPOSKeylock : OposStandIn.OposControl
    {
        public const int LOCK_KP_ANY = 0, LOCK_KP_ELECTRONIC = 0, LOCK_KP_LOCK = 1, LOCK_KP_NORM = 2, LOCK_KP_SUPR = 3;

        public OPOSKeylock() : base(false) { }

        public event System.Action<int> StatusUpdateEvent;

        public int KeyPosition { get; private set; } = LOCK_KP_NORM;
        public int CapKeylockType => 1;
        public string ElectronicKeyValue { get; private set; } = "";

        public int WaitForKeylockChange(int keyPosition, int timeout)
        {
            if (NotEnabled()) return ResultCode;
            int start = KeyPosition;
            string startKey = ElectronicKeyValue;
            bool changed = WaitFor(() => keyPosition == LOCK_KP_ANY ? KeyPosition != start || ElectronicKeyValue != startKey : KeyPosition == keyPosition, timeout);
            return ResultCode = changed ? OPOS_SUCCESS : OPOS_E_TIMEOUT;
        }

        protected override void OnInput(string line)
        {
            if (int.TryParse(line, out int position) && position >= LOCK_KP_LOCK && position <= LOCK_KP_SUPR)
                KeyPosition = position;
            else
            {
                KeyPosition = LOCK_KP_ELECTRONIC;
                ElectronicKeyValue = line;
            }
            Write("key position " + KeyPosition + (KeyPosition == LOCK_KP_ELECTRONIC ? " " + line : ""));
            if (DeviceEnabled && !FreezeEvents)
                StatusUpdateEvent?.Invoke(KeyPosition);
        }
    }
}
