using MelriVik.NAV.Opos;
using System;
using System.ServiceModel;
using System.Windows.Forms;
using NLog;
using System.Linq;
using System.ServiceModel.Description;
using System.ServiceModel.Channels;
using System.Drawing;
using MelriVik.NAV.VirtualDevices;

namespace MelriVik.NAV.Opos
{
    public class SoltaLiaHost : ReceiptForm
    {
        DrawerControl drawer1;
        #region Private Members
        ServiceContainer<IDrawer, DrawerControl> drawerServiceRunner;
        LineDisplayControl lineDisplay;
        ServiceContainer<IDisplay, LineDisplayControl> displayServiceRunner;
        ScaleControl scale;
        ServiceContainer<IScale, ScaleControl> scaleServiceRunner;
        PrinterControl printer;
        ServiceContainer<IPrinter, PrinterControl> printerRunner;
        ScannerControl scanner;
        ServiceContainer<IScanner, ScannerControl> scannerRunner;
        EFTControl eft;
        ServiceContainer<IPay, EFTControl> eftRunner;
        DallasKeyControl dallasKey;
        ServiceContainer<IDallasKey, DallasKeyControl> dallasKeyRunner;
        MSRControl msr;
        ServiceContainer<IMSR, MSRControl> msrRunner;
        KeyLockControl keylock;
        ServiceContainer<IKeyLock, KeyLockControl> keylockRunner;


        readonly Logger _logger;

        private System.ComponentModel.IContainer components = null;

        #endregion
        public SoltaLiaHost()
        {
            this.InitializeComponent();

            if (LogManager.Configuration == null)
            {
                throw new Exception("Logging configuration is missing. Unable to continue.");
            }

            _logger = LogManager.GetLogger("hwst");
            if (_logger == null)
            {
                throw new Exception("Failed to create logger. Unable to continue.");
            }
            NLog.LogManager.Configuration.Variables["logDir"] = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\MelriVik\LS Hardware Station\hwstlog";

            try
            {
                StartCashDrawerOne("VIRTUAL_CD1");
                StartLineDisplay("VIRTUAL_LD1");
                StartScale("VIRTUAL_SCALE1");
                StartScanner("VIRTUAL_SC1");
                StartPrinter("VIRTUAL_P1");
                StartDallasKey("VIRTUAL_DK1");
                StartMSR("VIRTUAL_MSR1");
                StartKeyLock("VIRTUAL_AUTH1");
                StartEFT("VIRTUAL_EFT1");
            }
            catch (Exception ex)
            {
                if (ex is AddressAlreadyInUseException)
                {
                    _logger.Error(ex);
                    Environment.Exit(-1);
                }
                else
                    throw;
            }
                SetPosition();

        }

        private void StartCashDrawerOne(string deviceID)
        {
            AddDrawer(deviceID);
            drawer1 = GetDrawer(deviceID);
            drawer1.DeviceName = deviceID;
            drawerServiceRunner = new ServiceContainer<IDrawer, DrawerControl>(drawer1);
            ServiceBehaviorAttribute beh = drawerServiceRunner.ServiceHost.Description.Behaviors.Find<ServiceBehaviorAttribute>();
            beh.ConcurrencyMode = System.ServiceModel.ConcurrencyMode.Reentrant;
            beh.InstanceContextMode = InstanceContextMode.Single;
            drawerServiceRunner.Start();
        }

        private void StartLineDisplay(string deviceID)
        {
            AddLineDisplay();
            lineDisplay = Linedisplay;
            lineDisplay.DeviceID = deviceID;
            lineDisplay.DeviceType = "LineDisplay";
            displayServiceRunner = new ServiceContainer<IDisplay, LineDisplayControl>(lineDisplay);
            ServiceBehaviorAttribute behavior = displayServiceRunner.ServiceHost.Description.Behaviors.Find<ServiceBehaviorAttribute>();
            behavior.InstanceContextMode = InstanceContextMode.Single;


            displayServiceRunner.Start();
        }

        private void StartScale(string deviceID)
        {
            AddScale();
            scale = Scale;
            scale.DeviceID = deviceID;
            scale.DeviceType = "Scale";
            scaleServiceRunner = new ServiceContainer<IScale, ScaleControl>(scale);
            var behavior = scaleServiceRunner.ServiceHost.Description.Behaviors.Find<ServiceBehaviorAttribute>();
            behavior.InstanceContextMode = InstanceContextMode.Single;




            scaleServiceRunner.Start();
        }

        private void StartPrinter(string deviceID)
        {
            AddPrinter();
            printer = Printer;
            printer.DeviceID = deviceID;
            printer.DeviceType = "Printer";
            printerRunner = new ServiceContainer<IPrinter, PrinterControl>(printer);
            var behavior = printerRunner.ServiceHost.Description.Behaviors.Find<ServiceBehaviorAttribute>();
            behavior.InstanceContextMode = InstanceContextMode.Single;



            printerRunner.Start();
        }

        private void StartDallasKey(string deviceID)
        {
            AddDallasKey();
            dallasKey = DallasKey;
            dallasKey.DeviceID = deviceID;
            dallasKey.DeviceType = "DallasKey";
            dallasKeyRunner = new ServiceContainer<IDallasKey, DallasKeyControl>(dallasKey);
            var behavior = dallasKeyRunner.ServiceHost.Description.Behaviors.Find<ServiceBehaviorAttribute>();
            behavior.InstanceContextMode = InstanceContextMode.Single;


            dallasKeyRunner.Start();
        }

        private void StartMSR(string deviceID)
        {
            AddMSR();
            msr = Msr;
            msr.DeviceID = deviceID;
            msr.DeviceType = "MSR";
            msrRunner = new ServiceContainer<IMSR, MSRControl>(msr);
            var behavior = msrRunner.ServiceHost.Description.Behaviors.Find<ServiceBehaviorAttribute>();
            behavior.InstanceContextMode = InstanceContextMode.Single;


            msrRunner.Start();
        }

        private void StartKeyLock(string deviceID)
        {
            AddKeyLock();
            keylock = KeyLock;
            keylock.DeviceID = deviceID;
            keylock.DeviceType = "KeyLock";
            keylockRunner = new ServiceContainer<IKeyLock, KeyLockControl>(keylock);
            var behavior = keylockRunner.ServiceHost.Description.Behaviors.Find<ServiceBehaviorAttribute>();
            behavior.InstanceContextMode = InstanceContextMode.Single;


            keylockRunner.Start();
        }

        private void StartScanner(string deviceID)
        {
            AddScanner("");
            scanner = Scanner;
            scanner.DeviceID = deviceID;
            scanner.DeviceType = "Scanner";
            scannerRunner = new ServiceContainer<IScanner, ScannerControl>(scanner);
            var behavior = scannerRunner.ServiceHost.Description.Behaviors.Find<ServiceBehaviorAttribute>();
            behavior.InstanceContextMode = InstanceContextMode.Single;


            scannerRunner.Start();
        }

        private void StartEFT(string deviceID)
        {
            AddEFT();
            eft = EFT;
            eft.DeviceID = deviceID;
            eft.DeviceType = "EFT";
            eftRunner = new ServiceContainer<IPay, EFTControl>(eft);
            var behavior = eftRunner.ServiceHost.Description.Behaviors.Find<ServiceBehaviorAttribute>();
            behavior.InstanceContextMode = InstanceContextMode.Single;


            eftRunner.Start();
        }

        private void Context_ContextUpdatedEvent(object sender, EventArgs e)
        {
        }

        private void SoltaLiaHost_Load(object sender, EventArgs e)
        {
        }

        private void SoltaLiaHost_FormClosed(object sender, FormClosedEventArgs e)
        {
            
            drawerServiceRunner.Stop();
        }

        private void SetPosition()
        {
            var primary = Screen.PrimaryScreen;
            Screen secondary = Screen.AllScreens.FirstOrDefault(s => s != primary);
        }

        public void StateController(string state)
        {
            

        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(SoltaLiaHost));
            this.SuspendLayout();
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(766, 742);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Location = new System.Drawing.Point(0, 0);
            this.Name = "SoltaLiaHost";
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
            this.Text = "LS Central Virtual Devices Host";
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.SoltaLiaHost_FormClosed);
            this.Load += new System.EventHandler(this.SoltaLiaHost_Load);
            this.ResumeLayout(false);
        }
    }
}
