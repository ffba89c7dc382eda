/*
 * Simulates a scale whose reading is a number the operator sets in a spin box. Every read takes
 * the box's value on the window's thread through OnUI and subtracts the tare. ReadWeightEx first
 * stores the unit price and tare the client sends and shows its description. The sales price is
 * the unit price times the net weight in thousandths.
 */
using System;
using System.ServiceModel;
using System.Windows.Forms;

using MelriVik.NAV.Opos;
using MelriVik.NAV.Opos.Objects;

namespace MelriVik.NAV.VirtualDevices
{
    /// <summary>
    /// An on-screen scale: the weight on it is the one the operator enters, in thousandths of the
    /// scale's unit (grams of a kilogram scale), as OPOS scales count it; prices are per unit.
    /// </summary>
    [ServiceBehavior(UseSynchronizationContext = false)]
    public class ScaleControl : OposControl, IScale
    {
        private int m_readWeightTimeoutSeconds;
        private Label lblText;
        private NumericUpDown numWeight;

        public ScaleControl() : base()
        {
            InitializeComponent();
            DeviceType = "Scale";
            // The default unit; LoadConfigXml replaces it only with a positive configured unit.
            WeightUnit = (int)Opos.WeightUnit.Kilogram;
        }

        public bool CapDisplay { get { return true; } }
        public bool CapDisplayText { get { return true; } }
        public bool CapPriceCalculating { get { return true; } }
        public bool CapSatusUpdate { get { return false; } }
        public bool CapTareWeight { get { return true; } }
        public bool CapZeroScale { get { return true; } }
        public int MaxDisplayTextChars { get { return 30; } }
        /// <summary>
        /// The box's maximum of 30000, which is 30 units counted in thousandths.
        /// </summary>
        public int MaximumWeight { get { return (int)numWeight.Maximum; } }
        public int TareWeight { get; set; }
        public decimal UnitPrice { get; set; }
        public int WeightUnit { get; private set; }
        public bool ZeroValid { get { return true; } }
        public object OposControlObject { get { return null; } }

        public decimal SalesPrice
        {
            // Weight is in thousandths of the unit, so 12.50 per unit at a net weight of 1500
            // gives 18.75.
            get { return UnitPrice * Weight / 1000; }
        }

        public int ReadWeightTimeoutSeconds
        {
            set { m_readWeightTimeoutSeconds = value; }
        }

        /// <summary>
        /// The weight on the scale less the tare.
        /// </summary>
        private int Weight
        {
            get
            {
                int weight = 0;
                // The box's value must be read on the window's thread, and OnUI waits for that, so
                // weight is set before the subtraction.
                OnUI(() => weight = (int)numWeight.Value);
                // For example, 1500 on the box with a tare of 200 reads as 1300.
                return weight - TareWeight;
            }
        }

        public override bool LoadConfigXml(string configXml)
        {
            ScaleConfig config = (ScaleConfig)Config.LoadFromXml(configXml, typeof(ScaleConfig));
            LoadConfig(config);
            m_readWeightTimeoutSeconds = config.ReadWeightTimeoutSeconds;
            if (config.VirtualScaleUnit > 0)
                WeightUnit = config.VirtualScaleUnit;
            return true;
        }

        public int GetReadWeightTimeoutSeconds()
        {
            return m_readWeightTimeoutSeconds;
        }

        public bool ClearInput()
        {
            return true;
        }

        public bool DisplayText(string text)
        {
            OnUI(() => lblText.Text = text);
            return true;
        }

        public bool ReadWeight(out int weight, int timeout)
        {
            weight = Weight;
            return true;
        }

        public WeightInfo ReadWeightEx(int timeout, WeightUnit weightUnit, string description, decimal unitPrice, int tareWeight)
        {
            UnitPrice = unitPrice;
            // Kept after the call, so later ReadWeight calls also subtract this tare.
            TareWeight = tareWeight;
            DisplayText(description);
            int weight = Weight;
            return new WeightInfo(weight, SalesPrice, true);
        }

        public bool ZeroScale()
        {
            OnUI(() => numWeight.Value = 0);
            // Both the box and the tare go to zero, so the next read is 0.
            TareWeight = 0;
            return true;
        }

        public WeightUnit AsWeightUnit(string weightUnit)
        {
            WeightUnit unit;
            // The match is case-insensitive, so "kilogram" matches the Kilogram member; text that
            // does not parse gives the scale's current unit.
            return Enum.TryParse(weightUnit, true, out unit) ? unit : (WeightUnit)WeightUnit;
        }

        private void InitializeComponent()
        {
            this.lblText = new System.Windows.Forms.Label();
            this.numWeight = new System.Windows.Forms.NumericUpDown();
            this.SuspendLayout();
            // 
            // lblText
            // 
            this.lblText.Dock = System.Windows.Forms.DockStyle.Top;
            this.lblText.Name = "lblText";
            this.lblText.Size = new System.Drawing.Size(193, 30);
            this.lblText.Text = "Scale";
            this.lblText.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // numWeight
            // 
            this.numWeight.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.numWeight.Maximum = 30000;
            this.numWeight.Name = "numWeight";
            this.numWeight.Size = new System.Drawing.Size(193, 30);
            // 
            // ScaleControl
            // 
            this.Controls.Add(this.lblText);
            this.Controls.Add(this.numWeight);
            this.Name = "ScaleControl";
            this.Size = new System.Drawing.Size(193, 68);
            this.ResumeLayout(false);
        }
    }
}
