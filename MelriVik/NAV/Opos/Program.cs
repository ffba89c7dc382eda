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
            // The devices' services take their first calls (each device's configuration, read by the data contract
            // serializer) on several threads at once, and Mono's configuration adds a section's group to its cache
            // unguarded the first time the section is read: the serializer's section is read once before they open.
            System.Configuration.ConfigurationManager.GetSection("system.runtime.serialization/dataContractSerializer");
            Application.Run(new SoltaLiaHost());
        }
    }
}
