using System;
using System.ServiceProcess;
using System.Security.Principal;
using System.Windows.Forms;
using System.Threading;

namespace MelriVik.NAV.HWST
{
    public class Program
    {
        public const string MUTEXTNAME = "LSHardwareStationSingletonMutext.Singleton";
        public const string debug = "-debug";

        static void Main(string[] args)
        {
            if (!IsAdministrator())
            {
                Console.WriteLine("HWST ERROR: You need to have administration privilege to run this app.");
                Console.Read();
                return;
            }

            if (IsServiceRunning())
            {
                MessageBox.Show("This current process is currently occupied", "Process occupied", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            Mutex m = null;
            if (CreateSingletonMutex(ref m))
            {
                try
                {
                    if (args == null || args.Length == 0)
                        RunAsService();
                    else if (args[0].ToLower() == debug)
                        RunAsConsoleApp();
                    else
                    {
                        MessageBox.Show("Invalid argument", "Invalid argument", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        Environment.Exit(1);
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, "Unexpected Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                finally { m?.ReleaseMutex(); }
            }
        }

        // Used when Main receives no args, which is how the application is started as a service.
        private static void RunAsService() => ServiceBase.Run(new ServiceBase[] { new HardwareStationService() });

        private static void RunAsConsoleApp()
        {
            HardwareStationService lshws = new HardwareStationService();
            lshws.Start();
            Console.ReadLine();
        }

        private static bool IsAdministrator()
        {
            WindowsIdentity identity = WindowsIdentity.GetCurrent();
            WindowsPrincipal principal = new WindowsPrincipal(identity);
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }

        /// <summary>
        /// Creates the singleton app instance.
        /// The application can be opened as an application and started as a service, whether
        /// this is possible and not creating conflict in the config file or port binding is
        /// what this method solves. 
        /// </summary>
        /// <param name="m">The instance of the singleton</param>
        /// <returns>false if it already exists, otherwise true</returns>
        private static bool CreateSingletonMutex(ref Mutex m)
        {
            try
            {
                m = new Mutex(true, MUTEXTNAME);
                return m.WaitOne(1, false);
            }
            catch (Exception) { /* Mutex could not be opened */ }
            return true;
        }

        private static bool IsServiceRunning()
        {
            ServiceController controller = new ServiceController("LS Hardware Station");
            try
            {
                if (controller.Status == ServiceControllerStatus.Running)
                    return true;
            }
            // A service that is not installed, or a system without a service control manager, has no running service.
            catch (Exception ex) when (ex is InvalidOperationException || ex is NotImplementedException) { }

            return false;
        }
    }
}
