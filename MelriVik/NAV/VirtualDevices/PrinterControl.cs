using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.Text;
using System.Windows.Forms;
using MelriVik.NAV.Opos;
using Newtonsoft.Json;

namespace MelriVik.NAV.VirtualDevices
{
    /// <summary>
    /// SoltaLia printer
    /// </summary>
    public partial class PrinterControl : OposControl, IPrinter
    {
        #region Variables
        private const int RECEIPT_STATION = 2;
        private const int SLIP_STATION = 4;

        protected Dictionary<int, FlowLayoutPanel> m_stationMap;
        private OposPrinter.MapMode m_MapMode;
        private int m_bitmapNo;
        private const int m_iMaxItems = 128;
        private Image[] m_flashedImages = new Image[5];
        private string[] m_downloadImages = new string[] {"", "", "", "", ""};
        private LogoAlign[] m_downloadImageAlignment = new LogoAlign[5];
        private int m_documentInsertRemovalTimeout;
        private int m_characterSet;
        private int m_receiptRotation = 1;
        private int m_slipRotation = 1;
        private LogoType m_logoType;
        private LogoAlign m_logoAlign = LogoAlign.CENTER;
        private LogoSize m_logoSize;
        private Dictionary<string, int> m_logos = new Dictionary<string, int>();
        private IPrinterCallback printer_callback;

        //store logo
        public string Logo { set; get; } = "";
        #endregion Variables

        public PrinterControl() : base()
        {
            InitializeComponent();
            DeviceType = "Printer";
            // InitializeComponent must run first, because it creates the two panels placed in this
            // map.
            m_stationMap = new Dictionary<int, FlowLayoutPanel>() {{RECEIPT_STATION, m_flowLayout}, {SLIP_STATION, m_flowLayoutSlip}};
        }

        /// <summary>
        /// Loads the configuration from an XML file.
        /// </summary>
        /// <param name="configXml"></param>
        public override bool LoadConfigXml(string configXml)
        {
            // LoadConfig is applied before the printer-specific values below are read from the
            // same config.
            PrinterConfig config = (PrinterConfig) Config.LoadFromXml(configXml, typeof (PrinterConfig));
            LoadConfig(config);

            m_characterSet = config.CharacterSet;
            m_documentInsertRemovalTimeout = config.PrinterDocInsertRemovalTimeOut;

            return true;
        }

        public override void GetProperties(Dictionary<string, string> pProperties)
        {
            base.GetProperties(pProperties);
            PropertyInfo[] properties = (typeof (IPrinter)).GetProperties();
            foreach (PropertyInfo property in properties)
            {
                // A null value is mapped to "" before the test, so null properties are listed as
                // empty strings. Int values go through GetStringFromEnum. Dictionary.Add throws if
                // base.GetProperties already added a key with the same name.
                if ((property.GetValue(this, null) ?? "") is int)
                    pProperties.Add(property.Name, GetStringFromEnum(property.Name, (int) property.GetValue(this, null)));
                else
                    pProperties.Add(property.Name, (property.GetValue(this, null) ?? "").ToString());
            }
        }

        protected string GetStringFromEnum(string name, int value)
        {
            switch (name)
            {
                // These cases match IPrinter property names, so their int values are shown as OPOS
                // state text. Any other int is shown as a number.
                case "State":
                    return OposConstants.GetStateFromCode(value);
                case "PowerState":
                    return OposConstants.GetPowerStateFromCode(value);
                case "PowerNotify":
                    return OposConstants.GetPowerNotifyFromCode(value);
                case "CapPowerReporting":
                    return OposConstants.GetCapPowerReportingFromCode(value);
                default:
                    return value.ToString();
            }
        }

        /// <summary>
        /// Prints a normal non-fiscal text
        /// </summary>
        /// <param name="Station"></param>
        /// <param name="Text"></param>
        public virtual bool PrintNormal(int Station, string Text)
        {
            // Station must be RECEIPT_STATION (2) or SLIP_STATION (4), the only keys in
            // m_stationMap; any other value throws KeyNotFoundException here and in every method
            // that indexes the map.
            return PrinterFunctions.Instance.PrintNormal(m_stationMap[Station], Text);
        }

        public virtual bool PrintNormal(int station, string text, FontType fontType)
        {
            return PrintNormal(station, text, fontType, "");
        }

        public virtual bool PrintNormal(int station, string text, FontType fontType, string design)
        {
            string prefix = "";
            // The left margin applies only to the receipt station and goes before the escape code.
            // With a margin of 3 and FONT_BOLD the text becomes "   " + EscBold + text. A font
            // type not listed in the switch adds no escape code.
            if (station == RECEIPT_STATION)
                prefix = new string(' ', PrinterFunctions.Instance.LeftMarginOnReceipt);

            string escChar = "";
            switch (fontType)
            {
                case FontType.FONT_NORMAL:
                    escChar = PrinterFunctions.Instance.EscNorm;
                    break;
                case FontType.FONT_BOLD:
                    escChar = PrinterFunctions.Instance.EscBold;
                    break;
                case FontType.FONT_WIDE:
                    escChar = PrinterFunctions.Instance.EscWide;
                    break;
                case FontType.FONT_HIGH:
                    escChar = PrinterFunctions.Instance.EscHigh;
                    break;
                case FontType.FONT_WIDE_HIGH:
                    escChar = PrinterFunctions.Instance.EscWideHigh;
                    break;
                case FontType.FONT_ITALIC:
                    escChar = PrinterFunctions.Instance.EscItalic;
                    break;
            }

            return PrintNormal(station, prefix + escChar + text);
        }

        /// <summary>
        /// Set bitmap for printing. Actual printing is done in PrintBitmap
        /// </summary>
        /// <param name="bitmapNo"></param>
        /// <param name="station"></param>
        /// <param name="filename"></param>
        /// <param name="alignment"></param>
        public bool SetBitmap(int bitmapNo, int station, string filename, LogoAlign alignment)
        {
            // Bitmap numbers are 1-based and must be 1 to 5, matching the five-slot arrays; any
            // other number throws IndexOutOfRangeException.
            m_downloadImages[bitmapNo - 1] = filename;
            m_downloadImageAlignment[bitmapNo - 1] = alignment;
            return true;
        }

        public bool PrintBitmap(int station, int bitmapNo)
        {
            PictureBox pb = new PictureBox();
            // SetBitmap must have stored a file name for this number first. Otherwise the slot
            // still holds "" and Image.FromFile fails.
            pb.Image = Image.FromFile(m_downloadImages[bitmapNo - 1]);
            // 40 pixels are added to the image height as vertical spacing around the picture.
            pb.Height = pb.Image.Height + 40;
            AddPictureBox(pb, station, m_downloadImageAlignment[bitmapNo - 1]);
            return true;
        }

        public bool PrintMemoryBitmap(int station, byte[] bitmap, ImageType type, LogoAlign alignment)
        {
            PictureBox pb = new PictureBox();
            try
            {
                MemoryStream memstr = new MemoryStream(bitmap);
                // Data that GDI+ cannot read as an image throws ArgumentException. That is caught
                // below, and the call returns false with m_lastError set instead of adding a
                // picture.
                pb.Image = Image.FromStream(memstr);
                memstr.Close();
            }
            catch (ArgumentException ex)
            {
                m_lastError = "Print Bitmap Error: " + ex.Message;
                pb.Image = null;
                return false;
            }
            pb.Height = pb.Image.Height + 40;
            AddPictureBox(pb, station, alignment);
            return true;
        }

        public bool PrintFlashedBitmap(int station, int bitmapNo, LogoAlign alignment, LogoSize size)
        {
            // Numbers outside 1 to 5 are caught here before the array is indexed. An empty slot is
            // also reported through m_lastError, but the call still succeeds.
            if (bitmapNo < 1 || bitmapNo > 5 || m_flashedImages[bitmapNo - 1] == null)
            {
                m_lastError = "Image/Bitmap number " + bitmapNo.ToString() + " has not been loaded to the VirtualPrinter";
                return true; // Just forget about the error and continue
            }
            PictureBox pb = new PictureBox();
            pb.Image = m_flashedImages[bitmapNo - 1];
            pb.Height = m_flashedImages[bitmapNo - 1].Height + 40;
            AddPictureBox(pb, station, alignment);
            return true;
        }

        /// <summary>
        /// CENTER stretches the box to the full panel width so CenterImage centres the picture.
        /// RIGHT anchors the box to the right edge. Any other alignment keeps the default Top|Left
        /// anchor.
        /// </summary>
        private void AddPictureBox(PictureBox pb, int station, LogoAlign alignment)
        {
            pb.SizeMode = PictureBoxSizeMode.CenterImage;
            if (alignment == LogoAlign.CENTER)
            {
                pb.Anchor = AnchorStyles.Left | AnchorStyles.Right;
                pb.Width = m_stationMap[station].Width;
            }
            else if (alignment == LogoAlign.RIGHT)
            {
                pb.Anchor = AnchorStyles.Right;
            }

            m_stationMap[station].Controls.Add(pb);
            // Scrolling to the maximum keeps the newest output visible, as on paper leaving the
            // printer.
            m_stationMap[station].VerticalScroll.Value = m_stationMap[station].VerticalScroll.Maximum;
        }

        public void PrintFlashLogo()
        {
        }
        /// <summary>
        /// Rotates the printing either 90 degrees right or left
        /// </summary>
        /// <param name="Station"></param>
        /// <param name="Rotation"></param>
        public bool RotatePrint(int Station, int Rotation)
        {
            // Any station other than RECEIPT_STATION writes the slip rotation. The value is stored
            // even when it is not supported, and the call still returns true.
            if (Station == RECEIPT_STATION)
                m_receiptRotation = Rotation;
            else
                m_slipRotation = Rotation;

            // Both stations are checked on every call. A rotation above 1 stored earlier for
            // either station shows its message again.
            if (m_slipRotation > 1)
                MessageBox.Show("ROTATION NOT SUPPORTED");
            if (m_receiptRotation > 1)
                MessageBox.Show("ROTATION NOT SUPPORTED");

            return true;
        }

        /// <summary>
        /// Sets the POS Printer's Escape codes for certain types of text
        /// </summary>
        /// <param name="norm"></param>
        /// <param name="bold"></param>
        /// <param name="wide"></param>
        /// <param name="high"></param>
        /// <param name="wide_high"></param>
        /// <param name="italic"></param>
        public bool SetEscChars(string norm, string bold, string wide, string high, string wide_high, string italic)
        {
            PrinterFunctions.Instance.SetEscChars(norm, bold, wide, high, wide_high, italic);
            return true;
        }

        /// <summary>
        /// Cuts the paper
        /// </summary>
        /// <param name="pPercentage">percentage that we want to cut (0-100)</param>
        public bool CutPaper(int pPercentage)
        {
            // CapRecPapercut always returns true, so this early return never runs as written.
            if (!CapRecPapercut)
                return true;

            // The oldest receipt entries are trimmed before the cut is drawn, so the cut mark is
            // always added after the trimmed content. In this class, receipt trimming only happens
            // on a cut.
            DeleteExcessReceiptLines();
            // The cut always goes to the receipt panel, whichever station printed last.
            PrinterFunctions.Instance.CutPaper(m_flowLayout, pPercentage);
            return true;
        }

        /// <summary>
        /// Prints a barcode.
        /// </summary>
        /// <param name="Station"></param>
        /// <param name="Barcode"></param>
        /// <param name="Width"></param>
        /// <param name="Height"></param>
        /// <param name="BarcodeType"></param>
        /// <param name="TextLocation"></param>
        public bool PrintBarcode(int Station, string Barcode, int Width, int Height, int BarcodeType, int TextLocation)
        {
            Label lb = new Label();
            StringBuilder sb = new StringBuilder(Barcode.Length);
            sb.Append('\n');
            string hashes = BarcodeType.ToString();
            // Builds a header line Barcode.Length + 2 characters long: a leading '#', then the
            // digits of BarcodeType, then '#' padding. For barcode "12345" and type 101 this gives
            // "#101###". If the barcode is shorter than the type's digits, the digits are cut off:
            // barcode "1" with type 101 gives "#10".
            for (int i = 0; i <= Barcode.Length + 1; i++)
            {
                if (i > 0 && i <= hashes.Length)
                    sb.Append(hashes[i - 1]);
                else
                    sb.Append('#');
            }

            sb.Append('\n');
            sb.Append(Barcode);
            sb.Append('\n');

            lb.Font = new Font("Courier New", 10, FontStyle.Bold);

            lb.Text = sb.ToString();
            lb.AutoSize = true;
            lb.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            lb.TextAlign = ContentAlignment.MiddleCenter;
            m_stationMap[Station].Controls.Add(lb);

            m_stationMap[Station].VerticalScroll.Value = m_stationMap[Station].VerticalScroll.Maximum;

            return true;
        }

        /// <summary>
        /// Initialize validation
        /// </summary>
        public bool BeginInsertion()
        {
            Label lb = new Label();
            lb.Text = "------ INSERT ------";
            lb.TextAlign = ContentAlignment.MiddleCenter;
            lb.BackColor = Color.Black;
            lb.ForeColor = Color.White;
            lb.AutoSize = true;
            lb.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            m_flowLayoutSlip.Controls.Add(lb);
            m_flowLayoutSlip.VerticalScroll.Value = m_flowLayoutSlip.VerticalScroll.Maximum;
            return true;
        }

        /// <summary>
        /// Complete validation
        /// </summary>
        public bool EndInsertion()
        {
            return true;
        }

        public void UpdateStatusMessage(string message)
        {
            PrinterDataEvent(message);
        }


        /// <summary>
        /// Insert a page.
        /// </summary>
        public bool InsertPage()
        {
            // EndInsertion always returns true, so the result depends only on BeginInsertion.
            if (!BeginInsertion())
                return false;
            if (!EndInsertion())
                return false;
            return true;
        }

        /// <summary>
        /// Initialize removal of validation slip
        /// </summary>        
        public bool BeginRemoval()
        {
            // Slip entries are trimmed only when a removal begins; the INSERT marker does not
            // trim.
            DeleteExcessSlipLines();
            Label lb = new Label();
            lb.Text = "------ REMOVAL ------";
            lb.TextAlign = ContentAlignment.MiddleCenter;
            lb.BackColor = Color.Black;
            lb.ForeColor = Color.White;
            lb.AutoSize = true;
            lb.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            m_flowLayoutSlip.Controls.Add(lb);
            m_flowLayoutSlip.VerticalScroll.Value = m_flowLayoutSlip.VerticalScroll.Maximum;

            return true;
        }

        /// <summary>
        /// Complete removal of validation slip
        /// </summary>  
        public bool EndRemoval()
        {
            return true;
        }

        /// <summary>
        /// Remove a page.
        /// </summary>
        public bool RemovePage()
        {
            // EndRemoval always returns true, so the result depends only on BeginRemoval.
            if (!BeginRemoval())
                return false;
            if (!EndRemoval())
                return false;
            return true;
        }

        /// <summary>
        /// Removes controls from index 0 (the oldest) until at most m_iMaxItems (128) remain. For
        /// example, 130 controls lose the first 2. Layout is suspended so the panel is laid out
        /// once, not once per removal.
        /// </summary>
        private void DeleteExcessReceiptLines()
        {
            int nCount = m_flowLayout.Controls.Count;
            if (nCount > m_iMaxItems)
            {
                m_flowLayout.SuspendLayout();
                for (; nCount > m_iMaxItems; nCount--)
                {
                    Control removed = m_flowLayout.Controls[0];
                    m_flowLayout.Controls.RemoveAt(0);
                    DisposeRemovedControl(removed);
                }

                m_flowLayout.ResumeLayout();
            }
        }

        private void DeleteExcessSlipLines()
        {
            int nCount = m_flowLayoutSlip.Controls.Count;
            if (nCount > m_iMaxItems)
            {
                m_flowLayoutSlip.SuspendLayout();
                for (; nCount > m_iMaxItems; nCount--)
                {
                    Control removed = m_flowLayoutSlip.Controls[0];
                    m_flowLayoutSlip.Controls.RemoveAt(0);
                    DisposeRemovedControl(removed);
                }

                m_flowLayoutSlip.ResumeLayout();
            }
        }

        private void DisposeRemovedControl(Control control)
        {
            PictureBox pb = control as PictureBox;
            if (pb != null && pb.Image != null && Array.IndexOf(m_flashedImages, pb.Image) < 0)
            {
                Image image = pb.Image;
                pb.Image = null;
                image.Dispose();
            }
            Label lb = control as Label;
            if (lb != null && lb.Font != Control.DefaultFont)
            {
                Font font = lb.Font;
                lb.Font = null;
                font.Dispose();
            }
            control.Dispose();
        }

        public override bool CheckHealth(int level, out string result)
        {
            result = "";
            return true;
        }

        #region POS specific methods that can be overloaded
        /// <summary>
        /// Start transaction print job
        /// </summary>
        /// <param name="station"></param>
        /// <param name="transactionType"></param>
        public virtual bool StartPrintJob(int station, int transactionType)
        {
            // The device stays busy until EndPrintJob sets it back to idle.
            m_deviceState = OPOS_S_BUSY;
            return true;
        }

        public virtual bool StartPrintJobEx(int station, int transactionType, int timeout)
        {
            // The timeout is not used; this is the same as StartPrintJob.
            return StartPrintJob(station, transactionType);
        }

        /// <summary>
        /// End the current print job
        /// </summary>
        /// <param name="cutPaper"></param>
        public virtual bool EndPrintJob(bool cutPaper)
        {
            // A cut at the end of a job is always a full 100% cut, not CutPercentage.
            if (cutPaper)
                CutPaper(100);
            m_deviceState = OPOS_S_IDLE;
            return true;
        }
        #endregion POS specific

        #region Special props&methods (not in OPOS)

        public event EventHandler<PrinterEventArgs> OnDataEvent;
        private void PrinterDataEvent(string message)
        {
            // The callback channel is taken from the first call that runs inside a WCF operation
            // and is kept from then on, so later clients never replace it. Outside a service call
            // OperationContext.Current is null, and only local OnDataEvent subscribers get the
            // message until some service call supplies a channel.
            if (printer_callback == null)
            {
                var context = OperationContext.Current;
                if (context != null) printer_callback = context.GetCallbackChannel<IPrinterCallback>();
            }

            if (OnDataEvent != null) OnDataEvent(this, new PrinterEventArgs(message));
            if (printer_callback != null) printer_callback.OnDataEvent(message);
        }
        #endregion
        #region Properties

        public int MapMode
        {
            get { return (int) m_MapMode; }
            // Any int is cast to MapMode without a range check.
            set { m_MapMode = (OposPrinter.MapMode) value; }
        }

        public int BitmapNo
        {
            get { return m_bitmapNo; }
            set { m_bitmapNo = value; }
        }

        public int DocumentInsertRemovalTimeout
        {
            get { return m_documentInsertRemovalTimeout; }
            set { m_documentInsertRemovalTimeout = value; }
        }

        public int CharacterSet
        {
            get { return m_characterSet; }
            set { m_characterSet = value; }
        }

        public string CharacterSetList
        {
            // The reported character set list is always the name of Encoding.Unicode, whatever
            // CharacterSet holds.
            get { return Encoding.Unicode.EncodingName; }
        }

        public bool CapRecPapercut
        {
            // TRUE if a page to cut exists, FALSE if the printer does not have a page cut function.
            get { return true; }
        }

        public bool CapRecRotate180
        {
            // TRUE if the printer can print rotated 180 degrees, FALSE if the printer can not print rotated 180 degrees.
            get { return false; }
        }

        public bool CapRecRight90
        {
            // TRUE if the printer can print rotated 90º to the right, FALSE if the printer can not print rotated 90º to the right.
            get { return false; }
        }

        public bool CapRecLeft90
        {
            // TRUE if the printer can print rotated 90º to the left, FALSE if the printer can not print rotated 90º to the left.
            get { return false; }
        }

        public bool CapSlpRotate180
        {
            // TRUE if the printer can print rotated 180 degrees, FALSE if the printer can not print rotated 180 degrees.
            get { return false; }
        }

        public bool CapSlpRight90
        {
            // TRUE if the printer can print rotated 90º to the right, FALSE if the printer can not print rotated 90º to the right.
            get { return false; }
        }

        public bool CapSlpLeft90
        {
            // TRUE if the printer can print rotated 90º to the left, FALSE if the printer can not print rotated 90º to the left.
            get { return false; }
        }

        public bool CapSlpPresent
        {
            // TRUE if a slip station exists, FALSE if the printer does not have a slip station.
            get { return true; }
        }

        public bool CapJrnPresent
        {
            // TRUE if a journal station exists, FALSE if the printer does not have a journal station.
            get { return false; }
        }

        public bool CapRecBarCode
        {
            // TRUE if the receipt station can print bar codesets, FALSE if the receipt station can not print bar codes.
            get { return true; }
        }

        public bool CapSlpBarCode
        {
            // TRUE if the validation station can print bar codesets, FALSE if the validation station can not print bar codes.
            get { return true; }
        }

        public bool CapRecBitmap
        {
            // Indicates if the receipt station can print bitmaps.
            get { return true; }
        }

        public bool CapSlpBitmap
        {
            // Indicates if the validation station can print bitmaps.
            get { return true; }
        }

        public LogoType LogoType
        {
            // type of image stored by logoType
            get { return m_logoType; }
            set { m_logoType = value; }
        }

        public LogoAlign LogoAlign
        {
            // alignment of image with respect to print heads
            get { return m_logoAlign; }
            set { m_logoAlign = value; }
        }

        public LogoSize LogoSize
        {
            // size of image stored by logoType - normal or double
            get { return m_logoSize; }
            set { m_logoSize = value; }
        }

        public Dictionary<string, int> Logos
        {
            get { return m_logos; }
            set { m_logos = value; }
        }

        public int LeftMarginOnReceipt
        {
            get { return PrinterFunctions.Instance.LeftMarginOnReceipt; }
            // Negative values are clamped to 0. The value is stored on PrinterFunctions.Instance,
            // not on this control.
            set { PrinterFunctions.Instance.LeftMarginOnReceipt = Math.Max(value, 0); }
        }

        public int CutPercentage
        {
            get { return PrinterFunctions.Instance.CutPercentage; }
            // Negative values are clamped to 0. PrintNormal and CutPaper read these settings from
            // PrinterFunctions.Instance.
            set { PrinterFunctions.Instance.CutPercentage = Math.Max(value, 0); }
        }

        public int LineFeedsAtReceiptEnd
        {
            get { return PrinterFunctions.Instance.LineFeedsAtReceiptEnd; }
            set { PrinterFunctions.Instance.LineFeedsAtReceiptEnd = Math.Max(value, 0); }
        }

        public int LineFeedsAtInvoiceTop
        {
            get { return PrinterFunctions.Instance.LineFeedsAtInvoiceTop; }
            set { PrinterFunctions.Instance.LineFeedsAtInvoiceTop = Math.Max(value, 0); }
        }

        public void SetStationCaption(string receiptStation, string slipStation)
        {
            label1.Text = receiptStation;
            label2.Text = slipStation;
        }

        public int RecLineChars
        {
            // Number of characters in each line that can be printed for the receipt station.
            get { return 0; }
        }

        public string RecLineCharsList
        {
            get { return "";}
        }

        public int SlpLineChars
        {
            // Number of characters in each line that can be printed for the slip station.
            get { return 0; }
        }

        public string SlpLineCharsList
        {
            get { return ""; }
        }

        public int JrnLineChars
        {
            // Number of characters in each line that can be printed for the journal station.
            get { return 0; }
        }

        public string JrnLineCharsList
        {
            get { return ""; }
        }

        public string RecBarocdeRotateList
        {
            // list of supported barcode rotations for the receipt station
            get { return ""; }
        }

        public string RecBitmapRotateList
        {
            // list of supported bitmap rotations for the receipt station
            get { return ""; }
        }

        public string SlipBarocdeRotateList
        {
            // list of supported barcode rotations for the slip station
            get { return ""; }
        }

        public string SlipBitmapRotateList
        {
            // list of supported bitmap rotations for the slip  station
            get {return ""; }
        }

        public int RotateSpecial
        {
            // get/set rotation mode to use for all future output
            get { return 0; }
            set { }
        }
        #endregion Properties
    }
}
