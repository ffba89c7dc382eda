/*
 * Simulates a barcode scanner: the operator types a code and presses a button that stays disabled
 * until the client enables scanning. Enabling and loading the configuration capture the WCF
 * client's callback channel, so the click, which runs outside any WCF call, can pass the scan to
 * it. Each scan increments DataCount and stores the code and a label cut from it. It then turns
 * scanning off when UseAutoDisable is set, and raises the local event and the callback.
 */
using System;
using System.ServiceModel;
using System.Windows.Forms;

using MelriVik.NAV.Opos;

namespace MelriVik.NAV.VirtualDevices
{
    /// <summary>
    /// An on-screen scanner: the operator types a code and scans it. A scan reaches the local event
    /// and the WCF client only while the scanner is enabled for scanning.
    /// </summary>
    [ServiceBehavior(UseSynchronizationContext = false)]
    public class ScannerControl : OposControl, IScanner
    {
        private IScannerCallback m_callback;
        private bool m_scanEnabled;
        private TextBox txtScanData;
        private Button btnScan;

        public event EventHandler<ScannerEventArgs> OnDataEvent;

        public ScannerControl() : base()
        {
            InitializeComponent();
            DeviceType = "Scanner";
        }

        public int DataCount { get; private set; }
        public string ScanDataLabel { get; private set; }
        public int ScanDataType { get; private set; }
        public string ScanData { get; private set; }
        public bool UseAutoDisable { get; set; }
        public int ScanDataLabelStartIndex { get; set; }

        public override bool LoadConfigXml(string configXml)
        {
            m_callback = CurrentCallback(m_callback);
            ScannerConfig config = (ScannerConfig)Config.LoadFromXml(configXml, typeof(ScannerConfig));
            LoadConfig(config);
            UseAutoDisable = config.ScannerAutoDisable;
            ScanDataLabelStartIndex = config.ScannerScanDataStartIndex;
            return true;
        }

        public bool EnableForScan()
        {
            m_callback = CurrentCallback(m_callback);
            SetScanEnabled(true);
            return true;
        }

        public bool DisableForScan()
        {
            SetScanEnabled(false);
            return true;
        }

        /// <summary>
        /// Resets only the count; ScanData and the label keep the last scan.
        /// </summary>
        public bool ClearInput()
        {
            DataCount = 0;
            return true;
        }

        /// <summary>
        /// Scans the code the operator typed.
        /// </summary>
        private bool Scan(string code)
        {
            if (!m_scanEnabled)
            {
                m_lastError = "The scanner is not enabled for scanning";
                return false;
            }
            // Counts scans since the last ClearInput, so three scans give 1, 2, 3.
            DataCount++;
            ScanData = code;
            // The start index is clamped to the range 0 to the code's length: for "0123456789", an
            // index of 3 gives "3456789", 20 gives "" and -1 gives the whole code.
            ScanDataLabel = code.Substring(Math.Min(Math.Max(ScanDataLabelStartIndex, 0), code.Length));
            ScanDataType = (int)OposScanner.SCAN_SDT_UNKNOWN;
            // Turned off before the events are raised, so a handler that enables scanning again
            // keeps it on.
            if (UseAutoDisable)
                SetScanEnabled(false);

            OnDataEvent?.Invoke(this, new ScannerEventArgs(DataCount, ScanDataLabel, ScanDataType, ScanData));
            m_callback?.OnDataEvent(DataCount, ScanDataLabel, ScanDataType, ScanData);
            return true;
        }

        private void SetScanEnabled(bool enabled)
        {
            m_scanEnabled = enabled;
            OnUI(() => btnScan.Enabled = enabled);
        }

        private void btnScan_Click(object sender, EventArgs e)
        {
            Scan(txtScanData.Text);
        }

        private void InitializeComponent()
        {
            this.txtScanData = new System.Windows.Forms.TextBox();
            this.btnScan = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // txtScanData
            // 
            this.txtScanData.Dock = System.Windows.Forms.DockStyle.Top;
            this.txtScanData.Name = "txtScanData";
            this.txtScanData.Size = new System.Drawing.Size(193, 30);
            // 
            // btnScan
            // 
            this.btnScan.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.btnScan.Enabled = false;
            this.btnScan.Name = "btnScan";
            this.btnScan.Size = new System.Drawing.Size(193, 30);
            this.btnScan.Text = "Scan";
            this.btnScan.Click += new System.EventHandler(this.btnScan_Click);
            // 
            // ScannerControl
            // 
            this.Controls.Add(this.txtScanData);
            this.Controls.Add(this.btnScan);
            this.Name = "ScannerControl";
            this.Size = new System.Drawing.Size(193, 68);
            this.ResumeLayout(false);
        }
    }
}
