/*
 * Simulates a magnetic stripe reader on screen: three text boxes hold the tracks, and a button
 * delivers them as one swipe. The WCF client turns swiping on or off, which also enables or
 * disables the button. The client's callback channel is captured both on configuration and on
 * enabling, so a later button click, which runs outside any WCF call, can still reach it. A click
 * copies the typed tracks into the track properties, turns swiping off when AutoDisable is set,
 * then raises the local event and the callback.
 */
using System;
using System.ServiceModel;
using System.Windows.Forms;

using MelriVik.NAV.Opos;

namespace MelriVik.NAV.VirtualDevices
{
    /// <summary>
    /// An on-screen card reader: the operator types the tracks and swipes. A swipe reaches the
    /// local event and the WCF client only while the reader is enabled for swiping.
    /// </summary>
    [ServiceBehavior(UseSynchronizationContext = false)]
    public class MSRControl : OposControl, IMSR
    {
        private IMSRCallback m_callback;
        /// <summary>
        /// Checked by Swipe and set only through SetSwipeEnabled, so the button's enabled state
        /// always matches it.
        /// </summary>
        private bool m_swipeEnabled;
        private TextBox txtTrack1;
        private TextBox txtTrack2;
        private TextBox txtTrack3;
        private Button btnSwipe;

        public event EventHandler<MSREventArgs> OnDataEvent;

        public MSRControl() : base()
        {
            InitializeComponent();
            DeviceType = "MSR";
        }

        public int TracksToRead { get; set; }
        public string TrackOneData { get; private set; }
        public string TrackTwoData { get; private set; }
        public string TrackThreeData { get; private set; }
        public string TrackFourData { get { return ""; } }
        public bool AutoDisable { get; set; }
        public bool LogTrackInformation { get; set; }

        public override bool LoadConfigXml(string configXml)
        {
            // Taken here as well as in EnableForSwipe; outside a WCF call the channel already kept
            // stays in place.
            m_callback = CurrentCallback(m_callback);
            MSRConfig config = (MSRConfig)Config.LoadFromXml(configXml, typeof(MSRConfig));
            LoadConfig(config);
            AutoDisable = config.AutoDisable;
            LogTrackInformation = config.LogTrackInformation;
            TracksToRead = config.TracksToRead;
            return true;
        }

        public bool EnableForSwipe()
        {
            m_callback = CurrentCallback(m_callback);
            SetSwipeEnabled(true);
            return true;
        }

        public bool DisableForSwipe()
        {
            SetSwipeEnabled(false);
            return true;
        }

        public bool ClearInput()
        {
            // Clears only the stored tracks; the text boxes keep what the operator typed.
            TrackOneData = TrackTwoData = TrackThreeData = "";
            return true;
        }

        public bool GetLogTrackInformation()
        {
            return LogTrackInformation;
        }

        /// <summary>
        /// Swipes a card with the tracks the operator typed.
        /// </summary>
        private bool Swipe(string track1, string track2, string track3)
        {
            if (!m_swipeEnabled)
            {
                m_lastError = "The card reader is not enabled for swiping";
                return false;
            }
            TrackOneData = track1;
            TrackTwoData = track2;
            TrackThreeData = track3;
            // Turned off before the events are raised, so a handler that enables swiping again
            // leaves the reader enabled.
            if (AutoDisable)
                SetSwipeEnabled(false);

            MSREventArgs args = new MSREventArgs(track1, track2, track3);
            OnDataEvent?.Invoke(this, args);
            m_callback?.OnDataEvent(null, args);
            return true;
        }

        private void SetSwipeEnabled(bool enabled)
        {
            m_swipeEnabled = enabled;
            OnUI(() => btnSwipe.Enabled = enabled);
        }

        private void btnSwipe_Click(object sender, EventArgs e)
        {
            Swipe(txtTrack1.Text, txtTrack2.Text, txtTrack3.Text);
        }

        private void InitializeComponent()
        {
            this.txtTrack1 = new System.Windows.Forms.TextBox();
            this.txtTrack2 = new System.Windows.Forms.TextBox();
            this.txtTrack3 = new System.Windows.Forms.TextBox();
            this.btnSwipe = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // txtTrack1, txtTrack2, txtTrack3
            // 
            this.txtTrack1.Location = new System.Drawing.Point(0, 0);
            this.txtTrack1.Name = "txtTrack1";
            this.txtTrack1.Size = new System.Drawing.Size(193, 20);
            this.txtTrack2.Location = new System.Drawing.Point(0, 22);
            this.txtTrack2.Name = "txtTrack2";
            this.txtTrack2.Size = new System.Drawing.Size(193, 20);
            this.txtTrack3.Location = new System.Drawing.Point(0, 44);
            this.txtTrack3.Name = "txtTrack3";
            this.txtTrack3.Size = new System.Drawing.Size(193, 20);
            // 
            // btnSwipe
            // 
            this.btnSwipe.Enabled = false;
            this.btnSwipe.Location = new System.Drawing.Point(0, 66);
            this.btnSwipe.Name = "btnSwipe";
            this.btnSwipe.Size = new System.Drawing.Size(193, 26);
            this.btnSwipe.Text = "Swipe";
            this.btnSwipe.Click += new System.EventHandler(this.btnSwipe_Click);
            // 
            // MSRControl
            // 
            this.Controls.Add(this.txtTrack1);
            this.Controls.Add(this.txtTrack2);
            this.Controls.Add(this.txtTrack3);
            this.Controls.Add(this.btnSwipe);
            this.Name = "MSRControl";
            this.Size = new System.Drawing.Size(193, 94);
            this.ResumeLayout(false);
        }
    }
}
