/*
 * Stands in for a tone indicator by counting tones on a label instead of playing them; the pitch,
 * volume and duration properties are only stored.
 */
using System;
using System.Windows.Forms;

using MelriVik.NAV.Opos;

namespace MelriVik.NAV.VirtualDevices
{
    /// <summary>
    /// An on-screen tone indicator: each sound is shown as the number of tones sounded so far.
    /// </summary>
    public class ToneIndicatorControl : OposControl, IToneIndicator
    {
        /// <summary>
        /// Only Sound changes it, so the label shows the total since the control was created.
        /// </summary>
        private int m_tones;
        private Label lblTones;

        public ToneIndicatorControl() : base()
        {
            InitializeComponent();
            DeviceType = "ToneIndicator";
        }

        public int CapMelody { get { return 0; } }
        public bool CapPitch { get { return true; } }
        public bool CapVolume { get { return true; } }
        public int InterToneWait { get; set; }
        public int MelodyType { get; set; }
        public int MelodyVolume { get; set; }
        public int Tone1Duration { get; set; }
        public int Tone1Pitch { get; set; }
        public int Tone1Volume { get; set; }
        public int Tone2Duration { get; set; }
        public int Tone2Pitch { get; set; }
        public int Tone2Volume { get; set; }

        public bool Sound(int numberOfCycles, int interSoundWait)
        {
            // A count of zero or less still adds one tone: 3 adds 3, and 0 adds 1.
            m_tones += Math.Max(numberOfCycles, 1);
            OnUI(() => lblTones.Text = "Tones: " + m_tones);
            return true;
        }

        public bool SoundImmediate()
        {
            // One cycle with no wait, so each immediate sound adds exactly one.
            return Sound(1, 0);
        }

        private void InitializeComponent()
        {
            this.lblTones = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // lblTones
            // 
            this.lblTones.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lblTones.Name = "lblTones";
            this.lblTones.Text = "Tones: 0";
            this.lblTones.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // ToneIndicatorControl
            // 
            this.Controls.Add(this.lblTones);
            this.Name = "ToneIndicatorControl";
            this.Size = new System.Drawing.Size(193, 68);
            this.ResumeLayout(false);
        }
    }
}
