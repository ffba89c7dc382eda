using System;
using System.Windows.Forms;

namespace MelriVik.NAV.Opos
{
    static class Program
    {
        /// <summary>
        /// Shows the virtual devices window, which serves its devices while it is open.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            // The services dispatch their calls to the window's thread through this context.
            System.Threading.SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            Application.Run(new SoltaLiaHost());
        }
    }
}
