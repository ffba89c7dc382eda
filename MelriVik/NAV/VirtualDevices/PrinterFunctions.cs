/*
 * Simulates a receipt printer by adding one WinForms label per printed line to a FlowLayoutPanel
 * and scrolling it to the bottom. Text that starts with the configured escape sequences has them
 * stripped by FormatText, which turns them into a font style and size for the label. A single
 * lazily created shared instance holds the escape strings and the receipt settings, so a
 * SetEscChars call changes how every later PrintNormal call is parsed. CutPaper draws a marker bar
 * in the same panel in place of a cut.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Windows.Forms;
using Newtonsoft.Json;
using System.ServiceModel.Channels;
using System.Drawing;

namespace MelriVik.NAV.VirtualDevices
{
    class PrinterFunctions
    {
        /// <summary>
        /// Created on the first read of Instance and returned by every later read.
        /// </summary>
        private static PrinterFunctions m_instance = null;
        #region Private varibles
        // the default escape sequences: Norm | Bold | Wide | High | Wide&High | Italic
        private string m_escNorm = "<27><124><78>";
        /// <summary>
        /// These are matched as literal text prefixes by FormatText, not sent as bytes.
        /// </summary>
        private string m_escBold = "<27><124><98><67>";
        private string m_escWide = "<27><124><50><67>";
        private string m_escHigh = "<27><124><51><67>";
        private string m_escWideHigh = "<27><124><52><67>";
        private string m_escItalic = "<27><124><53><67>";
        /// <summary>
        /// CutPaper does not read this value; it shows only the percentage passed to it.
        /// </summary>
        private int m_cutPercentage = 100;
        #endregion

        #region Properties

        public string EscNorm
        {
            get { return m_escNorm; }
        }

        public string EscBold
        {
            get { return m_escBold; }
        }

        public string EscWide
        {
            get { return m_escWide; }
        }

        public string EscHigh
        {
            get { return m_escHigh; }
        }

        public string EscWideHigh
        {
            get { return m_escWideHigh; }
        }

        public string EscItalic
        {
            get { return m_escItalic; }
        }

        public int LeftMarginOnReceipt
        {
            get { return m_leftMarginOnReceipt; }
            set { m_leftMarginOnReceipt = value; }
        }

        public int CutPercentage
        {
            get { return m_cutPercentage; }
            set { m_cutPercentage = value; }
        }

        public int LineFeedsAtReceiptEnd
        {
            get { return m_lineFeedsAtReceiptEnd; }
            set { m_lineFeedsAtReceiptEnd = value; }
        }

        public int LineFeedsAtInvoiceTop
        {
            get { return m_lineFeedsAtInvoiceTop; }
            set { m_lineFeedsAtInvoiceTop = value; }
        }

        private int m_leftMarginOnReceipt;
        private int m_lineFeedsAtReceiptEnd = 0;
        private int m_lineFeedsAtInvoiceTop = 0;

        /// <summary>
        /// Lazy creation means settings changed through this instance persist for the life of the
        /// process.
        /// </summary>
        public static PrinterFunctions Instance
        {
            get
            {
                if (m_instance == null)
                {
                    m_instance = new PrinterFunctions();
                }
                return m_instance;
            }
        }

        /// <summary>
        /// Replaces all six sequences at once; FormatText compares against whatever was set here
        /// last.
        /// </summary>
        public void SetEscChars(string norm, string bold, string wide, string high, string wide_high, string italic)
        {
            m_escNorm = norm;
            m_escBold = bold;
            m_escWide = wide;
            m_escHigh = high;
            m_escWideHigh = wide_high;
            m_escItalic = italic;
        }

        #endregion
        /// <summary>
        /// Printing in normal font - fontsize = 9 ; fontstyle = Regular
        /// </summary>
        /// <param name="control">The controll to print to</param>
        /// <param name="text">The text to print</param>
        /// <returns>bool if print is ok or not</returns>
        public bool PrintNormal(FlowLayoutPanel control, string text) //this is the logic for the multiple font types
        {
            // Starting values for text with no recognised prefix; FormatText overrides them only
            // when a prefix matches.
            System.Drawing.FontStyle fontStyle = FontStyle.Regular;
            int fontSize = 9;
            string formatString;
            text = FormatText(text, ref fontStyle, ref fontSize, out formatString);

            Label txtControle = new Label();
            txtControle.UseMnemonic = false; //'&' are displayed as '&&' otherwise
            // A fixed-width font keeps the columns of the receipt lined up.
            txtControle.Font = new Font("Courier New", fontSize, fontStyle);
            txtControle.AutoSize = true;

            txtControle.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            txtControle.Text = text;
            control.Controls.Add(txtControle);
            // Jumping to the maximum keeps the newest line in view.
            control.VerticalScroll.Value = control.VerticalScroll.Maximum;

            return true;
        }

        /// <summary>
        /// Tests the prefixes in a fixed order: norm, bold, wide, high, wide-high, italic. Each
        /// test sees only what the earlier ones left, so a combination is recognised only in that
        /// order. For example, EscBold + EscItalic + "Total" yields Bold|Italic and "Total".
        /// EscItalic + EscBold + "Total" sets only Italic and leaves the bold sequence in the text.
        /// formatString ends up holding the last sequence that matched, excluding norm.
        /// </summary>
        public string FormatText(string text, ref FontStyle fontStyle, ref int fontSize, out string formatString)
        {
            formatString = "";

            // Norm is only removed and resets nothing; the caller's style and size stay as passed
            // in.
            if (text.StartsWith(m_escNorm))
            {
                text = text.Remove(0, m_escNorm.Length);
            }

            if (text.StartsWith(m_escBold))
            {
                formatString = text.Substring(0, m_escBold.Length);
                text = text.Remove(0, m_escBold.Length);

                fontStyle = fontStyle | FontStyle.Bold; //adds bold
            }

            if (text.StartsWith(m_escWide))
            {
                formatString = text.Substring(0, m_escWide.Length);

                text = text.Remove(0, m_escWide.Length);

                // Wide and high both give 12, so the panel shows them the same way.
                fontSize = 12;
            }

            if (text.StartsWith(m_escHigh))
            {
                formatString = text.Substring(0, m_escHigh.Length);

                text = text.Remove(0, m_escHigh.Length);

                fontSize = 12;
            }

            if (text.StartsWith(m_escWideHigh))
            {
                formatString = text.Substring(0, m_escWideHigh.Length);

                text = text.Remove(0, m_escWideHigh.Length);

                // Wide-high is the only prefix that sets both a size and a style.
                fontSize = 18;

                fontStyle = fontStyle | FontStyle.Bold; //adds bold
            }

            if (text.StartsWith(m_escItalic))
            {
                formatString = text.Substring(0, m_escItalic.Length);
                text = text.Remove(0, m_escItalic.Length);

                fontStyle = fontStyle | FontStyle.Italic; //italic
            }

            return text;
        }

        /// <summary>
        /// Adds a white-on-black bar showing the given percentage. It returns true in every case.
        /// </summary>
        public bool CutPaper(FlowLayoutPanel control, int pPercentage)
        {
            Label centerlabel = new Label();
            centerlabel.Text = "---- CUT (" + pPercentage.ToString() + "%) ----";
            centerlabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            centerlabel.BackColor = System.Drawing.Color.Black;
            centerlabel.ForeColor = System.Drawing.Color.White;
            centerlabel.AutoSize = true;


            centerlabel.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            control.Controls.Add(centerlabel);
            control.VerticalScroll.Value = control.VerticalScroll.Maximum;

            return true;
        }
    }
}
