/*
 * Registers the hardware station as a Windows service for the installer tool, which finds this
 * class through RunInstaller(true). The constructor configures a service installer (manual start,
 * service name and description) and a process installer running as LocalSystem, then adds both to
 * Installers. InitializeComponent creates the components container, and Dispose releases it when
 * disposing.
 */
using System.Configuration.Install;
using System.ServiceProcess;
using Microsoft.Win32;

namespace MelriVik.NAV.HWST
{
    [System.ComponentModel.RunInstaller(true)]
    public class HardwareStationServiceInstaller : Installer
    {
        private System.ComponentModel.IContainer components;
        public HardwareStationServiceInstaller()
        {
            InitializeComponent();
            // Create ProcessInstaller for this service. Runs using Local system.
            ServiceProcessInstaller processInstaller = new ServiceProcessInstaller();
            ServiceInstaller serviceInstaller = new ServiceInstaller();
            // LocalSystem gives the service a local account without needing stored credentials.
            processInstaller.Account = ServiceAccount.LocalSystem;
            // Configure ProcessInstaller.
            serviceInstaller.StartType = ServiceStartMode.Manual;
            serviceInstaller.ServiceName = "LS Hardware Station";
            serviceInstaller.Description = "LS Hardware Station is a communication service between OPOS hardware and MelriVik clients.";

            Installers.Add(serviceInstaller);
            Installers.Add(processInstaller);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null) { components.Dispose(); }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
        }
    }
}
