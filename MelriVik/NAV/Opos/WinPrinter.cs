/*
 * Emulates a receipt printer on top of a Windows printer or a bitmap file. PrintNormal,
 * PrintBarcode and PrintBitmap only append PrintBufferLine entries to m_printBuffer, and
 * EndPrintJob renders them either through a PrintDocument, whose PrintPage handler calls
 * PrintToGraphics once per page, or onto a Bitmap sized by GetPrintAreaSize and saved to disk.
 * PrintToGraphics lays out every unprinted line in millimetres: text lines are split into columns
 * by a design mask, bitmaps come from images registered with SetBitmap, and barcodes are generated
 * with BarcodeLib. Each rendered line is marked Printed, so the next page resumes where the last
 * one stopped. Initialize must succeed before OpenDevice, StartPrintJobEx or rendering do
 * anything. DirectIO commands, font strings and SetEscChars tune layout and fonts, and PrintRaw
 * sends a stream straight to the spooler or to a pdf folder.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Drawing.Text;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Printing;
using System.Reflection;
using System.Security.Cryptography;
using System.ServiceModel;
using System.Text;
using System.Text.RegularExpressions;
using BarcodeLib;
using MelriVik.NAV.Opos.CommonObjects;
using MelriVik.NAV.Opos.Objects;
using MelriVik.NAV.Opos.Properties;
using RawPrint;

namespace MelriVik.NAV.Opos
{
    #region WinPrinter

    /// <summary>
    /// Interface members are served either by the members below or by explicit implementations that
    /// forward to the Device base; the buffered print calls put nothing on paper or into a file
    /// before EndPrintJob.
    /// </summary>
    public class WinPrinter : Device, IDisposable, IPrinter, IShareableDevice, IOposDevice, IDevice, IPrinterRaw
    {
        /// <summary>
        /// Despite the name, this is millimetres per typographic point (1/72 inch): PointsToMM
        /// multiplies by it, so a 9.5 pt font is 9.5 * 0.3528 = 3.35 mm tall in the layout, and
        /// ConvertStringToFont divides by it to turn a size in mm into points.
        /// </summary>
        private const float POINTS_PER_MM = 0.3528f;
        private PrivateFontCollection m_fonts = new PrivateFontCollection();
        /// <summary>
        /// Holds the image from the most recent print-to-file run; EndPrintJob disposes the
        /// previous bitmap before creating a new one, and the BMP property exposes it to callers.
        /// </summary>
        private Bitmap m_bmp;
        
        /// <summary>
        /// Used only in the text of the closed-device error from StartPrintJobEx; the string
        /// constructor replaces the default.
        /// </summary>
        string winPrinterName = "LS Nav WinPrinter";
        /// <summary>
        /// Default paper width in millimetres; PrintToGraphics subtracts the left and right margins
        /// from the paper width to get the printable line width (70 - 2 - 2 = 66 mm with the
        /// defaults).
        /// </summary>
        private const float DEFAULT_PRINTLINE_WIDTH = 70;
        /// <summary>
        /// Default number of character cells per line; it is also the upper clamp for
        /// LeftMarginOnReceipt and both line-feed properties, and the fallback for the fourth
        /// barcode design field.
        /// </summary>
        private const int DEFAULT_CHARACTERS_PER_LINE = 40;
        /// <summary>
        /// DirectIO command 911 accepts a paper width only when it is strictly greater than this
        /// value.
        /// </summary>
        private const int MIN_PAPER_WIDTH_MM = 10;
        /// <summary>
        /// Page margins in millimetres; top and left give the starting position of every page in
        /// PrintToGraphics, and top plus bottom are added to the bitmap height in GetPrintAreaSize.
        /// </summary>
        private float m_printTopMargin = 3;
        private float m_printBottomMargin = 3;
        private float m_printLeftMargin = 2;
        private float m_printRightMargin = 2;
        /// <summary>
        /// Added after every rendered line, barcode, label and bitmap; the LineSpacingMM setter
        /// keeps it between 0 and 10.
        /// </summary>
        private float m_lineSpacingMM = 0.5f;
        /// <summary>
        /// While zero, each text line advances by its font size converted to millimetres; when set,
        /// high and wide-high lines get double this height in their part rectangles and in the
        /// buffer height estimate.
        /// </summary>
        private float m_lineHeightMM = 0;				//Fixed lineheight, when it is set to a value
        private string m_windowsPrinterName = ""; // The Windows Printer Name - Set in OpenDevice()
        /// <summary>
        /// Its PrintPage event is wired to m_pdPrint_PrintPage in the constructor; OpenDevice
        /// removes and re-adds the handler so it is attached exactly once, and CloseDevice detaches
        /// it.
        /// </summary>
        private PrintDocument m_pdPrint = new PrintDocument();
        private float m_paperWidthMM = DEFAULT_PRINTLINE_WIDTH;
        /// <summary>
        /// Number of character cells that CreatePrintLineParts divides the printable width into;
        /// design column i starts at left margin + i * width / cells.
        /// </summary>
        private int m_printLineChars = DEFAULT_CHARACTERS_PER_LINE;
        /// <summary>
        /// Lines queued since StartPrintJobEx last cleared the list; each carries a Printed flag
        /// that PrintToGraphics sets, so a multi-page job continues from the first line still
        /// unprinted.
        /// </summary>
        private List<PrintBufferLine> m_printBuffer = new List<PrintBufferLine>();
        /// <summary>
        /// Small font for the human-readable text printed above or below a barcode by
        /// PrintBarcodeLabel.
        /// </summary>
        private Font m_barcodeTextFont = new Font("Arial", 6f, FontStyle.Regular, GraphicsUnit.Point);
        /// <summary>
        /// Both the drawn height of every barcode and the vertical advance after it; DirectIO 914
        /// sets it in whole millimetres.
        /// </summary>
        private int m_barcodeHeightMM = 14;
        /// <summary>
        /// When false, text parts are laid out with empty text and nothing is drawn, which DirectIO
        /// 900 uses together with the design overlay to show only the layout.
        /// </summary>
        private bool m_printText = true;
        private bool m_printDesignText = false;
        /// <summary>
        /// When true, the outline of every text part rectangle is drawn after the line, to check
        /// column placement.
        /// </summary>
        private bool m_printDesignRectangles = false;
        /// <summary>
        /// A 1 pt font used to draw the marker strings from SetEscChars so small that they barely
        /// show on the output.
        /// </summary>
        private Font m_controlAFont = new Font("Consolas", 1f);
        private string m_logo = "";
        private int m_bitmapNo = 1;
        private LogoType m_logoType;
        private LogoAlign m_logoAlign = LogoAlign.LOGO_ALIGN_CENTER;
        private LogoSize m_logoSize;
        /// <summary>
        /// Only stored and returned by the Logos property.
        /// </summary>
        private Dictionary<string, int> m_logos = new Dictionary<string, int>();
        /// <summary>
        /// Only stored and returned by DocumentInsertRemovalTimeout.
        /// </summary>
        private int m_documentInsertRemovalTimeout = 30000;								//30 seconds	
        private int m_leftMarginOnReceipt;								//Printout left marginal in number of charchters
        private int m_lineFeedsAtReceiptEnd;							//Number of extra line feeds at end of the Receipt.
        private int m_lineFeedsAtInvoiceTop;								//Number of extra line feeds before invoice start
        /// <summary>
        /// Clamped to 0..100 by CutPercentage; CutPaper does not read it.
        /// </summary>
        private int m_cutPercentage = 100;
        const string FONT = "Arial";
        /// <summary>
        /// Defaults for the six text font types; SetReceiptFonts, SetEscChars and the Font* string
        /// properties replace them. Wide and high are the same 18 pt regular font, and wide-high is
        /// its bold form.
        /// </summary>
        private Font m_fontNormal = new Font(FONT, 9.5f, FontStyle.Regular);
        private Font m_fontBold = new Font(FONT, 9.5f, FontStyle.Bold);
        private Font m_fontWide = new Font(FONT, 18f, FontStyle.Regular);
        private Font m_fontHigh = new Font(FONT, 18f, FontStyle.Regular);
        private Font m_fontWideHigh = new Font(FONT, 18f, FontStyle.Bold);
        private Font m_fontItalic = new Font(FONT, 9.5f, FontStyle.Italic);

        /// <summary>
        /// Measured in millimetres rather than points, so the design overlay text stays 3 mm tall
        /// whatever the DPI of the target.
        /// </summary>
        private Font m_fontDesign = new Font("Courier New", 3f, FontStyle.Italic, GraphicsUnit.Millimeter);

        /// <summary>
        /// A text part that starts with these ten dashes is drawn as four copies of its text
        /// without wrapping, so a separator fills its whole rectangle.
        /// </summary>
        private string m_seperatorDetector = "----------";

        /// <summary>
        /// Closed until OpenDevice succeeds and sets Idle; CloseDevice sets it back, and Dispose
        /// closes the device only while it is Idle.
        /// </summary>
        private OposConstants.DeviceState m_state = OposConstants.DeviceState.Closed;

        private bool m_opened = false;
        private bool m_claimed = false;
        private bool m_enabled = false;

        /// <summary>
        /// Resolution used only in print-to-file mode: GetPrintAreaSize converts millimetres to
        /// pixels with it, and the bitmap height estimate uses it.
        /// </summary>
        private int m_xdpi = 300;
        private int m_ydpi = 300;

        private bool m_printToFile = false;
        /// <summary>
        /// Spool job name in printer mode and file base name in file mode; the constructor and
        /// StartPrintJobEx fill it with a new GUID when it is empty.
        /// </summary>
        private string m_documentName;
        /// <summary>
        /// EndPrintJob saves to folder + document name + extension by plain concatenation, so the
        /// FolderPath setter adds the trailing backslash.
        /// </summary>
        private string m_folderPath = @"c:\temp\";
        private string m_fileType = ".bmp";
        /// <summary>
        /// Print-queue check mode used by CheckPrintQueue: 0 or values above 3 disable it, 2 checks
        /// only before printing, 3 only after, and 1 (or any negative value) checks both times.
        /// </summary>
        private int m_checkQueue = 0;

        /// <summary>
        /// Set only by a successful Initialize; OpenDevice, StartPrintJobEx, CheckHealth and
        /// PrintToGraphics all refuse to work while it is false.
        /// </summary>
        private bool m_initialized = false;
        /// <summary>
        /// Images keyed by bitmap number; each image's Tag holds the LogoAlign given to SetBitmap,
        /// and GetImageRectangleMM reads it back.
        /// </summary>
        private Dictionary<int, Image> m_imageList = new Dictionary<int, Image>();

        private int m_deviceSharing;
        public Font ReceiptFont { get; set; }
        /// <summary>
        /// Maps a text font type to the marker string taken from SetEscChars; the marker is drawn
        /// in the 1 pt font inside every part of that type, before the part's text.
        /// </summary>
        private Dictionary<FontType, string> m_fontEsc = new Dictionary<FontType, string>();

        /// <summary>
        /// Set when a barcode fails to render and cleared at the start of each PrintToGraphics
        /// call, so it only describes the latest rendering pass.
        /// </summary>
        private Exception m_lastException;
        public event EventHandler<PrinterEventArgs> OnDataEvent;
        /// <summary>
        /// Sends a status message to local OnDataEvent subscribers and to the service callback
        /// channel. The channel is taken from the current OperationContext the first time one
        /// exists and is reused afterwards, so messages raised before any service call reach only
        /// local subscribers.
        /// </summary>
        private void PrinterDataEvent(string message)
        {
            if (printer_callback == null)
            {
                OperationContext context;
                context = OperationContext.Current;
                if (context != null)
                    printer_callback = context.GetCallbackChannel<IPrinterCallback>();
            }

            if (OnDataEvent != null)
                OnDataEvent(this, new PrinterEventArgs(message));

            if (printer_callback != null)
                printer_callback.OnDataEvent(message);
        }

        /// <summary>
        /// The last buffer line PrintToGraphics started on, kept so GetErrorReport can show which
        /// line was being rendered when something failed.
        /// </summary>
        PrintBufferLine m_lastBufferLine;
        private IPrinterCallback printer_callback;

        /// <summary>
        /// Wires the PrintPage handler immediately, so the default instance can render as soon as
        /// Initialize and OpenDevice have succeeded.
        /// </summary>
        public WinPrinter()
        {
            DeviceType = DeviceTypes.SlipPrinter.ToString();
            m_pdPrint.PrintPage += m_pdPrint_PrintPage;
            // Matches the default normal font, so calling SetReceiptFonts() without arguments
            // rebuilds the same fonts from this family.
            ReceiptFont = new Font(FONT, 9.5f, FontStyle.Regular);     
            m_documentName = Guid.NewGuid().ToString();
        }

        public WinPrinter(string winPrinterName) : this()
        {
            this.winPrinterName = winPrinterName;
        }

        // Set font with default size
        public void SetReceiptFonts()
        {
            SetReceiptFonts(ReceiptFont);
        }

        /// <summary>
        /// Only the family name of the given font is used; sizes stay fixed at 9.5 pt for normal,
        /// bold and italic and 18 pt for wide, high and wide-high, and the design font is reset to
        /// its default.
        /// </summary>
        public void SetReceiptFonts(Font receiptFont)
        {
            ReceiptFont = receiptFont;
            m_fontNormal = new Font(ReceiptFont.Name, 9.5f, FontStyle.Regular);
            m_fontBold = new Font(ReceiptFont.Name, 9.5f, FontStyle.Bold);
            m_fontWide = new Font(ReceiptFont.Name, 18f, FontStyle.Regular);
            m_fontHigh = new Font(ReceiptFont.Name, 18f, FontStyle.Regular);
            m_fontWideHigh = new Font(ReceiptFont.Name, 18f, FontStyle.Bold);
            m_fontItalic = new Font(ReceiptFont.Name, 9.5f, FontStyle.Italic);
            m_fontDesign = new Font("Courier New", 3f, FontStyle.Italic, GraphicsUnit.Millimeter);
        }

        // Set fonts with custom size
        public void SetReceiptFonts(Font regularFont, Font wideHighFont, Font designFont)
        {
            // The regular font's size applies to normal, bold and italic, and the wide-high font's
            // size to wide, high and wide-high. Italic takes the wide-high family at the regular
            // size, and wide takes the regular family at the wide-high size.
            m_fontNormal = new Font(regularFont.Name, regularFont.Size, FontStyle.Regular);
            m_fontBold = new Font(regularFont.Name, regularFont.Size, FontStyle.Bold);
            m_fontItalic = new Font(wideHighFont.Name, regularFont.Size, FontStyle.Italic);
            m_fontWide = new Font(regularFont.Name, wideHighFont.Size, FontStyle.Regular);
            m_fontHigh = new Font(wideHighFont.Name, wideHighFont.Size, FontStyle.Regular);
            m_fontWideHigh = new Font(wideHighFont.Name, wideHighFont.Size, FontStyle.Bold);
            m_fontDesign = new Font(designFont.Name, designFont.Size, FontStyle.Italic, GraphicsUnit.Millimeter);
        }

        private Exception LastExecption { get { return m_lastException; } }

        /// <summary>
        /// Builds a plain-text report with up to three sections in a fixed order (last exception,
        /// this printer's public properties, last buffer line), each listed by reflection;
        /// EndPrintJob asks only for the buffer-line section.
        /// </summary>
        public string GetErrorReport(bool reportException = true, bool reportWinPrinterState = true, bool reportLastPrintBufferLine = true)
        {
            StringBuilder sb = new StringBuilder();
            if (reportException)
                AppendObjectToStringBuilder(m_lastException, typeof(Exception), sb, 20);

            if (reportWinPrinterState)
                AppendObjectToStringBuilder(this, typeof(WinPrinter), sb, 20);

            if (reportLastPrintBufferLine)
                AppendObjectToStringBuilder(m_lastBufferLine, typeof(PrintBufferLine), sb, 12);

            return sb.ToString();
        }

        /// <summary>
        /// Reads every public property of objType from obj. Integer values go through
        /// GetStringFromEnum with the property name, null becomes an empty string, and a getter
        /// that throws contributes its exception message instead. The dictionary must not already
        /// hold any of these names, since Add rejects duplicates.
        /// </summary>
        public void GetObjectProperties(Dictionary<string, string> pProperties, Type objType, object obj)
        {
            foreach (PropertyInfo pi in objType.GetProperties())
            {
                try
                {
                    // The null-coalescing keeps a null value from reaching ToString; note that the
                    // getter may run twice for an int property.
                    if ((pi.GetValue(obj, null) ?? "") is int)
                        pProperties.Add(pi.Name, GetStringFromEnum(pi.Name, (int)pi.GetValue(obj, null)));
                    else 
                        pProperties.Add(pi.Name, (pi.GetValue(obj, null) ?? "").ToString());
                }
                catch (Exception exc)
                {
                    pProperties.Add(pi.Name, exc.Message);
                }
            }
        }

        public override void GetProperties(Dictionary<string, string> pProperties)
        {
            GetObjectProperties(pProperties, typeof(WinPrinter), this);
        }

        /// <summary>
        /// Writes a heading and then one aligned name/value row per property. A non-positive width
        /// falls back to 20. For width 20 the format is "{0,-20}: {1}", so "State" is padded to 20
        /// characters before ": ". When obj is null, every instance getter fails and its error
        /// message becomes the value.
        /// </summary>
        private void AppendObjectToStringBuilder(object obj, Type objType, StringBuilder sb, int nameColumnWidth)
        {
            if (nameColumnWidth <= 0) nameColumnWidth = 20;
            string format = string.Format("{{0,-{0}}}: {{1}}", nameColumnWidth);

            sb.AppendLine("-- " + objType.Name + " --");

            Dictionary<string, string> dict = new Dictionary<string, string>();

            GetObjectProperties(dict, objType, obj);
            foreach (string key in dict.Keys)
            {
                sb.AppendFormat(format, key, dict[key]);
                sb.AppendLine();
            }
        }

        /// <summary>
        /// Hashes the ASCII bytes of the given text with MD5, encodes the hash in Base64 and
        /// compares it with a fixed string; only a match sets m_initialized. DirectIO command 999
        /// calls this with its string argument.
        /// </summary>
        public bool Initialize(string copyright)
        {
            MD5CryptoServiceProvider md5Hasher = new MD5CryptoServiceProvider();
            if (!"Eelz5x0RdHw0gdk+9h8d6w==".Equals(Convert.ToBase64String(md5Hasher.ComputeHash(new ASCIIEncoding().GetBytes(copyright)))))
            {
                m_lastError = "Incorrect Copyright statement!";
                return false;
            }
            m_initialized = true;
            return true;
        }

        #region Print
        /// <summary>
        /// Renders unprinted buffer lines onto g and returns true when it stopped because the next
        /// line would not fit, which the PrintPage handler passes on as HasMorePages. It returns
        /// false once the buffer is exhausted, and also when the printer is not initialized. The
        /// position restarts at the top-left margins on every call, so each page begins at its own
        /// top.
        /// </summary>
        public bool PrintToGraphics(Graphics g, RectangleF printableArea)
        {
            if (!m_initialized)
                return false;

            m_lastException = null;

            // All coordinates below are in millimetres from here on, including the image and
            // barcode rectangles.
            g.PageUnit = GraphicsUnit.Millimeter;

            // The printable height is taken as hundredths of an inch, as PrintPageEventArgs
            // supplies it: 1100 becomes 11 in = 279.4 mm.
            float paperHeight = printableArea.Height / 100 * 25.4f;
            float currX = m_printLeftMargin;
            float currY = m_printTopMargin;

            // The filter is evaluated lazily, so lines marked Printed in earlier page calls are
            // skipped and each call resumes at the first line still pending.
            foreach (PrintBufferLine line in m_printBuffer.Where((w) => !w.Printed))
            {
                m_lastBufferLine = line;
                // The font is chosen first because its height in this Graphics decides the page
                // break: if the line would cross the paper height, the method returns true and
                // leaves the line unprinted for the next page. Bitmap and barcode lines are
                // checked with the normal font's height.
                Font currFont = GetFontFromType(line.FontType, line.Design);

                //Stop Printing when out of paper
                if (currY + currFont.GetHeight(g) > paperHeight)
                    return true;

                // Width available between the margins, e.g. 70 - 2 - 2 = 66 mm; text columns,
                // bitmap scaling and barcode shrinking all use it.
                float printLineWidth = m_paperWidthMM - m_printLeftMargin - m_printRightMargin;

                List<PrintLinePart> printLineParts = new List<PrintLinePart>();
                List<RectangleF> rectangles;

                // Relies on the enum order: every font type whose value is at most
                // FONT_TYPE_ITALIC is treated as text, and the bitmap and barcode types are
                // handled separately.
                if ((int)line.FontType <= (int)FontType.FONT_TYPE_ITALIC)
                {
                    if (m_printDesignText)
                        g.DrawString(line.Design, m_fontDesign, Brushes.Black, currX, currY);

                    // Only computes rectangles and texts; drawing happens in the shared loop after
                    // the type-specific branches.
                    CreatePrintLineParts(printLineWidth, currX, currY, line, ref printLineParts, currFont, g);

                    // The advance does not depend on the font type: with no fixed height a 9.5 pt
                    // line moves down 3.35 + 0.5 = 3.85 mm.
                    if (m_lineHeightMM > 0)
                        currY += m_lineHeightMM + m_lineSpacingMM;
                    else
                        currY += PointsToMM(currFont.Size) + m_lineSpacingMM;
                }
                else if (line.FontType == FontType.FONT_TYPE_BITMAP)
                {
                    // The line's design holds the bitmap number as text, as PrintBitmap writes it;
                    // an unknown number or a missing image draws nothing, but the line is still
                    // marked printed below.
                    int bitmapNo = -1;
                    if (int.TryParse(line.Design, out bitmapNo))
                    {
                        if (m_imageList.ContainsKey(bitmapNo) && m_imageList[bitmapNo] != null)
                        {
                            // A 1 mm gap above and below the image plus the line spacing;
                            // GetPrintBufferHeightMM adds the same 2 mm so the file bitmap has
                            // room.
                            currY += 1;
                            RectangleF imgRect = GetImageRectangleMM(m_imageList[bitmapNo], printLineWidth, g.DpiX, g.DpiY, currY);
                            g.DrawImage(m_imageList[bitmapNo], imgRect);
                            currY += 1;
                            currY += imgRect.Height;
                            currY += m_lineSpacingMM;
                        }
                    }
                }
                else if (line.FontType == FontType.FONT_TYPE_BARCODE)
                {
                    try
                    {
                        // The design is "type,textPosition,third,fourth" as built by PrintBarcode.
                        // Missing fields keep the defaults 0, 0, 8 and 40, but a field that is
                        // present and not numeric becomes 0, because TryParse writes 0 on failure.
                        string[] parts = line.Design.Split(',');
                        int barcodeType = 0;
                        if (parts.Length > 0)
                        {
                            int.TryParse(parts[0], out barcodeType);
                        }
                        int textPosition = 0;
                        if (parts.Length > 1)
                        {
                            int.TryParse(parts[1], out textPosition);
                        }
                        int barcodeHeight = 8;
                        if (parts.Length > 2)
                        {
                            int.TryParse(parts[2], out barcodeHeight);
                        }

                        int characterPerLine = DEFAULT_CHARACTERS_PER_LINE;
                        if (parts.Length > 3)
                        {
                            int.TryParse(parts[3], out characterPerLine);
                        }

                        string barcode = line.Text;
                        TYPE typ = TYPE.UNSPECIFIED;

                        // Maps the OPOS symbology constant to a BarcodeLib type; both Code128
                        // variants use CODE128.
                        if (barcodeType.Equals((int)OposPrinter.PTR_BCS_EAN13))
                        {
                            typ = TYPE.EAN13;
                        }
                        else if (barcodeType.Equals((int)OposPrinter.PTR_BCS_Code39))
                        {
                            typ = TYPE.CODE39;
                        }
                        else if (barcodeType.Equals((int)OposPrinter.PTR_BCS_Code128))
                        {
                            typ = TYPE.CODE128;
                        }
                        else if (barcodeType.Equals((int)OposPrinter.PTR_BCS_Code128_Parsed))
                        {
                            typ = TYPE.CODE128;
                            // For the parsed Code128 variant, a leading "{A" code-set prefix is
                            // stripped before encoding, e.g. "{A12345" encodes "12345".
                            if (barcode.StartsWith("{A"))
                                barcode = barcode.Substring(2); // remove "{A" 
                        }
                        else if (barcodeType.Equals((int)OposPrinter.PTR_BCS_UPCA))
                        {
                            typ = TYPE.UPCA;
                        }
                        else if (barcodeType.Equals((int)OposPrinter.PTR_BCS_UPCE))
                        {
                            typ = TYPE.UPCE;
                        }
                        else
                        {
                            // An unsupported symbology skips the rest of the loop body, including
                            // setting Printed, so the line remains pending and is skipped the same
                            // way on later calls.
                            continue;
                        }
                        
                        // The label above is drawn first and advances currY, so the bars start
                        // below it.
                        if (textPosition.Equals((int)OposPrinter.PTR_BC_TEXT_ABOVE))
                        {
                            PrintBarcodeLabel(barcode, g, ref currY);
                        }

                        // Bar height comes from BarcodeHeightMM, not from the design. The third
                        // design field becomes the module width: 40 gives 40 / 20 = 2.0 mm, and
                        // the default 8 gives 0.4 mm.
                        Barcode myBarcode = new Barcode(barcode, typ);
                        myBarcode.Height = m_barcodeHeightMM;
                        myBarcode.BarWidth = barcodeHeight / 20f;
                        myBarcode.GenerateBarcode();

                        // Total width is the encoded module count times the module width. A
                        // too-wide code is scaled to the line and rounded to 0.1 mm: 110 modules
                        // at 1.0 mm on a 66 mm line gives 0.6 mm and 66 mm.
                        float barcodeWidth = myBarcode.EncodedValue.Length * myBarcode.BarWidth;
                        if (barcodeWidth > printLineWidth)
                        {
                            myBarcode.BarWidth = myBarcode.BarWidth * (printLineWidth / barcodeWidth);
                            myBarcode.BarWidth = (float)Math.Round(myBarcode.BarWidth, 1);
                            barcodeWidth = myBarcode.EncodedValue.Length * myBarcode.BarWidth;
                        }
                        // Horizontal position is (paper width - barcode width + left margin) / 2,
                        // e.g. (70 - 40 + 2) / 2 = 16 mm for a 40 mm code.
                        float barcodeCurrX = (m_paperWidthMM - barcodeWidth + m_printLeftMargin) / 2;
                        myBarcode.DrawBarcode(g, barcodeCurrX, currY);
                        currY += m_barcodeHeightMM + m_lineSpacingMM;
                        
                        if (textPosition.Equals((int)OposPrinter.PTR_BC_TEXT_BELOW))
                        {
                            PrintBarcodeLabel(barcode, g, ref currY);
                        }

                    }
                    catch (Exception ex)
                    {
                        // A barcode that fails to encode or draw is recorded for GetErrorReport,
                        // and rendering continues with the next line; this line is still marked
                        // printed.
                        m_lastError = ex.Message;
                        m_lastException = ex;
                    }
                }
                rectangles = new List<RectangleF>();

                // Only text lines produce parts; bitmap and barcode lines reach this loop with an
                // empty list and go straight to being marked printed.
                foreach (PrintLinePart printLinePart in printLineParts)
                {
                    if (m_printText)
                    {
                        if (m_fontEsc.ContainsKey(printLinePart.FontType))
                            g.DrawString(m_fontEsc[printLinePart.FontType], m_controlAFont, Brushes.Black, printLinePart.DesignRect);
                        // Separator parts get four copies of their text, and the part's format is
                        // switched to no wrapping and no trimming so the extra copies do not wrap
                        // onto further rows.
                        if (printLinePart.Text.StartsWith(m_seperatorDetector))
                        {
                            StringBuilder st = new StringBuilder();
                            for (int i = 0; i < 4; i++)
                                st.Append(printLinePart.Text);
                            printLinePart.StrFormat.FormatFlags = StringFormatFlags.NoWrap;
                            printLinePart.StrFormat.Trimming = StringTrimming.None;
                            g.DrawString(st.ToString(), printLinePart.Font, Brushes.Black, printLinePart.DesignRect, printLinePart.StrFormat);
                        }
                        else
                        {
                            g.DrawString(printLinePart.Text, printLinePart.Font, Brushes.Black, printLinePart.DesignRect, printLinePart.StrFormat);
                        }
                    }
                    if (m_printDesignRectangles)
                        rectangles.Add(printLinePart.DesignRect);
                }
                // Marked after drawing, so a line interrupted by the page check above stays
                // pending and is drawn first on the next page.
                line.Printed = true;
                if (m_printDesignRectangles && rectangles.Count > 0)
                {
                    // Design rectangles are outlined with a 0.1 mm pen after all parts of the line
                    // are drawn.
                    using (Pen p = new Pen(Brushes.Black, 0.1f))
                    {
                        g.DrawRectangles(p, rectangles.ToArray());
                    }
                }
            } //foreach (PrintBufferLine line in m_printBuffer.Where((w) => !w.Printed))
            // Every pending line fit on this page, so there are no more pages.
            return false;
        }

        /// <summary>
        /// Computes where an image goes: pixels / DPI * 24.5 gives millimetres (600 px at 300 dpi =
        /// 49 mm). The double logo sizes double width and/or height, and an image wider than the
        /// line is scaled down uniformly to the line width. The alignment is read from img.Tag, so
        /// the image must carry a LogoAlign there.
        /// </summary>
        private RectangleF GetImageRectangleMM(Image img, float lineWidthMM, float xDpi, float yDpi, float y)
        {
            float bitmapWidthMM = img.Size.Width / xDpi * 24.5f;
            float bitmapHeightMM = img.Size.Height / yDpi * 24.5f;

            if (m_logoSize == LogoSize.LOGO_SIZE_DOUBLE_WIDTH || m_logoSize == LogoSize.LOGO_SIZE_DOUBLE)
                bitmapWidthMM *= 2;

            if (m_logoSize == LogoSize.LOGO_SIZE_DOUBLE_HEIGHT || m_logoSize == LogoSize.LOGO_SIZE_DOUBLE)
                bitmapHeightMM *= 2;

            if (bitmapWidthMM > lineWidthMM)
            {
                float scale = bitmapWidthMM / lineWidthMM;
                bitmapWidthMM = bitmapWidthMM / scale;
                bitmapHeightMM = bitmapHeightMM / scale;
            }

            LogoAlign bitmapAlign = (LogoAlign)img.Tag;
            float bitmapCurrX = 0;
            if (bitmapAlign == LogoAlign.LOGO_ALIGN_CENTER)
            {
                // Centered: (66 - 49) / 2 + 2 = 10.5 mm for a 49 mm image on a 66 mm line with a 2
                // mm left margin. Left alignment, or any other value, leaves x at 0.
                bitmapCurrX = (lineWidthMM - bitmapWidthMM) / 2 + m_printLeftMargin;
            }
            else if (bitmapAlign == LogoAlign.LOGO_ALIGN_RIGHT)
            {
                bitmapCurrX = lineWidthMM - bitmapWidthMM + m_printLeftMargin;
            }
            return new RectangleF(bitmapCurrX, y, bitmapWidthMM, bitmapHeightMM);
        }

        private float PointsToMM(float points)
        {
            return points * POINTS_PER_MM;
        }

        private float MMToPoints(float mm)
        {
            return mm / POINTS_PER_MM;
        }

        /// <summary>
        /// Centers the barcode text across the whole paper width starting at x 0, not between the
        /// margins. The box is the font size in mm plus 2 (6 pt gives 2.12 + 2 = 4.12 mm), and y
        /// advances by that plus the line spacing.
        /// </summary>
        private void PrintBarcodeLabel(string barcode, Graphics g, ref float y)
        {
            StringFormat strFormat = new StringFormat();
            strFormat.Alignment = StringAlignment.Center;
            float labelHeight = PointsToMM(m_barcodeTextFont.Size) + 2f;
            g.DrawString(barcode, m_barcodeTextFont, Brushes.Black, new RectangleF(0, y, m_paperWidthMM, labelHeight), strFormat);
            y = y + (labelHeight + m_lineSpacingMM);
        }

        /// <summary>
        /// Splits a text line into drawable parts. With no design, one part spans the whole line.
        /// Otherwise the design is a column mask: '#' opens or extends a field, a letter extends it
        /// and sets alignment (C centers, R or N right-align, any other letter left-aligns), and
        /// any other character closes it. Each closed field takes the text characters at the same
        /// indices.
        /// </summary>
        private void CreatePrintLineParts(float lineWidthMM, float x, float y, PrintBufferLine line, ref List<PrintLinePart> parts, Font font, Graphics g)
        {
            // Cell width in millimetres, e.g. 66 / 40 = 1.65 mm; wide and wide-high lines double
            // it to 3.3 mm, so their design columns map to wider cells.
            float cWidthMM = lineWidthMM / m_printLineChars;
            if (line.FontType == FontType.FONT_TYPE_WIDE || line.FontType == FontType.FONT_TYPE_WIDE_HIGH)
                cWidthMM *= 2;
            PrintLinePart part;

            if (string.IsNullOrEmpty(line.Design))
            {
                if (m_printText)
                    part.Text = line.Text;
                else
                    part.Text = "";
                // Height is the font size in mm plus spacing while no fixed line height is set;
                // otherwise it is the fixed height plus spacing, doubled first for high and
                // wide-high lines.
                part.DesignRect = new RectangleF(x, y, lineWidthMM, m_lineHeightMM == 0 ? PointsToMM(font.Size) + m_lineSpacingMM : line.FontType == FontType.FONT_TYPE_HIGH || line.FontType == FontType.FONT_TYPE_WIDE_HIGH ? (m_lineHeightMM * 2) + m_lineSpacingMM : m_lineHeightMM + m_lineSpacingMM);
                part.Font = font;
                StringFormat sf = new StringFormat();
                sf.FormatFlags = StringFormatFlags.FitBlackBox | StringFormatFlags.MeasureTrailingSpaces | StringFormatFlags.NoWrap | StringFormatFlags.NoClip;
                sf.Trimming = StringTrimming.None;

                part.StrFormat = sf;
                part.FontType = line.FontType;

                parts.Add(part);
            }
            else
            {
                StringFormat strFormat = new StringFormat();
                strFormat.FormatFlags = StringFormatFlags.FitBlackBox | StringFormatFlags.MeasureTrailingSpaces | StringFormatFlags.NoWrap | StringFormatFlags.NoClip;
                strFormat.Trimming = StringTrimming.None;
                int printStart = -1;
                int printEnd = -1;
                // Example: design "####  ###R" with text "Milk  2.50". Index 4 closes field 0..3,
                // giving "Milk" at x + 0 with width 6.6 mm. Indices 6..8 open the next field, 'R'
                // at 9 extends it and right-aligns it, and the final block after the loop emits
                // "2.50" at x + 9.9 mm.
                for (int i = 0;i < line.Design.Length;i++)
                {
                    if (char.IsLetter(line.Design[i]))
                    {
                        // Alignment stays on the current format object until a part is emitted, so
                        // a letter placed before a field's first '#' also sets that field's
                        // alignment.
                        if (line.Design[i] == 'C') //Center
                        {
                            strFormat.Alignment = StringAlignment.Center;
                        }
                        else if (line.Design[i] == 'R' || line.Design[i] == 'N') //Right + Number
                        {
                            strFormat.Alignment = StringAlignment.Far;
                        }
                        else
                        {
                            strFormat.Alignment = StringAlignment.Near;
                        }
                        printEnd = i;
                    } //if (char.IsLetter(line.Design[i]))
                    else if (line.Design[i] == '#')
                    {
                        // A new field starts with printEnd at -1, so a lone '#' followed by a
                        // space never satisfies printEnd > printStart and produces no part.
                        if (printStart == -1)
                        {
                            printStart = i;
                            printEnd = -1;
                        }
                        else
                        {
                            printEnd = i;
                        }
                    } //if (line.Design[i] == '#')
                    else
                    {
                        if (printStart >= 0 && printEnd > printStart)
                        {
                            // Text shorter than the field is clamped at its last character; a
                            // field starting beyond the text, or PrintText off, still gets a
                            // rectangle but with empty text.
                            if (m_printText && printStart < line.Text.Length)
                            {
                                if (printEnd >= line.Text.Length)
                                    printEnd = line.Text.Length -1;
                                // Right-aligned fields drop leading spaces so numbers sit against
                                // the right edge of their cells.
                                if (strFormat.Alignment == StringAlignment.Far)
                                    part.Text = line.Text.Substring(printStart, printEnd - printStart + 1).TrimStart();
                                else
                                    part.Text = line.Text.Substring(printStart, printEnd - printStart + 1);
                            }
                            else
                                part.Text = "";
                            float prWidthMM = (printEnd - printStart + 1) * cWidthMM;
                            part.DesignRect = new RectangleF(x + (printStart * cWidthMM), y, prWidthMM, m_lineHeightMM == 0 ? PointsToMM(font.Size) + m_lineSpacingMM : line.FontType == FontType.FONT_TYPE_HIGH || line.FontType == FontType.FONT_TYPE_WIDE_HIGH ? (m_lineHeightMM * 2) + m_lineSpacingMM : m_lineHeightMM + m_lineSpacingMM);
                            part.Font = font;
                            part.StrFormat = strFormat;
                            part.FontType = line.FontType;
                            parts.Add(part);
                            // Each emitted part keeps its own format object, so a fresh one is
                            // created for the next field and alignments do not carry over between
                            // parts.
                            strFormat = new StringFormat();
                            strFormat.FormatFlags = StringFormatFlags.FitBlackBox | StringFormatFlags.MeasureTrailingSpaces | StringFormatFlags.NoWrap | StringFormatFlags.NoClip;
                            strFormat.Trimming = StringTrimming.None;
                        }
                        printStart = -1;
                        printEnd = -1;
                    }

                    
                } //for (int i = 0;i < line.Design.Length;i++)
                
                // A field running to the end of the design has no closing character, so it is
                // emitted here after the scan.
                if (printStart >= 0 && printEnd > printStart)
                {
                    if (m_printText && printStart < line.Text.Length)
                    {
                        if (printEnd >= line.Text.Length)
                            printEnd = line.Text.Length-1;
                        if (strFormat.Alignment == StringAlignment.Far)
                            part.Text = line.Text.Substring(printStart, printEnd - printStart + 1).TrimStart();
                        else
                            part.Text = line.Text.Substring(printStart, printEnd - printStart + 1);
                    }
                    else
                        part.Text = "";
                    float prWidthMM = (printEnd - printStart + 1) * cWidthMM;
                    part.DesignRect = new RectangleF(x + (printStart * cWidthMM), y, prWidthMM, m_lineHeightMM == 0 ? PointsToMM(font.Size) + m_lineSpacingMM : line.FontType == FontType.FONT_TYPE_HIGH || line.FontType == FontType.FONT_TYPE_WIDE_HIGH ? (m_lineHeightMM * 2) + m_lineSpacingMM : m_lineHeightMM + m_lineSpacingMM);
                    part.Font = font;
                    part.StrFormat = strFormat;
                    part.FontType = line.FontType;
                    parts.Add(part);
                }


            } //if (string.IsNullOrEmpty(line.Design)) {} else ...
        }

        /// <summary>
        /// Called by PrintDocument for every page during Print(); each call renders from the first
        /// pending line, and printing continues while PrintToGraphics reports that lines did not
        /// fit.
        /// </summary>
        private void m_pdPrint_PrintPage(object sender, PrintPageEventArgs e)
        {
            e.HasMorePages = PrintToGraphics(e.Graphics, e.PageSettings.PrintableArea);
        }

        /// <summary>
        /// The design argument is not used. Bitmap, barcode and unknown types get the normal font,
        /// which drives their page-break check and the fallback height estimate.
        /// </summary>
        private Font GetFontFromType(FontType fontType, string design)
        {
            if (fontType == FontType.FONT_TYPE_NORMAL)
            {
                return m_fontNormal;
            }
            if (fontType == FontType.FONT_TYPE_BOLD)
            {
                return m_fontBold;
            }
            if (fontType == FontType.FONT_TYPE_HIGH)
            {
                return m_fontHigh;
            }
            if (fontType == FontType.FONT_TYPE_WIDE)
            {
                return m_fontWide;
            }
            if (fontType == FontType.FONT_TYPE_WIDE_HIGH)
            {
                return m_fontWideHigh;
            }
            if (fontType == FontType.FONT_TYPE_ITALIC)
            {
                return m_fontItalic;
            }
            return m_fontNormal;
        } 


        #endregion // Print

        /// <summary>
        /// Of the logo settings below, only LogoSize changes output, through GetImageRectangleMM;
        /// the other values are stored and returned, and bitmap alignment comes from the SetBitmap
        /// argument.
        /// </summary>
        public string Logo
        {
            get { return m_logo; }
            set { m_logo = value; }
        }

        public int BitmapNo
        {
            get { return m_bitmapNo; }
            set { m_bitmapNo = value; }
        }

        public LogoType LogoType
        {
            get { return m_logoType; }
            set { m_logoType = value; }
        }

        public LogoAlign LogoAlign
        {
            get { return m_logoAlign; }
            set { m_logoAlign = value; }
        }

        public LogoSize LogoSize
        {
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
            get { return m_leftMarginOnReceipt; }
            // Clamped to 0..40 (e.g. 55 becomes 40, -3 becomes 0); the two line-feed properties
            // use the same bounds.
            set { m_leftMarginOnReceipt = Math.Min(Math.Max(value, 0), DEFAULT_CHARACTERS_PER_LINE); }
        }

        public int CutPercentage
        {
            get { return m_cutPercentage; }
            // Clamped to 0..100; CutPaper does not read it.
            set { m_cutPercentage = Math.Min(Math.Max(value, 0), 100); }
        }

        public int LineFeedsAtReceiptEnd
        {
            get { return m_lineFeedsAtReceiptEnd; }
            set { m_lineFeedsAtReceiptEnd = Math.Min(Math.Max(value, 0), DEFAULT_CHARACTERS_PER_LINE); }
        }

        public int LineFeedsAtInvoiceTop
        {
            get { return m_lineFeedsAtInvoiceTop; }
            set { m_lineFeedsAtInvoiceTop = Math.Min(Math.Max(value, 0), DEFAULT_CHARACTERS_PER_LINE); }
        }

        public int CharacterSet
        {
            get
            {
                // Reports the system's default ANSI code page; assignments are ignored.
                return Encoding.Default.WindowsCodePage;
            }
            set { }
        }

        public string CharacterSetList
        {
            get { return CharacterSet.ToString(); }
        }

        public int MapMode
        {
            get
            {
                // Always 1, and assignments are ignored.
                return 1;
            }
            set { }
        }

        public int DocumentInsertRemovalTimeout
        {
            get { return m_documentInsertRemovalTimeout; }
            set { m_documentInsertRemovalTimeout = value; }
        }

        /// <summary>
        /// Reports success without doing anything, while CapRecPapercut reports no paper cut.
        /// </summary>
        public bool CutPaper(int pPercentage)
        {
            return true;
        }

        public bool StartPrintJob(int station, int transactionType)
        {
            // Uses a timeout of 5, which StartPrintJobEx does not read.
            return StartPrintJobEx(station, transactionType, 5);
        }

        /// <summary>
        /// Order matters: the queue check can throw before anything else happens; the buffer is
        /// cleared even when the method then returns false for a closed printer; and print-to-file
        /// mode needs no opened device.
        /// </summary>
        public bool StartPrintJobEx(int station, int transactionType, int timeout)
        {
            CheckPrintQueue(true);
            m_lastAction = DeviceAction.StartPrintJobEx;
            if (!m_initialized)
            {
                m_lastError = "MelriVik WinPrinter has not been Initialzed";
                return false;
            }
            if (string.IsNullOrEmpty(m_documentName))
                m_documentName = Guid.NewGuid().ToString();        
            m_printBuffer.Clear();

            if (!m_printToFile && !m_opened)
            {
                m_lastError = winPrinterName + " is closed";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Renders to a file once: the folder, name and type passed in stay set afterwards, and
        /// only PrintToFile is restored. A null folderPath throws from the FolderPath setter before
        /// anything is rendered.
        /// </summary>
        public bool EndPrintJob(bool pCutPaper, string folderPath, string documentName, string fileType)
        {
            bool printToFile = m_printToFile;
            PrintToFile = true;
            FolderPath = folderPath;
            DocumentName = documentName;
            FileType = fileType;
            bool result = EndPrintJob(pCutPaper);
            PrintToFile = printToFile;
            return result;
        }

        private Size GetPrintAreaSize()
        {
            // Millimetres to pixels: 300 / 24.5 * 70 = 857.1 px, truncated and then raised by one
            // to 858 so the rounding never cuts off the last column or row.
            float width = m_xdpi / 24.5f * m_paperWidthMM;
            float height = m_ydpi / 24.5f * GetPrintBufferHeightMM(m_printBuffer);
            height += m_ydpi / 24.5f * (m_printTopMargin + m_printBottomMargin);

            return new Size((int)width + 1, (int)height + 1);
        }

        /// <summary>
        /// Generate the print image (When PrintToFile) or dispatch the print job to the printer
        /// </summary>
        public bool EndPrintJob(bool pCutPaper)
        {
            m_lastAction = DeviceAction.EndPrintJob;
            try
            {
                // File mode renders the whole buffer in a single PrintToGraphics call with the
                // pixel size as the printable area, ignoring its more-pages result, then saves
                // only when a folder is set, e.g. folder + "receipt" + ".bmp".
                if (m_printToFile)
                {
                    if (m_bmp != null)
                        m_bmp.Dispose();

                    Size printAreaSize = GetPrintAreaSize();

                    m_bmp = new Bitmap(printAreaSize.Width, printAreaSize.Height);
                    m_bmp.SetResolution(m_xdpi, m_ydpi);
                    Graphics g = Graphics.FromImage(m_bmp);
                    RectangleF rect = new RectangleF(1, 1, m_bmp.Size.Width, m_bmp.Size.Height);

                    PrintToGraphics(g, rect);

                    if (!string.IsNullOrEmpty(m_folderPath))
                    {
                        m_bmp.Save(m_folderPath + m_documentName + m_fileType);
                    }
                }
                else
                {
                    // Print() raises PrintPage for each page and returns when the job has been
                    // handed to the spooler.
                    m_pdPrint.DocumentName = m_documentName;
                    m_pdPrint.Print();
                }
                    
            }
            catch (Exception ex)
            {
                m_lastError = ex.Message;
                // Records the message plus a report of the last buffer line being rendered and
                // returns false instead of throwing.
                m_lastErrorExtended = GetErrorReport(false, false);
                return false;
            }
            // The after-print queue check runs outside the try block, so a queue error found after
            // printing surfaces as an exception rather than as false.
            if (!m_printToFile)
                CheckPrintQueue(false);
            return true;
        }
        
        /// <summary>
        /// Estimates the buffer height in mm for sizing the file bitmap. Text lines use the fixed
        /// line height (doubled for high types) or the font size; barcodes use BarcodeHeightMM;
        /// bitmaps use the image height at Xdpi/Ydpi plus 2 mm; spacing is added per line. Ten 9.5
        /// pt lines give 10 * (3.35 + 0.5) = 38.5 mm.
        /// </summary>
        public float GetPrintBufferHeightMM(List<PrintBufferLine> printBuffer)
        {
            float height = 0;
            foreach (PrintBufferLine line in printBuffer)
            {
                Font font = GetFontFromType(line.FontType, line.Design);

                if ((int)line.FontType <= (int)FontType.FONT_TYPE_ITALIC)
                {
                    if (m_lineHeightMM > 0)
                    {
                        if (line.FontType == FontType.FONT_TYPE_HIGH || line.FontType == FontType.FONT_TYPE_WIDE_HIGH)
                            height += (m_lineHeightMM * 2);
                        else
                            height += m_lineHeightMM;
                    }
                    else
                        height += PointsToMM(font.Size);
                }
                else if (line.FontType == FontType.FONT_TYPE_BARCODE)
                    height += m_barcodeHeightMM;
                else if (line.FontType == FontType.FONT_TYPE_BITMAP)
                {
                    int bitmapNo;
                    if (int.TryParse(line.Design, out bitmapNo) && m_imageList.ContainsKey(bitmapNo) && m_imageList[bitmapNo] != null)
                        height += GetImageRectangleMM(m_imageList[bitmapNo], m_paperWidthMM - m_printLeftMargin - m_printRightMargin, m_xdpi, m_ydpi, 0).Height + 2;
                }
                else
                    height += PointsToMM(font.Size);

                height += m_lineSpacingMM;

            } //foreach (PrintBufferLine line in printBuffer)
            
            return height;
        }

        private string PreProcessDesignText(string designText)
        {
            //To decide, whether if we should remove prior leading space and trailing spaces:
            // if the 2 conditions are full filled:
            //      1: = string contains #T
            //      2: string does not contain "#T.*#T"
            //          meaning only 1 area with #T

            //The reason for this, is that we only wants to address the running balance, which is always on the first line.
            //If having #T..#T in more that 1 line, it would be more complicated. 
            //IE we would not know what the Design should look like, because it can be
            //#T ########TT#######
            //#T     ################ TT################
            //#T             ########## TT ################
            //#T                  #################
            //#T       ##################
            //#T   ######################
            //#T########################################TT

            //and we have to consider all these cases, to make the string readable.

            //For the Balance line it will just be:
            //T       #################
            //T       ##################           (or we would have to consider all cases.)

            //We also dont want to touch postive numbers with the leading T
            // (because it would then misalign the number)

            if (designText.Contains("#T"))
            {
                int pos1;
                int pos2;

                // Only a design with two "#T" markers, without another letter or digit between
                // them, is rewritten; designs without "#T" are returned unchanged.
                if (StringHas2TSyndrom(designText, out pos1, out pos2))
                {
                    designText = JoinTSections(designText, pos1, pos2);
                }
            }
            return designText;
        }

        /// <summary>
        /// Keeps the text up to p1, replaces everything from p1 up to p2 with '#', and keeps the
        /// rest: "#T  #T####" with p1 = 2 and p2 = 6 becomes "#T########", one continuous field.
        /// </summary>
        private string JoinTSections(string designText, int p1, int p2)
        {
            StringBuilder sb = new StringBuilder(designText.Substring(0, p1));
            sb.Append('#', p2 - p1);
            sb.Append(designText.Substring(p2));

            return sb.ToString();
        }

        /// <summary>
        /// Finds "#T" pairs and returns the index after each T: for "#T  #T####" pos1 is 2 and pos2
        /// is 6. Any character other than '#', space or 'T' resets both flags, so "#T  N #T" yields
        /// false, and a third pair moves pos2 further right.
        /// </summary>
        private bool StringHas2TSyndrom(string designText, out int pos1, out int pos2)
        {
            char prev = '\0';
            bool foundStart = false;
            bool foundEnd = false;
            pos1 = -1;
            pos2 = -1;

            for (int i = 0; i < designText.Length; i++)
            {
                char curr = designText[i];

                if (prev == '#' && curr == 'T')
                {
                    if (foundStart)
                    {
                        pos2 = i + 1;
                        foundEnd = true;
                    }
                    else
                    {
                        pos1 = i + 1;
                        foundStart = true;
                    }
                }
                //if a char appears that can only exist in <1 TT 2>
                else if (curr != '#' && curr != ' ' && curr != 'T')
                {
                    foundStart = false;
                    foundEnd = false;
                }

                prev = curr;
            }

            if (foundStart & foundEnd)
            {
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Preprocesses the design and queues the line; the station number is stored in the
        /// LineWidth property. A null design throws inside the try and is reported as false with
        /// the message in the last error.
        /// </summary>
        private bool AddPrintLine(int station, string text, FontType fontType, string design)
        {
            try
            {
                design = PreProcessDesignText(design);
                m_printBuffer.Add(new PrintBufferLine { LineWidth = station, Text = text, Design = design, FontType = fontType});
                return true;
            }
            catch (Exception ex)
            {
                m_lastError = ex.Message;
                return false;
            }
        }

        public bool PrintNormal(int station, string text)
        {
            return PrintNormal(station, text, FontType.FONT_TYPE_NORMAL);
        }

        public bool PrintNormal(int station, string text, FontType fontType)
        {
            return PrintNormal(station, text, fontType, "");
        }

        public bool PrintNormal(int station, string text, FontType fontType, string design)
        {
            m_lastAction = DeviceAction.PrintNormal;
            return AddPrintLine(station, text, fontType, design);
        }

        /// <summary>
        /// Packs the arguments as "type,textPos,width,height". PrintToGraphics turns the third
        /// field (the width) into the module width and reads the height field into a variable that
        /// is never used; the drawn height comes from BarcodeHeightMM.
        /// </summary>
        public bool PrintBarcode(int station, string barcodeData, int width, int height, int bcType, int bcTextPos)
        {
            m_lastAction = DeviceAction.PrintBarcode;
            string design = bcType.ToString()+ "," + bcTextPos.ToString() + "," + width.ToString() + "," + height.ToString() ;
            return AddPrintLine(station, barcodeData, FontType.FONT_TYPE_BARCODE, design);
        }

        /// <summary>
        /// Replacing an existing number disposes and removes the old image before loading the new
        /// file, so a failed load leaves that number empty. The alignment is kept in the image's
        /// Tag for GetImageRectangleMM.
        /// </summary>
        public bool SetBitmap(int bitmapNo, int station, string filename, LogoAlign alignment)
        {
            m_lastAction = DeviceAction.SetBitmap;
            try
            {
                //setting bitmaps that are already exist with the same BitmapNo
                if (m_imageList.ContainsKey(bitmapNo))
                {
                    if (m_imageList[bitmapNo] != null)
                        m_imageList[bitmapNo].Dispose();
                    m_imageList.Remove(bitmapNo);
                }
                Image img = Image.FromFile(filename);
                img.Tag = alignment;
                m_imageList.Add(bitmapNo, img);
                return true;
            }
            catch (Exception ex)
            {
                m_lastError = ex.Message;
                return false;
            }
        }

        public bool PrintBitmap(int station, int bitmapNo)
        {
            m_lastAction = DeviceAction.PrintBitmap;
            // Only the number is queued; the image is looked up at render time, so calling
            // SetBitmap for the same number before EndPrintJob changes what prints.
            return AddPrintLine(station, "", FontType.FONT_TYPE_BITMAP, bitmapNo.ToString());
        }

        /// <summary>
        /// Queues nothing and reports success.
        /// </summary>
        public bool PrintFlashedBitmap(int station, int bitmapNo, LogoAlign alignment, LogoSize size)
        {
            m_lastAction = DeviceAction.PrintBitmap;
            return true;
        }

        /// <summary>
        /// Rotation is not supported; the method always returns false.
        /// </summary>
        public bool RotatePrint(int station, int direction)
        {
            m_lastAction = DeviceAction.RotatePrint;
            return false;
        }

        /// <summary>
        /// Each argument may hold a bracketed marker followed by a font string, e.g.
        /// "[AB];Arial;10". CreateEscapeChar removes the marker through ref, and the remaining text
        /// is parsed as that font type's font; a font string that fails to parse leaves the old
        /// font. Markers are cleared first, so each call replaces all previous ones.
        /// </summary>
        public bool SetEscChars(string norm, string bold, string wide, string high, string wide_high, string italic)
        {
            m_fontEsc.Clear();

            string esc = CreateEscapeChar(ref norm);
            if (!string.IsNullOrEmpty(esc))
                m_fontEsc.Add(FontType.FONT_TYPE_NORMAL, esc);
            Font font = ConvertStringToFont(norm);
            if (font != null)
                m_fontNormal = font;

            esc = CreateEscapeChar(ref bold);
            if (!string.IsNullOrEmpty(esc))
                m_fontEsc.Add(FontType.FONT_TYPE_BOLD, esc);
            font = ConvertStringToFont(bold);
            if (font != null)
                m_fontBold = font;
    
            esc = CreateEscapeChar(ref wide);
            if (!string.IsNullOrEmpty(esc))
                m_fontEsc.Add(FontType.FONT_TYPE_WIDE, esc);
            font = ConvertStringToFont(wide);
            if (font != null)
                m_fontWide = font;

            esc = CreateEscapeChar(ref high);
            if (!string.IsNullOrEmpty(esc))
                m_fontEsc.Add(FontType.FONT_TYPE_HIGH, esc);
            font = ConvertStringToFont(high);
            if (font != null)
                m_fontHigh = font;

            esc = CreateEscapeChar(ref wide_high);
            if (!string.IsNullOrEmpty(esc))
                m_fontEsc.Add(FontType.FONT_TYPE_WIDE_HIGH, esc);
            font = ConvertStringToFont(wide_high);
            if (font != null)
                m_fontWideHigh = font;

            esc = CreateEscapeChar(ref italic);
            if (!string.IsNullOrEmpty(esc))
                m_fontEsc.Add(FontType.FONT_TYPE_ITALIC, esc);
            font = ConvertStringToFont(italic);
            if (font != null)
                m_fontItalic = font;         
            
            return true;
        }

        private string ConvertFontToString(Font font)
        {
            // Joins family, point size and style with semicolons; the size uses the current
            // culture's number formatting.
            return font.FontFamily.ToString() + ";" + font.Size.ToString() + ";" + font.Style.ToString();
        }

        /// <summary>
        /// Parses "family;size;style". The size may end in mm, e.g. "Arial;3mm;bold italic" gives 3
        /// / 0.3528 = 8.5 pt Bold|Italic. With only a family the font is 9.5 pt regular. Any
        /// exception, including the one Font throws for a size that parsed to 0, returns null so
        /// callers keep their current font.
        /// </summary>
        private Font ConvertStringToFont(string fontText)
        {
            try
            {
                string[] parts = fontText.Split(new[] { ';' });
                if (parts.Count() > 0)
                {
                    string fontFamily = parts[0];
                    float fontSize = 9.5f;
                    bool mmUnit = false;
                    FontStyle fontStyle = FontStyle.Regular;
                    if (parts.Count() > 1)
                    {
                        // A comma decimal separator is accepted by turning it into a point, and
                        // every character except digits and points is stripped, so "9,5" and
                        // "10pt" parse as 9.5 and 10.
                        string fs = parts[1].ToLower().Replace(',', '.');
                        if (fs.EndsWith("mm"))
                        {
                            mmUnit = true;
                        }
                        float.TryParse(System.Text.RegularExpressions.Regex.Replace(fs, "[^0-9.]", ""), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out fontSize);
                    }
                    if (parts.Count() > 2)
                    {
                        fontStyle = FontStyle.Regular;
                        // Style words are found by substring match in any case and combined; text
                        // containing none of them gives Regular.
                        if (parts[2].ToLower().Contains("bold"))
                            fontStyle |= FontStyle.Bold;
                        if (parts[2].ToLower().Contains("italic"))
                            fontStyle |= FontStyle.Italic;
                        if (parts[2].ToLower().Contains("strikeout"))
                            fontStyle |= FontStyle.Strikeout;
                        if (parts[2].ToLower().Contains("underline"))
                            fontStyle |= FontStyle.Underline;
                    }
                    if (mmUnit)
                        fontSize = fontSize / POINTS_PER_MM;
                    return new Font(fontFamily, fontSize, fontStyle, GraphicsUnit.Point);
                }
                return null;
            }
            catch (Exception) 
            {
                    return null;
            }
        }

        /// <summary>
        /// Removes the bracketed marker from input and returns the text between the brackets.
        /// "[AB];Arial" returns "AB" and leaves "Arial"; "[A][B]Arial" returns "AB"; input without
        /// '[' or ']' returns an empty string and is left unchanged.
        /// </summary>
        private string CreateEscapeChar(ref string input)
        {
            if (!input.Contains("["))
                return "";
            int start = input.IndexOf('[');
            int end = input.LastIndexOf(']');
            if (end < 0)
                return "";
            // A semicolon right after the last ']' is removed together with the marker, so the
            // remainder starts directly with the font family.
            if (end + 1 < input.Length && input[end + 1] == ';')
                end++;
            string esc = input.Substring(start, end - start);
            input = input.Remove(start, end - start + 1);
            StringBuilder sb = new StringBuilder();
            foreach (string part in esc.Split(new [] { '[', ']' }, StringSplitOptions.RemoveEmptyEntries))
                sb.Append(part);
            return sb.ToString();
        }

        public void UpdateStatusMessage(string message)
        {
            PrinterDataEvent(message);
        }

        public bool InsertPage()
        {
            m_lastAction = DeviceAction.BeginInsertion;
            // Only the last assignment is kept; page insertion is not supported, and the method
            // returns false.
            m_lastAction = DeviceAction.InsertPageAction;
            return false;
        }

        public bool RemovePage()
        {
            m_lastAction = DeviceAction.BeginRemoval;
            // Only the last assignment is kept; page removal is not supported, and the method
            // returns false.
            m_lastAction = DeviceAction.RemovePageAction;
            return false;
        }

        /// <summary>
        /// The capability flags are fixed values: station, barcode and bitmap support report true,
        /// while paper cut, rotation and character-set mapping report false.
        /// </summary>
        public bool CapSlpPresent
        {
            get { return true; }
        }

        public bool CapJrnPresent
        {
            get { return true; }
        }

        public bool CapRecBarCode
        {
            get { return true; }
        }

        public bool CapSlpBarCode
        {
            get { return true; }
        }

        public bool CapRecBitmap
        {
            get { return true; }
        }

        public bool CapSlpBitmap
        {
            get { return true; }
        }

        public bool CapRecPapercut
        {
            get { return false; }
        }

        public bool CapRecRotate180
        {
            get { return false; }
        }

        public bool CapRecLeft90
        {
            get { return false; }
        }

        public bool CapRecRight90
        {
            get { return false; }
        }

        public bool CapSlpRotate180
        {
            get { return false; }
        }

        public bool CapSlpLeft90
        {
            get { return false; }
        }

        public bool CapSlpRight90
        {
            get { return false; }
        }

        public bool CapMapCharacterset
        {
            get { return false; }
        }

        public bool MapCharacterset
        {
            get { return false; }
            set { }
        }

        public int RecLineChars
        {
            get { return m_printLineChars; }
            set
            {
                // Negative values become 0; DirectIO 913 passes only positive values.
                m_printLineChars = Math.Max(0, value);
            }
        }

        public string RecLineCharsList
        {
            get { return m_printLineChars.ToString(); }
        }

        /// <summary>
        /// The slip and journal line widths are fixed at zero.
        /// </summary>
        public int SlpLineChars { get { return 0; } }

        public string SlpLineCharsList { get { return "0"; } }

        public int JrnLineChars { get { return 0; } }

        public string JrnLineCharsList { get { return "0"; } }

        public bool DeviceEnabled
        {
            // Set by EnableDevice and cleared by DisableDevice and CloseDevice; the print calls
            // shown here do not check it.
            get { return m_enabled; }
        }

        /// <summary>
        /// Resolves DeviceName to an installed printer by case-insensitive comparison. An exact
        /// name wins even when it appears later in the list; otherwise the first printer whose name
        /// contains DeviceName is used, e.g. "receipt" picks "Receipt" over an earlier "Receipt A".
        /// A null DeviceName throws inside the try and returns false.
        /// </summary>
        public bool OpenDevice()
        {
            m_lastAction = DeviceAction.OpenAction;
            if (!m_initialized)
            {
                m_lastError = "MelriVik WinPrinter has not been Initialzed";
                return false;
            } 
            try
            {
                m_windowsPrinterName = "";

                string lowerCaseDeviceName = DeviceName.ToLower();

                foreach (String sPrinterName in PrinterSettings.InstalledPrinters)
                {
                    if (sPrinterName.ToLower().Equals(lowerCaseDeviceName))
                    {
                        m_windowsPrinterName = sPrinterName;
                    }
                    else if (string.IsNullOrEmpty(m_windowsPrinterName) && sPrinterName.ToLower().Contains(lowerCaseDeviceName))
                    {
                        m_windowsPrinterName = sPrinterName;
                    }
                }

                if (string.IsNullOrEmpty(m_windowsPrinterName))
                {
                    m_lastError = "No Printer found containing the text [" + DeviceName + "]";
                    return false;
                }

                m_pdPrint.PrinterSettings.PrinterName = m_windowsPrinterName;

                if (!m_pdPrint.PrinterSettings.IsValid)
                {
                    m_lastError = "Printer [" + m_windowsPrinterName + "] is not available.";
                    return false;
                }
                // Removing before adding leaves exactly one PrintPage handler, whether the
                // constructor's subscription is still there or CloseDevice removed it.
                m_pdPrint.PrintPage -= m_pdPrint_PrintPage;
                m_pdPrint.PrintPage += m_pdPrint_PrintPage;
                m_opened = true;
                SetState(OposConstants.DeviceState.Idle);
                return true;
            }
            catch (Exception ex)
            {
                m_lastError = ex.Message;
                return false;
            }           
        }
        
        public bool CloseDevice()
        {
            // Without the handler, a later Print() would not render the buffer.
            m_pdPrint.PrintPage -= m_pdPrint_PrintPage;
            m_lastAction = DeviceAction.CloseAction;
            m_opened = m_claimed = m_enabled = false;
            SetState(OposConstants.DeviceState.Closed);
            return true;
        }

        public bool ClaimDevice()
        {
            // Claiming reopens the device, which repeats the printer lookup.
            if (!OpenDevice()) return false;

            m_lastAction = DeviceAction.ClaimAction;
            m_claimed = true;
            return true;
        }

        public bool ReleaseDevice()
        {
            m_lastAction = DeviceAction.ReleaseAction;
            m_claimed = false;
            return true;
        }

        public bool EnableDevice()
        {
            // OpenDevice runs here and again inside ClaimDevice, so the printer lookup happens
            // twice.
            if (!OpenDevice()) return false;
            if (!ClaimDevice()) return false;

            m_lastAction = DeviceAction.EnableAction;
            m_enabled = true;
            return true;
        }

        public bool DisableDevice()
        {
            m_enabled = false;
            return true;
        }

        /// <summary>
        /// The level argument is not read. In print-to-file mode the method returns true before any
        /// printer check; otherwise it needs an opened device and a printer that PrinterSettings
        /// still reports as valid.
        /// </summary>
        public bool CheckHealth(int level, out string result)
        {
            result = "Failure : ";
            try
            {
                if (!m_initialized)
                {
                    m_lastError = "MelriVik WinPrinter has not been Initialzed";
                    return false;
                } 
                if (m_printToFile)
                    return true;
                 
                if (!m_opened)
                {
                    m_lastError = "Device [" + m_windowsPrinterName + "] not Opened";
                    result += m_lastError;
                    return false;
                }
                if (m_pdPrint.PrinterSettings.IsValid)
                {
                    result = "Success";
                    return true;
                }
                else
                {
                    m_lastError = "Printer [" + m_windowsPrinterName + "] is not available.";
                    result += m_lastError;
                    return false;
                }
            }
            catch (Exception ex)
            {
                m_lastError = ex.Message;
                result += m_lastError;
                return false;
            }

        }

        private void SetState(OposConstants.DeviceState state)
        {
            m_state = state;
        }

        /// <summary>
        /// Exposes the OPOS device state as its integer value.
        /// </summary>
        public override int State { get { return (int)m_state; } }

        public int Xdpi
        {
            get { return m_xdpi; }
            set { m_xdpi = value; }
        }

        public int Ydpi
        {
            get { return m_ydpi; }
            set { m_ydpi = value; }
        }

        public bool PrintToFile
        {
            get { return m_printToFile; }
            set { m_printToFile = value; }
        }

        public string DocumentName
        {
            get { return m_documentName; }
            set { m_documentName = value; }
        }

        public string FolderPath
        {
            get { return m_folderPath; }
            set { 
                m_folderPath = value; 
                // Appends a trailing backslash, e.g. "out" becomes "out\", because EndPrintJob
                // concatenates the folder and the file name directly.
                if (!m_folderPath.EndsWith(@"\"))
                    m_folderPath += @"\";
            }
        }

        public string FileType
        {
            get { return m_fileType; }
            set { 
                m_fileType = value;
                // Adds a leading dot when it is missing, e.g. "png" becomes ".png".
                if (!m_fileType.StartsWith("."))
                    m_fileType = "." + m_fileType;
            }
        }

        public Bitmap BMP
        {
            get { return m_bmp; }
            set { m_bmp = value; }
        }

        public bool PrintText
        {
            get { return m_printText; }
            set { m_printText = value; }
        }

        public bool PrintDesignText
        {
            get { return m_printDesignText; }
            set { m_printDesignText = value; }
        }

        public bool PrintDesignRectangles
        {
            get { return m_printDesignRectangles; }
            set { m_printDesignRectangles = value; }
        }

        public float PaperWidthMM
        {
            get { return m_paperWidthMM; }
            // Not validated here; DirectIO 911 enforces the minimum width.
            set { m_paperWidthMM = value; }
        }

        public float PrintTopMarginMM
        {
            get { return m_printTopMargin; }
            set
            {
                // Negative margins are stored as 0; the other three margin setters do the same.
                if (value < 0)
                    value = 0;
                m_printTopMargin = value;
            }
        }

        public float PrintBottomMarginMM
        {
            get { return m_printBottomMargin; }
            set
            {
                if (value < 0)
                    value = 0;
                m_printBottomMargin = value;
            }
        }

        public float PrintLeftMarginMM
        {
            get { return m_printLeftMargin; }
            set
            {
                if (value < 0)
                    value = 0;
                m_printLeftMargin = value;
            }
        }

        public float PrintRightMarginMM
        {
            get { return m_printRightMargin; }
            set
            {
                if (value < 0)
                    value = 0;
                m_printRightMargin = value;
            }
        }

        /// <summary>
        /// Commands 910 to 912 take hundredths of a millimetre (50 gives 0.5 mm spacing, 8000 gives
        /// an 80 mm paper width), while 906 to 909 and 914 take whole millimetres. Every command
        /// except 999 falls through to the base DirectIO, whose result is returned.
        /// </summary>
        public override bool DirectIO(int command, ref int data, ref string dataString)
        {
            switch (command)
            {
                case 900: //Print With Text
                    // Turning the design overlay on turns normal text off, and the reverse, so
                    // layout and text are not drawn over each other.
                    PrintDesignText = data > 0;
                    PrintText = !PrintDesignText;
                    break;
                case 901: //Print Boxes
                    PrintDesignRectangles = data > 0;
                    break;
                case 902:
                    Xdpi = data;
                    break;
                case 903:
                    Ydpi = data;
                    break;
                case 904:
                    m_checkQueue = data;
                    break;
                case 905: //FOLDER
                    // Any positive data enables file mode, and the folder always comes from
                    // dataString.
                    PrintToFile = (data > 0);
                    FolderPath = dataString;
                    break;
                case 906:
                    PrintTopMarginMM = data;
                    break;
                case 907:
                    PrintBottomMarginMM = data;
                    break;
                case 908:
                    PrintLeftMarginMM = data;
                    break;
                case 909:
                    PrintRightMarginMM = data;
                    break;
                case 910: //LINE TO LINE SPACING IN MM
                    if (data >= 0)
                    {
                        float sp = (float)data / 100f;
                        LineSpacingMM = sp;
                    }
                    break;
                case 911: //PAPER WIDTH
                    float width = (float)data / 100f;
                    if (width > MIN_PAPER_WIDTH_MM)
                    {
                        PaperWidthMM = width;
                    }
                    break;
                case 912: //LINE HEIGHT PR. LINE (OVERRIDES FONT SIZE FOR LINE SIZE)
                    float height = (float)data / 100f;
                    // Only positive heights are accepted, so this command cannot set the line
                    // height back to 0 to follow the font size again.
                    if (height > 0)
                    {
                        LineHeightMM = height;
                    }
                    break;
                case 913: //Characters pr. line - Use this to adjust the line size
                    if (data > 0)
                    {
                        RecLineChars = data;
                    }
                    break;
                case 914://Barcode height in mm
                    if (data > 0)
                    {
                        BarcodeHeightMM = data;
                    }
                    break;
                case 999:
                    // Returns the Initialize result directly without calling the base DirectIO.
                    return Initialize(dataString);
            }
            return base.DirectIO(command, ref data, ref dataString);
        }

        /// <summary>
        /// The six font properties share one pattern: the getter formats the font with
        /// ConvertFontToString, and the setter parses with ConvertStringToFont and ignores text it
        /// cannot parse.
        /// </summary>
        public string FontNormal
        {
            get { return ConvertFontToString(m_fontNormal); }
            set
            {
                Font font = ConvertStringToFont(value);
                if (font != null)
                    m_fontNormal = font;
            }
        }

        public string FontBold
        {
            get { return ConvertFontToString(m_fontBold); }
            set
            {
                Font font = ConvertStringToFont(value);
                if (font != null)
                    m_fontBold = font;
            }
        }

        public string FontWide
        {
            get { return ConvertFontToString(m_fontWide); }
            set
            {
                Font font = ConvertStringToFont(value);
                if (font != null)
                    m_fontWide = font;
            }
        }

        public string FontHigh
        {
            get { return ConvertFontToString(m_fontHigh); }
            set
            {
                Font font = ConvertStringToFont(value);
                if (font != null)
                    m_fontHigh = font;
            }
        }

        public string FontWideHigh
        {
            get { return ConvertFontToString(m_fontWideHigh); }
            set
            {
                Font font = ConvertStringToFont(value);
                if (font != null)
                    m_fontWideHigh = font;
            }
        }

        public string FontItalic
        {
            get { return ConvertFontToString(m_fontItalic); }
            set
            {
                Font font = ConvertStringToFont(value);
                if (font != null)
                    m_fontItalic = font;
            }
        }

        public float LineSpacingMM
        {
            get { return m_lineSpacingMM; }
            set
            {
                // Clamped to 0..10 mm, so DirectIO 910 with 1200 still yields 10 mm.
                if (value < 0)
                    value = 0;
                if (value > 10)
                    value = 10;
                m_lineSpacingMM = value;
            }
        }

        public float LineHeightMM
        {
            get { return m_lineHeightMM; }
            set
            {
                // Negative values become 0, which switches line height back to following the font
                // size.
                if (value < 0)
                    value = 0;
                m_lineHeightMM = value;
            }
        }

        public int BarcodeHeightMM
        {
            get { return m_barcodeHeightMM; }
            set 
            {
                // Stored without validation; PrintToGraphics uses it as both bar height and
                // vertical advance.
                m_barcodeHeightMM = value; 
            }
        }

        public int DeviceSharing
        {
            get
            {
                // Only stored and returned.
                return m_deviceSharing;
            }
            set
            {
                m_deviceSharing = value;
            }
        }

        public string RecBarocdeRotateList
        {
            get
            {
                // The rotation lists are empty strings, and RotateSpecial is fixed at 0 and
                // ignores assignments.
                return "";
            }
        }

        public string RecBitmapRotateList
        {
            get
            {
                return "";
            }
        }
        public string SlipBarocdeRotateList
        {
            get
            {
                return "";
            }
        }

        public string SlipBitmapRotateList
        {
            get
            {
                return "";
            }
        }

        public int RotateSpecial
        {
            get
            {
                return 0;
            }
            set
            {
            }
        }


        public void Dispose()
        {
            // Closes the device only while State is Idle, the value OpenDevice sets and
            // CloseDevice resets.
            if (this.State == (int)OposConstants.DeviceState.Idle)
            {
                this.CloseDevice();
            }
        }

        /// <summary>
        /// Either copies the stream into a per-DeviceID pdf folder under the common application
        /// data folder, creating it if needed, or sends it unchanged to the spooler under
        /// DeviceName (not the resolved Windows printer name), with the configured queue checks
        /// before and after.
        /// </summary>
        public void PrintRaw(Stream stream, string docName, bool saveToFile)
        {
            RawPrint.IPrinter print = new RawPrint.Printer();
            if (saveToFile)
            {
                var path = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\MelriVik\LS Hardware Station\pdf\" + DeviceID;
                Directory.CreateDirectory(path); //Only create, if not exist

                // The folder is given a trailing separator before the prefix test, so a path in a
                // sibling folder whose name only starts the same way does not pass. A docName such
                // as "..\..\x" resolves outside the folder and throws ArgumentException.
                string folder = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                string filePath = Path.GetFullPath(path + @"\" + docName + ".pdf");
                if (!filePath.StartsWith(folder, StringComparison.OrdinalIgnoreCase))
                    throw new ArgumentException("Document name must not leave the pdf folder.", "docName");

                using (var fileStream = File.Create(filePath))
                {
                    // The stream is rewound before copying, so a caller that has just written it
                    // need not reset its position; the spooler branch sends it from its current
                    // position.
                    stream.Seek(0, SeekOrigin.Begin);
                    stream.CopyTo(fileStream);
                }
            }
            else
            {
                CheckPrintQueue(true);
                // Recorded so the document name reflects the last raw job as well.
                m_documentName = docName;
                print.PrintRawStream(DeviceName, stream, docName, false);
                CheckPrintQueue(false);
            }
        }

        private void CheckPrintQueue(bool pre)
        {
            // Mode 0 or values above 3 skip the check, mode 3 skips it before printing and mode 2
            // after; any other value checks both times.
            if (m_checkQueue == 0 || m_checkQueue > 3)
                return;
            if (pre && m_checkQueue == 3)
                return;
            if (!pre && m_checkQueue == 2)
                return;

            PrintServer printServer = new PrintServer();

            PrintQueueCollection printQueus = printServer.GetPrintQueues(new[] { EnumeratedPrintQueueTypes.Local,
                                            EnumeratedPrintQueueTypes.Connections });
            foreach (PrintQueue printer in printQueus)
            {
                try
                {
                    // Queues whose FullName does not contain DeviceName (case-sensitive substring)
                    // are skipped, as are queues whose Refresh throws.
                    printer.Refresh();
                    if (!printer.FullName.Contains(DeviceName))
                        continue;
                }
                catch (Exception) //Throwen if driver is missing
                {
                    continue;
                }

                var status = printer.QueueStatus;
                if (status.HasFlag(PrintQueueStatus.Error))
                {
                    // The status flags set on the queue are listed in ascending value order,
                    // leaving out the first two. None matches every status and Error is set here,
                    // so with Paused clear, Error|PaperOut lists only PaperOut.
                    var values = Enum.GetValues(status.GetType()).Cast<PrintQueueStatus>()
                                               .Where(value => status.HasFlag(value))
                                               .Skip(2);
                    var message = string.Join(", ", values);
                    // The exception text is a resource message chosen by whether the check ran
                    // before or after printing, followed by the flag list; callers see it as an
                    // exception, not as a false result.
                    throw new Exception((pre ? Resources.QueueInErrorBeforePrint : Resources.QueueInErrorAfterPrint) + " " + message);
                }
            }
        }

        #region IOposDevice

        string IOposDevice.GetPropertiesText()
        {
            // These explicit IOposDevice members forward to the base members of the same names.
            return GetPropertiesText();
        }

        Dictionary<string, string> IOposDevice.GetPropertiesDictionary()
        {
            return GetPropertiesDictionary();
        }

        string IOposDevice.GetDeviceType()
        {
            return GetDeviceType();
        }

        string IOposDevice.GetDeviceName()
        {
            return GetDeviceName();
        }

        string IOposDevice.GetDeviceID()
        {
            return GetDeviceID();
        }
        bool IOposDevice.IsVirtual()
        {
            return IsVirtual();
        }

        void IOposDevice.SetDeviceID(string deviceID)
        {
            SetDeviceID(deviceID);
        }

        #endregion //IOposDevice

        #region IDevice

        string IDevice.DeviceID
        {
            // These explicit IDevice members forward to the base properties and methods of the
            // same names.
            get { return DeviceID; }
            set { DeviceID = value; }
        }

        string IDevice.DeviceName
        {
            get { return DeviceName; }
            set { DeviceName = value; }
        }

        string IDevice.DeviceType
        {
            get { return DeviceType; }
        }

        int IDevice.BinaryConversion
        {
            get { return BinaryConversion; }
            set { BinaryConversion = value; }
        }

        int IDevice.ClaimTimeout
        {
            get { return ClaimTimeout; }
            set { ClaimTimeout = value; }
        }

        string IDevice.CustomPropertiesProfile
        {
            get { return CustomPropertiesProfile; }
            set { CustomPropertiesProfile = value; }
        }

        string IDevice.DebugFile
        {
            get { return DebugFile; }
            set { DebugFile = value; }
        }

        void IDevice.ClearErrorInformation()
        {
            ClearErrorInformation();
        }

        void IDevice.SetCustomPropertiesProfile(string propertiesProfileID)
        {
            SetCustomPropertiesProfile(propertiesProfileID);
        }

        void IDevice.AddCustomProperties(List<CustomProperty> properties)
		{
            AddCustomProperties(properties);
		}

        List<CustomProperty> IDevice.MyCustomProperties()
        {
            return MyCustomProperties();
        }

        #endregion //IDevice
    }
    #endregion //WinPrinter
}
