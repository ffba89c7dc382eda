// Stand-in for the OPOS Cash Drawer control object (OposCashDrawer_CCO, a COM device these machines lack).
// OpenDrawer opens it; a line "close" in its input file closes it again, as a person closing the drawer.
namespace OposCashDrawer_CCO
{
    public class OPOSCashDrawer : OposStandIn.OposControl
    {
        public const int CASH_SUE_DRAWERCLOSED = 0, CASH_SUE_DRAWEROPEN = 1;

        public OPOSCashDrawer() : base(true) { }

        public event System.Action<int> StatusUpdateEvent;

        public bool DrawerOpened { get; private set; }

        public int OpenDrawer()
        {
            if (NotEnabled()) return ResultCode;
            DrawerOpened = true;
            Write("drawer opened");
            StatusUpdateEvent?.Invoke(CASH_SUE_DRAWEROPEN);
            return ResultCode;
        }

        /// <summary>Waits until the drawer is closed; the beep after the timeout is written to the output file.</summary>
        public int WaitForDrawerClose(int beepTimeout, int beepFrequency, int beepDuration, int beepDelay)
        {
            if (NotEnabled()) return ResultCode;
            if (!WaitFor(() => !DrawerOpened, beepTimeout))
            {
                Write("beep " + beepFrequency + " Hz, " + beepDuration + " ms every " + beepDelay + " ms");
                WaitFor(() => !DrawerOpened, -1);
            }
            return ResultCode;
        }

        protected override void OnInput(string line)
        {
            if (line.ToLowerInvariant() != "close" || !DrawerOpened) return;
            DrawerOpened = false;
            Write("drawer closed");
            StatusUpdateEvent?.Invoke(CASH_SUE_DRAWERCLOSED);
        }
    }
}
