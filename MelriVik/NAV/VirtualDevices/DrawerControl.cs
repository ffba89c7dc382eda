/*
 * A virtual cash drawer whose state lives in one ManualResetEvent: set means closed and reset
 * means open. OpenDrawer resets it. The operator's Close button sets it, which also releases any
 * WaitForDrawerClose blocked on it. Each change updates the label and button through OnUI, then
 * reaches the local event and the callback.
 */
using System;
using System.ServiceModel;
using System.Threading;
using System.Windows.Forms;

using MelriVik.NAV.Opos;
using MelriVik.NAV.VirtualDevices.Properties;

namespace MelriVik.NAV.VirtualDevices
{
    /// <summary>
    /// An on-screen cash drawer: OpenDrawer opens it, the operator's button closes it. Each change
    /// goes to the local event and the WCF client as the OPOS status codes (0 closed, 1 open).
    /// </summary>
    [ServiceBehavior(UseSynchronizationContext = false)]
    public class DrawerControl : OposControl, IDrawer
    {
        private const int DRAWER_CLOSED = 0;
        private const int DRAWER_OPEN = 1;

        /// <summary>
        /// The event starts set, so the drawer starts closed and a wait returns at once until
        /// OpenDrawer is called.
        /// </summary>
        private readonly ManualResetEvent m_closed = new ManualResetEvent(true);
        private IDrawerCallback m_callback;
        private Label lblStatus;
        private Button btnClose;

        public event EventHandler<DrawerEventArgs> OnStatusUpdateEvent;

        public DrawerControl() : base()
        {
            InitializeComponent();
            DeviceType = "Drawer";
        }

        public int BeepTimeout { get; set; }
        public int BeepFrequency { get; set; }
        public int BeepDuration { get; set; }
        public int BeepDelay { get; set; }
        public string DrawerOpenText { get; set; }
        public DrawerAlertType DrawerAlertType { get; set; }
        public DrawerStatusEnum DrawerStatus { get; set; }

        public bool DrawerOpened
        {
            // WaitOne(0) only tests the event without blocking. A set event (closed) gives true,
            // so the negation means open.
            get { return !m_closed.WaitOne(0); }
        }

        public override bool LoadConfigXml(string configXml)
        {
            m_callback = CurrentCallback(m_callback);
            LoadConfig((DrawerConfig)Config.LoadFromXml(configXml, typeof(DrawerConfig)));
            return true;
        }

        public bool OpenDrawer()
        {
            m_callback = CurrentCallback(m_callback);
            m_closed.Reset();
            StatusUpdate(DRAWER_OPEN);
            return true;
        }

        public bool IsDrawerOpen()
        {
            return DrawerOpened;
        }

        /// <summary>
        /// Blocks until the operator closes the drawer.
        /// </summary>
        public bool WaitForDrawerClose()
        {
            // This wait has no timeout. If the drawer is already closed, it returns true at once.
            return m_closed.WaitOne();
        }

        private void btnClose_Click(object sender, EventArgs e)
        {
            // A click on a closed drawer is ignored, so no second closed report goes out.
            if (!DrawerOpened)
                return;
            // The event is set before the report, so a blocked WaitForDrawerClose is released and
            // IsDrawerOpen already reads closed by the time the report is sent.
            m_closed.Set();
            StatusUpdate(DRAWER_CLOSED);
        }

        private void StatusUpdate(int drawerPosition)
        {
            OnUI(() =>
            {
                lblStatus.Text = Resources.DrawerStatus + ": " + (drawerPosition == DRAWER_OPEN ? Resources.Open : Resources.Closed);
                // The Close button is enabled only while the drawer is open.
                btnClose.Enabled = drawerPosition == DRAWER_OPEN;
            });
            OnStatusUpdateEvent?.Invoke(this, new DrawerEventArgs(drawerPosition));
            m_callback?.OnStatusUpdateEvent(drawerPosition);
        }

        private void InitializeComponent()
        {
            this.lblStatus = new System.Windows.Forms.Label();
            this.btnClose = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // lblStatus
            // 
            this.lblStatus.Dock = System.Windows.Forms.DockStyle.Top;
            this.lblStatus.Name = "lblStatus";
            this.lblStatus.Size = new System.Drawing.Size(193, 30);
            this.lblStatus.Text = Resources.DrawerStatus + ": " + Resources.Closed;
            this.lblStatus.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // btnClose
            // 
            this.btnClose.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.btnClose.Enabled = false;
            this.btnClose.Name = "btnClose";
            this.btnClose.Size = new System.Drawing.Size(193, 30);
            this.btnClose.Text = Resources.PressToClose;
            this.btnClose.Click += new System.EventHandler(this.btnClose_Click);
            // 
            // DrawerControl
            // 
            this.Controls.Add(this.lblStatus);
            this.Controls.Add(this.btnClose);
            this.Name = "DrawerControl";
            this.Size = new System.Drawing.Size(193, 68);
            this.ResumeLayout(false);
        }
    }
}
