/*
 * A virtual display of two rows of twenty characters, kept as two char arrays. Every write edits
 * or replaces the arrays, and then Show redraws the whole label through OnUI.
 */
using System;
using System.ServiceModel;
using System.Windows.Forms;

using MelriVik.NAV.Opos;

namespace MelriVik.NAV.VirtualDevices
{
    /// <summary>
    /// An on-screen line display of two rows of twenty characters. Text that runs past a row's end
    /// is cut off; DisplayText writes from the top left and runs on into the second row.
    /// </summary>
    [ServiceBehavior(UseSynchronizationContext = false)]
    public class LineDisplayControl : OposControl, IDisplay
    {
        private const int ROWS = 2;
        private const int COLUMNS = 20;

        /// <summary>
        /// Every row always holds exactly COLUMNS characters. ClearText in the constructor fills
        /// both rows, so Show never meets a null row.
        /// </summary>
        private readonly char[][] m_rows = new char[ROWS][];
        private Label lblDisplay;

        public LineDisplayControl() : base()
        {
            InitializeComponent();
            DeviceType = "LineDisplay";
            ClearText();
        }

        public int CharacterSet { get; set; }

        public string CharacterSetList
        {
            // Gives only the one configured set, as its number in text.
            get { return CharacterSet.ToString(); }
        }

        public override bool LoadConfigXml(string configXml)
        {
            DisplayConfig config = (DisplayConfig)Config.LoadFromXml(configXml, typeof(DisplayConfig));
            LoadConfig(config);
            CharacterSet = config.DisplayCharacterSet;
            return true;
        }

        public bool ClearText()
        {
            for (int row = 0; row < ROWS; row++)
                m_rows[row] = new string(' ', COLUMNS).ToCharArray();
            Show();
            return true;
        }

        public bool DisplayText(string text, int attribute)
        {
            // Pads or cuts the text to exactly 40 characters. For example, 25 characters make row
            // one from characters 0 to 19, and row two from characters 20 to 24 followed by 15
            // spaces. Null counts as empty and blanks the display.
            text = (text ?? "").PadRight(ROWS * COLUMNS).Substring(0, ROWS * COLUMNS);
            for (int row = 0; row < ROWS; row++)
                m_rows[row] = text.Substring(row * COLUMNS, COLUMNS).ToCharArray();
            Show();
            return true;
        }

        public bool DisplayTextAt(int row, int column, string text, int attribute)
        {
            // A position outside the display is refused: m_lastError is set and the rows are left
            // unchanged.
            if (row < 0 || row >= ROWS || column < 0 || column >= COLUMNS)
            {
                m_lastError = String.Format("Row {0}, column {1} is outside the display", row, column);
                return false;
            }
            text = text ?? "";
            // Writes over the row in place and stops at the row's end, never running into the next
            // row. For example, column 15 with 10 characters writes only the first 5.
            for (int i = 0; i < text.Length && column + i < COLUMNS; i++)
                m_rows[row][column + i] = text[i];
            Show();
            return true;
        }

        /// <summary>
        /// Shows the rows, one line each.
        /// </summary>
        private new void Show()
        {
            string text = new string(m_rows[0]) + Environment.NewLine + new string(m_rows[1]);
            OnUI(() => lblDisplay.Text = text);
        }

        private void InitializeComponent()
        {
            this.lblDisplay = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // lblDisplay
            // 
            this.lblDisplay.BackColor = System.Drawing.Color.Black;
            this.lblDisplay.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lblDisplay.Font = new System.Drawing.Font(System.Drawing.FontFamily.GenericMonospace, 10F);
            this.lblDisplay.ForeColor = System.Drawing.Color.LightGreen;
            this.lblDisplay.Name = "lblDisplay";
            this.lblDisplay.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // LineDisplayControl
            // 
            this.Controls.Add(this.lblDisplay);
            this.Name = "LineDisplayControl";
            this.Size = new System.Drawing.Size(193, 68);
            this.ResumeLayout(false);
        }
    }
}
