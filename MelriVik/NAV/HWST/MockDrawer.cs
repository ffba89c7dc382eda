/*
 * Cash drawer test double whose open state is the single DrawerOpened flag. OpenDrawer sets it,
 * WaitForDrawerClose clears it after a fixed pause, and IsDrawerOpen reads it back.
 */
using System;
using System.Threading;

using MelriVik.NAV.Opos;

namespace MelriVik.NAV.HWST
{
    public class MockDrawer : MockDevice, IDrawer
    {		
        public string DrawerOpenText { get; set; } = "Drawer Open";

        public int BeepTimeout { get; set; }

        public int BeepFrequency { get; set; }

        public int BeepDuration { get; set; }

        public int BeepDelay { get; set; }

        public DrawerStatusEnum DrawerStatus { get; set; }

        public bool DrawerOpened { get; set; }

        public DrawerAlertType DrawerAlertType { get; set; }
		
		
        /// <summary>
        /// Open Cash Drawer
        /// </summary>
        public bool OpenDrawer()
        {
            DrawerOpened = true;
            return true;
        }

        /// <summary>
        /// Wait For Drawer Close
        /// </summary>
        public bool WaitForDrawerClose()
        {
            // Blocks the calling thread for 1000 ms even if the drawer was never opened, then
            // clears DrawerOpened. DrawerStatus is not changed.
            Thread.Sleep(1000);
            DrawerOpened = false;
            return true;
        }

        public bool IsDrawerOpen()
        {
            return DrawerOpened;
        }
        public event EventHandler<DrawerEventArgs> OnStatusUpdateEvent;
    }
}
