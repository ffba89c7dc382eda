/*
 * A virtual Dallas key reader with a text box and a button. Pressing the button sends the typed
 * key as a data event, locally through OnDataEvent and to the WCF client through the callback
 * taken at LoadConfigXml. Values given to SetProperty are kept in a dictionary and read back
 * unchanged.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.ServiceModel;
using System.Windows.Forms;

using MelriVik.NAV.Opos;

namespace MelriVik.NAV.VirtualDevices
{
    /// <summary>
    /// An on-screen Dallas key reader: the operator types a key's number and touches the reader.
    /// The port settings are kept only to be read back; the reader has no port.
    /// </summary>
    [ServiceBehavior(UseSynchronizationContext = false)]
    public class DallasKeyControl : OposControl, IDallasKey
    {
        private readonly Dictionary<string, object> m_properties = new Dictionary<string, object>();
        /// <summary>
        /// Set by LoadConfigXml from CurrentCallback. Until then it is null, and Touch raises only
        /// the local event.
        /// </summary>
        private IDallasKeyCallback m_callback;
        private TextBox txtKey;
        private Button btnTouch;

        public event EventHandler<DallasKeyEventArgs> OnDataEvent;

        public DallasKeyControl() : base()
        {
            InitializeComponent();
            DeviceType = "DallasKey";
        }

        public string PortName { get; set; }
        public int BaudRate { get; set; }
        public Parity Parity { get; set; }
        public int DataBits { get; set; }
        public Handshake Handshake { get; set; }
        public StopBits StopBits { get; set; }

        public override bool LoadConfigXml(string configXml)
        {
            m_callback = CurrentCallback(m_callback);
            DallasKeyConfig config = (DallasKeyConfig)Config.LoadFromXml(configXml, typeof(DallasKeyConfig));
            LoadConfig(config);
            PortName = config.PortName;
            BaudRate = config.BaudRate;
            Parity = config.Parity;
            DataBits = config.DataBits;
            Handshake = config.Handshake;
            StopBits = config.StopBits;
            return true;
        }

        public bool SetProperty(string key, object value)
        {
            // Setting a key again overwrites the earlier value. The value is only stored; nothing
            // is checked or acted on.
            m_properties[key] = value;
            return true;
        }

        public object GetProperty(string key)
        {
            // A key that was never set gives null instead of throwing.
            return m_properties.ContainsKey(key) ? m_properties[key] : null;
        }

        /// <summary>
        /// Reads the key the operator typed.
        /// </summary>
        private void Touch(string key)
        {
            // The key goes out exactly as typed, even when it is empty, and both receivers get the
            // same DeviceID and text.
            OnDataEvent?.Invoke(this, new DallasKeyEventArgs(DeviceID, key));
            m_callback?.OnDataEvent(DeviceID, key);
        }

        private void btnTouch_Click(object sender, EventArgs e)
        {
            Touch(txtKey.Text);
        }

        private void InitializeComponent()
        {
            this.txtKey = new System.Windows.Forms.TextBox();
            this.btnTouch = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // txtKey
            // 
            this.txtKey.Dock = System.Windows.Forms.DockStyle.Top;
            this.txtKey.Name = "txtKey";
            this.txtKey.Size = new System.Drawing.Size(193, 30);
            // 
            // btnTouch
            // 
            this.btnTouch.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.btnTouch.Name = "btnTouch";
            this.btnTouch.Size = new System.Drawing.Size(193, 30);
            this.btnTouch.Text = "Dallas key";
            this.btnTouch.Click += new System.EventHandler(this.btnTouch_Click);
            // 
            // DallasKeyControl
            // 
            this.Controls.Add(this.txtKey);
            this.Controls.Add(this.btnTouch);
            this.Name = "DallasKeyControl";
            this.Size = new System.Drawing.Size(193, 68);
            this.ResumeLayout(false);
        }
    }
}
