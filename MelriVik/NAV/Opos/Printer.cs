/*
 * Wraps an OPOS POS printer COM control so the rest of the program can drive receipt, slip and
 * journal printing through its own device interfaces. Most operations set m_lastAction, call the
 * control, then pass ResultCode and ResultCodeExtended to the inherited IsError and return false
 * on failure, so callers read the cause from the base class error fields rather than from
 * exceptions. A session runs OpenDevice (open, optional map mode, claim, enable), then
 * StartPrintJob, print calls and EndPrintJob, which share the station and job type kept in
 * m_currPrintJobStation and m_currPrintJobType. EnableDevice picks decimal binary conversion when
 * the character set allows it, and the text printing calls encode their strings to match, while
 * the bitmap calls switch conversion off to send raw escape sequences. Status messages go both to
 * a local event and to a WCF callback channel.
 */
using System;
using System.Collections.Generic;
using OposPOSPrinter_CCO;
using PrideRel;
using MelriVik.NAV.Opos.Objects;
using System.Runtime.InteropServices;
using System.ServiceModel;

namespace MelriVik.NAV.Opos
{
    /// <summary>
    /// Each Printer holds one COM control for its whole life; Dispose releases it with
    /// Marshal.ReleaseComObject and no member here creates another one.
    /// </summary>
    public class Printer : Device, IDisposable, IPrinter, IShareableDevice, IOposDevice, IDevice, ICustomProperty, IBothSidesPrinter
    {
        /// <summary>
        /// OPOS POS Printer object
        /// </summary>
        private OPOSPOSPrinter m_printer;
        /// <summary>
        /// Escape character that starts the OPOS escape sequences built in PrintBitmap and
        /// PrintFlashedBitmap.
        /// </summary>
        private const char ESC = (char)0x1b;
        /// <summary>
        /// Rotation codes handed straight to the control's RotatePrint; the three turn values are
        /// all above ROTATE_NORMAL, which is the test RotatePrint uses before adding the barcode
        /// and bitmap flag bits below.
        /// </summary>
        private const int ROTATE_NORMAL = 0x0001;
        private const int ROTATE_RIGHT = 0x0101;
        private const int ROTATE_LEFT = 0x0102;
        private const int ROTATE_180 = 0x0103;
        private const int ROTATE_BARCODE = 0x1000;
        private const int ROTATE_BITMAP = 0x2000;
        /// <summary>
        /// Written to the control's AsyncMode on every EnableDevice; no member of this class
        /// assigns it, so it is written as false.
        /// </summary>
        private bool m_asyncMode;
        /// <summary>
        /// Zero means keep the control's own character set; a positive value is written to the
        /// control by EnableDevice and also selects the encoding used by DecimalEncodeString.
        /// </summary>
        private int m_characterSet;
        /// <summary>
        /// Applied by OpenDevice only when its int value is above 1; CloseDevice sets it back to
        /// None.
        /// </summary>
        private OposPrinter.MapMode m_mapMode;
        private string m_logo;
        private int m_bitmapNo;
        private LogoType m_logoType;
        private LogoAlign m_logoAlign;
        private LogoSize m_logoSize;
        /// <summary>
        /// Exposed through Logos; CloseDevice clears it after a successful close.
        /// </summary>
        private Dictionary<string, int> m_logos;
        /// <summary>
        /// Milliseconds handed to BeginInsertion and BeginRemoval, so 30000 allows 30 seconds to
        /// insert or take out a slip.
        /// </summary>
        private int m_documentInsertRemovalTimeout = 30000;
        /// <summary>
        /// Style strings stored by SetEscChars and put before the text by the FontType overload of
        /// PrintNormal; until SetEscChars runs they are null, which string concatenation treats as
        /// empty, so no style is added.
        /// </summary>
        private string m_norm;
        private string m_bold;
        private string m_wide;
        private string m_high;
        private string m_wide_high;
        private string m_italic;
        private int m_leftMarginOnReceipt;
        private int m_lineFeedsAtReceiptEnd;
        private int m_lineFeedsAtInvoiceTop;
        /// <summary>
        /// Percentage given to CutPaper by EndPrintJob; 0 turns cutting off.
        /// </summary>
        private int m_cutPercentage = 100;
        /// <summary>
        /// Set by StartPrintJob and read by EndPrintJob and CutPaper, so those two act on the
        /// station of the last job started, not on a parameter. m_currPrintJobType keeps the
        /// transaction type as passed in, before StartPrintJob maps Normal to a transaction.
        /// </summary>
        private int m_currPrintJobStation;
        private int m_currPrintJobType;
        /// <summary>
        /// Only stored and returned by the DeviceSharing property; nothing in this class acts on
        /// its value.
        /// </summary>
        private int m_deviceSharing;

        /// <summary>
        /// WCF duplex callback, taken from the first OperationContext seen in PrinterDataEvent and
        /// reused after that.
        /// </summary>
        IPrinterCallback printer_callback;
        private void PrinterDataEvent(string message)
        {
            // The channel is fetched only once: later calls, even from another client's operation
            // context, reuse the first channel. Outside a service call OperationContext.Current is
            // null and only the local event fires.
            if (printer_callback == null)
            {
                OperationContext ctx = OperationContext.Current;
                if (ctx != null)
                {
                    printer_callback = ctx.GetCallbackChannel<IPrinterCallback>();
                }
            }
            // Local handlers run first, so if one of them throws, the WCF client is not told.
            if (OnDataEvent != null)
            {
                OnDataEvent(this, new PrinterEventArgs(message));
            }
            if (printer_callback != null)
            {
                printer_callback.OnDataEvent(message);
            }
        }

        /// <summary>
        /// Raised by PrinterDataEvent, which UpdateStatusMessage calls with any status text.
        /// </summary>
        public event EventHandler<PrinterEventArgs> OnDataEvent; 

        #region Constructor

        /// <summary>
        /// Default Constructor
        /// </summary>
        public Printer() : base()
        {
            // The OPOS POS printer control is created from its COM class (CCB90152-B81E-11D2-AB74-0040054C3719),
            // as the other devices create theirs. This throws if the control is not registered on the machine.
            m_printer = new OPOSPOSPrinter();
            // Starting values: no logo name, bitmap number 1, centred logos, and DeviceType set to
            // the name text of DeviceTypes.Printer.
            m_logo = "";
            m_bitmapNo = 1;
            m_logoAlign = LogoAlign.Center;
            m_logos = new Dictionary<string, int>();
            DeviceType = DeviceTypes.Printer.ToString();
            m_cutPercentage = 100;
        }

        #endregion

        /// <summary>
        /// Fills pProperties with every public property of Printer, inherited ones included, found
        /// by reflection; the explicitly implemented interface members are not public and so are
        /// left out.
        /// </summary>
        public override void GetProperties(System.Collections.Generic.Dictionary<string, string> pProperties)
        {
            System.Reflection.PropertyInfo[] p = typeof(Printer).GetProperties();
            foreach (System.Reflection.PropertyInfo cp in p)
            {
                try
                {
                    // Int32 values such as State or PowerState are turned into text by the
                    // inherited GetStringFromEnum, keyed by property name; null becomes an empty
                    // string. A getter that throws is caught and the caught exception's Message is
                    // stored as the value. Dictionary.Add throws on a name already present, and
                    // the catch then adds the same name again, so in that case the exception
                    // leaves the method.
                    if ((cp.GetValue(this,null) ?? "") is Int32)
                        pProperties.Add(cp.Name, GetStringFromEnum(cp.Name, (System.Int32)cp.GetValue(this, null)));
                    else
                        pProperties.Add(cp.Name, (cp.GetValue(this, null) ?? "").ToString());
                }
                catch (Exception e)
                {pProperties.Add(cp.Name, e.Message);
                }
            }
        }

        /// <summary>
        /// Passes a vendor-specific command straight to the control; data and dataString are ref so
        /// the control's replies reach the caller, and false means the control reported an error.
        /// </summary>
        public override Boolean DirectIO(int command, ref int data, ref string dataString)
        {
            m_printer.DirectIO(command, ref data, ref dataString);
            if (IsError(m_printer.ResultCode, m_printer.ResultCodeExtended))
                return false;
            return true;
        }

        /// <summary>
        /// Runs the control's CheckHealth at the given level and returns its CheckHealthText; on
        /// error the last error text is added after a line break.
        /// </summary>
        public Boolean CheckHealth(int level, out string result)
        {
            m_printer.CheckHealth(level);
            result = m_printer.CheckHealthText;
            if (IsError(m_printer.ResultCode, m_printer.ResultCodeExtended))
            {
                result += "\r\n" + GetLastError();
                return false;
            }
            return true;
        }

        /// <summary>
        /// Check Printer Health and verify that required stations are available.
        /// Assumes that device is Enabled and Claimed!!
        /// </summary>
        /// <param name="station"></param>
        /// <returns></returns>
        public Boolean PrinterReady(int station)
        {
            // Each step stops at the first failure. Although the summary says the device must
            // already be claimed and enabled, this method claims and enables it itself when that
            // has not been done.
            m_lastAction = DeviceAction.PrinterReady;
            if (m_printer == null)
            {
                m_lastError = "Printer Control is NULL!";
                return false;
            }

            #region Claim and Enable first!
            if (!m_printer.Claimed && !ClaimDevice())
                return false;
            if (!m_printer.DeviceEnabled && !EnableDevice())
                return false;
            #endregion

            #region Check Station
            // Only the three named stations are checked; any other station value goes straight on
            // to the health check.
            if (station == OPOSPOSPrinterConstants.PTR_S_RECEIPT && !m_printer.CapRecPresent)
            {
                m_lastError = "No Receipt Station is present!";
                return false;
            }

            if (station == OPOSPOSPrinterConstants.PTR_S_JOURNAL && !m_printer.CapJrnPresent)
            {
                m_lastError = "No Journal Station is present!";
                return false;
            }

            if (station == OPOSPOSPrinterConstants.PTR_S_SLIP && !m_printer.CapSlpPresent)
            {
                m_lastError = "No Slip Station is present!";
                return false;
            }
            #endregion

            #region Check Level 1 (METHOD)
            // The health text is written into m_lastError through the out argument, so even for a
            // healthy printer m_lastError afterwards holds that text rather than being empty.
            if (!CheckHealth(OPOSPOSPrinterConstants.OPOS_CH_INTERNAL, out m_lastError))
            {
                return false;
            }
            #endregion

            return true;
        }

        /// <summary>
        /// Set Last Error Text with various exceptions error.
        /// Override Device's definition.
        /// </summary>
        /// <param name="errorNoExtended">Extended Error Number</param>
        public override void SetExtendedErrorText(int errorNoExtended)
        {
            // Overrides the base version so the extended result code is turned into text from the
            // printer's own table in OposPrinter.
            m_lastErrorExtended = OposPrinter.GetExtendedErrorText(errorNoExtended);
        }

        /// <summary>
        /// IPrinter implementation
        /// </summary>
        /// <returns></returns>
        public Boolean OpenDevice()
        {
            // IsOpenError reads OpenResult and, on failure, writes the reason into m_lastError.
            m_lastAction = DeviceAction.Open;
            m_printer.Open(DeviceName);

            #region Set Map Mode
            if (OposConstants.IsOpenError(m_printer.OpenResult, ref m_lastError))
                return false;

            // Values 0 and 1 leave the control's map mode as it is; a higher value is set before
            // claiming, and its outcome is checked through OpenResult as well.
            if (MapMode > 1)
            {
                m_lastAction = DeviceAction.MapMode;
                m_printer.MapMode = (int)m_mapMode;
                if (OposConstants.IsOpenError(m_printer.OpenResult, ref m_lastError))
                    return false;
            }
            #endregion

            #region Claim and Enable
            // EnableDevice also pushes AsyncMode, character set and binary conversion, so after a
            // true return the control matches this object's settings.
            if (!ClaimDevice())
                return false;
            
            if (!EnableDevice())
                return false;
            #endregion


            return true;
        }

        /// <summary>
        /// IPrinter implementation
        /// </summary>
        /// <returns></returns>
        public Boolean ClaimDevice()
        {
            // Claims with the inherited ClaimTimeout only when not yet claimed. When it is already
            // claimed, the second check reads the result code left by the control's most recent
            // call, so an earlier failure can still make this return false.
            if (!m_printer.Claimed)
            {
                m_lastAction = DeviceAction.Claim;
                m_printer.ClaimDevice(ClaimTimeout); //claim the device
                if (IsError(m_printer.ResultCode, m_printer.ResultCodeExtended))
                    return false;
            }
            if (IsError(m_printer.ResultCode, m_printer.ResultCodeExtended))
                return false;
            return true;
        }

        /// <summary>
        /// IPrinter implementation
        /// </summary>
        /// <returns></returns>
        public Boolean ReleaseDevice()
        {
            // Releasing a device that is not claimed does nothing and returns true.
            if (m_printer.Claimed)
            {
                m_lastAction = DeviceAction.Release;
                m_printer.ReleaseDevice(); //release the device
                if (IsError(m_printer.ResultCode, m_printer.ResultCodeExtended))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// IPrinter implementation
        /// </summary>
        /// <returns></returns>
        public Boolean CloseDevice()
        {
            // After a failed Close the cached settings are kept; after a successful one the logo
            // table, character set, map mode and logo type, alignment and size go back to
            // defaults, while margins, cut percentage, style strings and bitmap number stay as
            // set.
            m_lastAction = DeviceAction.Close;
            m_printer.Close();
            if (IsError(m_printer.ResultCode, m_printer.ResultCodeExtended))
                return false;
            m_logos.Clear();
            m_characterSet = 0;
            m_mapMode = OposPrinter.MapMode.None;
            m_logoType = LogoType.None;
            m_logoAlign = LogoAlign.Center;
            m_logoSize = LogoSize.Normal;
            return true;

        }

        /// <summary>
        /// IPrinter implementation
        /// </summary>
        /// <returns></returns>
        public Boolean EnableDevice()
        {
            #region Enable
            // The steps after enabling run on every call, even when the device was already
            // enabled, so the EnableDevice call inside StartPrintJob re-applies a changed
            // CharacterSet before each job.
            if (!m_printer.DeviceEnabled)
            {
                m_lastAction = DeviceAction.Enable;
                m_printer.DeviceEnabled = true; //Enable the control.
                if (IsError(m_printer.ResultCode, m_printer.ResultCodeExtended))
                    return false;
            }
            #endregion

            m_lastAction = DeviceAction.AsyncMode;
            m_printer.AsyncMode = m_asyncMode; //enable async device access
            if (IsError(m_printer.ResultCode, m_printer.ResultCodeExtended))
                return false;

            #region Character Set
            // A character set of 0 leaves the control's current one in place.
            if (m_characterSet > 0)
            {
                m_lastAction = DeviceAction.CharacterSet;
                m_printer.CharacterSet = m_characterSet;
                if (IsError(m_printer.ResultCode, m_printer.ResultCodeExtended))
                    return false;
            }
            #endregion

            // The inherited BinaryConversion is chosen from the character set: decimal when
            // EncodingIsSupported accepts it, none otherwise. The print methods test this value,
            // not the control's, to decide whether to decimal-encode text, and writing it to the
            // control here keeps the two in step.
            BinaryConversion = (EncodingIsSupported(m_characterSet)) ? (int)OposConstants.OPOS_BC_DECIMAL : (int)OposConstants.OPOS_BC_NONE;
            m_lastAction = DeviceAction.BinaryConversion;
            m_printer.BinaryConversion = BinaryConversion;
            if (IsError(m_printer.ResultCode, m_printer.ResultCodeExtended))
                return false;

            return true;
        }

        /// <summary>
        /// IPrinter implementation
        /// </summary>
        /// <returns></returns>
        public Boolean DisableDevice()
        {
            #region Disable
            // m_lastAction is set to Enable for the disable step too, so error reports name
            // Enable.
            if (m_printer.DeviceEnabled)
            {
                m_lastAction = DeviceAction.Enable;
                m_printer.DeviceEnabled = false; //Disable the control.
                if (IsError(m_printer.ResultCode, m_printer.ResultCodeExtended))
                    return false;
            }
            #endregion
            return true;
        }

        /// <summary>
        /// Station and type are recorded before any step can fail, so a following EndPrintJob acts
        /// on these values even after a false return.
        /// </summary>
        public Boolean StartPrintJob(int station, int transactionType)
        {
            m_currPrintJobStation = station;
            m_currPrintJobType = transactionType;
            // Printers.PrintingType.Normal is replaced with PTR_TP_TRANSACTION for the calls
            // below, while m_currPrintJobType keeps the value as passed.
            if (transactionType == Printers.PrintingType.Normal)
                transactionType = OPOSPOSPrinterConstants.PTR_TP_TRANSACTION;
               
            // A type of -1 or less skips both ClearOutput and the transaction, so output already
            // buffered is kept.
            if (transactionType > -1) // Only Clear the Receipt Buffer on demand, not on each new PrintJob
            {
                m_lastAction = DeviceAction.ClearOutput;
                m_printer.ClearOutput();
                if (IsError(m_printer.ResultCode, m_printer.ResultCodeExtended))
                    return false;
            }
            
            if (!EnableDevice())
                return false;
            
            // On the receipt station, TransactionPrint with a transaction type starts buffering;
            // the lines printed afterwards come out together when EndPrintJob ends the
            // transaction.
            if (transactionType > -1 && m_currPrintJobStation == Printers.Station.Receipt) // "Transactions are not supported for Slips and Journals, see 3.4.7 BeginTransaction
            {
                // Start of a transaction for receipt.
                m_lastAction = DeviceAction.TransactionPrint;
                m_printer.TransactionPrint(station, transactionType);
                if (IsError(m_printer.ResultCode, m_printer.ResultCodeExtended))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// The timeout argument is not used; this behaves exactly like StartPrintJob.
        /// </summary>
        public Boolean StartPrintJobEx(int station, int transactionType, int timeout)
        {
            return StartPrintJob(station, transactionType);
        }

        /// <summary>
        /// Acts only when the last job started was on the receipt station; slip and journal jobs
        /// return true with nothing done.
        /// </summary>
        public Boolean EndPrintJob(Boolean pCutPaper)
        {
            if (m_currPrintJobStation == Printers.Station.Receipt)
            {
                // The stored type is tested as it was passed to StartPrintJob, before the Normal
                // mapping; for a type of 0 or above, TransactionPrint with PTR_TP_NORMAL ends the
                // transaction and prints what was buffered.
                if (m_currPrintJobType >= 0)
                {
                    // Flush output and complete transaction.
                    m_lastAction = DeviceAction.PrintJob;
                    m_printer.TransactionPrint(m_currPrintJobStation, OPOSPOSPrinterConstants.PTR_TP_NORMAL);
                    if (IsError(m_printer.ResultCode, m_printer.ResultCodeExtended))
                        return false;
                }
                // Cutting needs both pCutPaper and a CutPercentage above 0; for example
                // CutPercentage 90 asks the control for a 90 percent partial cut.
                if (pCutPaper && CutPercentage > 0)
                {
                    #region CutPaper
                    if (!CutPaper(CutPercentage))
                        return false;
                    #endregion
                }
            }

            return true;
        }

        /// <summary>
        /// Returns true without cutting when the printer has no receipt cutter or the last job was
        /// not on the receipt station, so a skipped cut is not reported as an error.
        /// </summary>
        public Boolean CutPaper(int pPercentage)
        {
            if (!m_printer.CapRecPapercut || m_currPrintJobStation != Printers.Station.Receipt)
                return true;

            m_lastAction = DeviceAction.CutPaper;
            m_printer.CutPaper(pPercentage);
            if (IsError(m_printer.ResultCode, m_printer.ResultCodeExtended))
                return false;

            return true;
        }

        /// <summary>
        /// When BinaryConversion is above 0 (OPOS_BC_NONE is 0), the text is decimal-encoded for
        /// the current character set by the inherited DecimalEncodeString before it reaches the
        /// control.
        /// </summary>
        public Boolean PrintNormal(int station, String text)
        {
            m_lastAction = DeviceAction.PrintNormal;
            m_printer.PrintNormal(station, BinaryConversion > 0 ? DecimalEncodeString(m_characterSet, text) : text);
            if (IsError(m_printer.ResultCode, m_printer.ResultCodeExtended))
               return false;
            return true;
        }

        public Boolean PrintNormal(int station, String text, FontType fontType)
        {
            return PrintNormal(station, text, fontType, "");
        }

        public Boolean PrintNormal(int station, String text, FontType fontType, String design)
        {
            // FontType.CustomESC text is sent exactly as given, with no margin, no style tags and no
            // decimal encoding, even when BinaryConversion is on.
            if (fontType == FontType.CustomESC)
            {
                m_lastAction = DeviceAction.PrintNormal;
                m_printer.PrintNormal(station, text);
                if (IsError(m_printer.ResultCode, m_printer.ResultCodeExtended))
                    return false;
                return true;
            }
            // design is not used. The receipt margin, for example four spaces for
            // LeftMarginOnReceipt 4, goes before the style string, and both then pass through the
            // plain PrintNormal, so they are encoded with the text when binary conversion is on.
            String left = "";
            if (station == Printers.Station.Receipt)
                left = new String(' ', LeftMarginOnReceipt);

            string designTags = "";
            // FontType values not listed here add no style string.
            switch (fontType)
            {
                case FontType.Normal: designTags = m_norm; break;
                case FontType.Bold: designTags = m_bold; break;
                case FontType.Wide: designTags = m_wide; break;
                case FontType.High: designTags = m_high; break;
                case FontType.WideHigh: designTags = m_wide_high; break;
                case FontType.Italic: designTags = m_italic; break;
            }

            return PrintNormal(station, left + designTags + text);
        }

        /// <summary>
        /// width and height are handed to the control in its own parameter order (symbology,
        /// height, width), and the barcode is always centred.
        /// </summary>
        public Boolean PrintBarcode(int station, String barcodeData, int width, int height, int bcType, int bcTextPos)
        {
            m_lastAction = DeviceAction.PrintSymbol;
            m_printer.PrintBarCode(station, BinaryConversion > 0 ? DecimalEncodeString(m_characterSet, barcodeData) : barcodeData,
                bcType, height, width, OPOSPOSPrinterConstants.PTR_BC_CENTER, bcTextPos);
            if (IsError(m_printer.ResultCode, m_printer.ResultCodeExtended))
                return false;
            return true;
        }

        public Boolean SetBitmap(int bitmapNo, int station, String filename, LogoAlign alignment)
        {
            // Left and Right map to PTR_BM_LEFT and PTR_BM_RIGHT; any other value, Center
            // included, gives PTR_BM_CENTER. Width PTR_BM_ASIS keeps the bitmap's own size, and
            // bitmapNo is the number the escape sequence in PrintBitmap refers to.
            m_lastAction = DeviceAction.SetBitMap;
            int par = Convert.ToInt32(OPOSPOSPrinterConstants.PTR_BM_CENTER);
            if (alignment==LogoAlign.Left)
                par = Convert.ToInt32(OPOSPOSPrinterConstants.PTR_BM_LEFT);
            else if (alignment==LogoAlign.Right)
                par = Convert.ToInt32(OPOSPOSPrinterConstants.PTR_BM_RIGHT);

            m_printer.SetBitmap(bitmapNo, station, filename, Convert.ToInt32(OPOSPOSPrinterConstants.PTR_BM_ASIS), par);
            if (IsError(m_printer.ResultCode, m_printer.ResultCodeExtended))
                return false;
            return true;
        }

        /// <summary>
        /// This method is for NON Epson Printers. Epson must use PrintFlashedBitmap
        /// </summary>
        /// <param name="bitmapNo"></param>
        /// <param name="station"></param>
        /// <returns></returns>
        public Boolean PrintBitmap(int station, int bitmapNo)
        {
            // Conversion is switched off so the escape sequence reaches the printer as written
            // rather than decimal-encoded; for example bitmapNo 2 sends ESC + "|2B". After a
            // successful print the control's setting is restored from BinaryConversion.
            m_lastAction = DeviceAction.PrintBitMap;
            m_printer.BinaryConversion = (int)OposConstants.OPOS_BC_NONE;
            String esc = ESC + "|" + bitmapNo.ToString() + "B";
            m_printer.PrintNormal(station, esc);
            if (IsError(m_printer.ResultCode, m_printer.ResultCodeExtended))
                return false;

            m_printer.BinaryConversion = BinaryConversion;
            return true;
        }

        /// <summary>
        /// Replaces PrintBitmap for printing a Flashed Bitmap into Printer Memory.
        /// </summary>
        /// <param name="bitmapNo"></param>
        /// <param name="station"></param>
        /// <param name="alignment"></param>
        /// <param name="size"></param>
        /// <returns></returns>
        public Boolean PrintFlashedBitmap(int station, int bitmapNo, LogoAlign alignment, LogoSize size)
        {
            // Same pattern as PrintBitmap: conversion is off while a raw command is sent and is
            // set back from BinaryConversion after success.
            m_lastAction = DeviceAction.PrintBitMap;
            m_printer.BinaryConversion = (int)OposConstants.OPOS_BC_NONE;
            String esc = "";

            // data 1 and an empty dataString go with command 110; only the PrintNormal result
            // below is checked.
            int data = 1;
            string dataString = esc;
            m_printer.DirectIO(110, ref data, ref dataString); //Enable ESC|#E interpretation

            // bitmapNo and size each go into the string as one character with that numeric value.
            // Left alignment adds no prefix, while Center and Right put ESC|cA or ESC|rA in front.
            esc = ((char)28) + "p" + ((char)bitmapNo) + ((char)size);
            if (alignment==LogoAlign.Center)
                esc = ESC + "|cA" + esc;//Center horisontal
            else if (alignment==LogoAlign.Right)
                esc = ESC + "|rA" + esc;//Right horisontal
            m_printer.PrintNormal(station, esc);

            if (IsError(m_printer.ResultCode, m_printer.ResultCodeExtended))
                return false;

            m_printer.BinaryConversion = BinaryConversion;
            return true;
        }

        /// <summary>
        /// Inset a page on Slip Printer
        /// </summary>
        /// <returns></returns>
        public Boolean InsertPage()
        {
            // If the slip sensor shows a page still in place, RemovePage runs first and its result
            // is ignored, so insertion is tried either way.
            if (m_printer.CapSlpEmptySensor && !m_printer.SlpEmpty)
            {
                //A Page/Bill is already inserted. Eject it before we continue
                RemovePage();
            }
            m_lastAction = DeviceAction.InsertPage;
            // BeginInsertion waits up to DocumentInsertRemovalTimeout for the document;
            // EndInsertion follows straight away to leave insertion mode before printing.
            m_printer.BeginInsertion(DocumentInsertRemovalTimeout);
            if (IsError(m_printer.ResultCode, m_printer.ResultCodeExtended))
                return false;

            m_lastAction = DeviceAction.EndInsertion;
            m_printer.EndInsertion();
            if (IsError(m_printer.ResultCode, m_printer.ResultCodeExtended))
                return false;
            return true;
        }

        /// <summary>
        /// Public entry for sending status text to listeners; see PrinterDataEvent.
        /// </summary>
        public void UpdateStatusMessage(string message)
        {
            PrinterDataEvent(message);
        }

        /// <summary>
        /// Removal a Page on SlipPrinter
        /// </summary>
        /// <returns></returns>
        public Boolean RemovePage()
        {
            // Mirrors InsertPage: BeginRemoval waits up to DocumentInsertRemovalTimeout, then
            // EndRemoval leaves removal mode; m_lastAction stays RemovePage for both steps.
            m_lastAction = DeviceAction.RemovePage;
            m_printer.BeginRemoval(DocumentInsertRemovalTimeout);
            if (IsError(m_printer.ResultCode, m_printer.ResultCodeExtended))
                return false;

            m_printer.EndRemoval();
            if (IsError(m_printer.ResultCode, m_printer.ResultCodeExtended))
                return false;


            return true;
        }

        /// <summary>
        /// print rotated print on both receipt or slip
        /// </summary>
        /// <param name="station">station</param>
        /// <param name="direction">PTR_BC_180</param>
        /// <returns></returns>
        public bool RotatePrint(int station, int direction)
        {
            // A receipt or slip station with no rotation ability at all returns true without
            // calling the control; the journal station or any other value goes on to the control.
            if (station == Printers.Station.Receipt && !CapRecLeft90 && !CapRecRight90 && !CapRecRotate180)
                return true;
            if (station == Printers.Station.Slip && !CapSlpLeft90 && !CapSlpRight90 && !CapSlpRotate180)
                return true;

            m_lastAction = DeviceAction.RotatePrint;

            int rotation = direction;
            // Only the three turn codes can gain flags; ROTATE_NORMAL, and any value that is not
            // ROTATE_LEFT, ROTATE_RIGHT or ROTATE_180, goes to the control as given.
            if (rotation > ROTATE_NORMAL)
            {
                // Rotation is only possible if the type is supported.
                if (station == Printers.Station.Slip && CapSlpBarCode)
                {
                    // The rotation list is a string, and Contains does a substring test on it, so
                    // a list such as "0,R90,L90" allows ROTATE_LEFT and ROTATE_RIGHT but not
                    // ROTATE_180.
                    if (((direction == ROTATE_LEFT) && SlipBarocdeRotateList.Contains("L90")) ||
                        ((direction == ROTATE_RIGHT) && SlipBarocdeRotateList.Contains("R90")) ||
                        ((direction == ROTATE_180) && SlipBarocdeRotateList.Contains("180")))
                    {
                        rotation |= ROTATE_BARCODE;
                    }
                }
                else if (station == Printers.Station.Receipt && CapRecBarCode)
                {
                    if (((direction == ROTATE_LEFT) && RecBarocdeRotateList.Contains("L90")) ||
                        ((direction == ROTATE_RIGHT) && RecBarocdeRotateList.Contains("R90")) ||
                        ((direction == ROTATE_180) && RecBarocdeRotateList.Contains("180")))
                    {
                        rotation |= ROTATE_BARCODE;
                    }
                }

                // Set BITMAP flag if required.
                if (station == Printers.Station.Slip && CapSlpBitmap)
                {
                    if (((direction == ROTATE_LEFT) && SlipBitmapRotateList.Contains("L90")) ||
                        ((direction == ROTATE_RIGHT) && SlipBitmapRotateList.Contains("R90")) ||
                        ((direction == ROTATE_180) && SlipBitmapRotateList.Contains("180")))
                    {
                        rotation |= ROTATE_BITMAP;
                    }
                }
                else if (station == Printers.Station.Receipt && CapRecBitmap)
                {
                    if (((direction == ROTATE_LEFT) && RecBitmapRotateList.Contains("L90")) ||
                        ((direction == ROTATE_RIGHT) && RecBitmapRotateList.Contains("R90")) ||
                        ((direction == ROTATE_180) && RecBitmapRotateList.Contains("180")))
                    {
                        rotation |= ROTATE_BITMAP;
                    }
                }


            }
            m_printer.RotatePrint(station, rotation);   
            if (IsError(m_printer.ResultCode, m_printer.ResultCodeExtended)) 
                return false;
            return true;
        }

        /// <summary>
        /// Stores the strings that PrintNormal puts before text for each FontType; nothing is sent
        /// to the printer and it always returns true.
        /// </summary>
        public bool SetEscChars(string norm, string bold, string wide, string high, string wide_high, string italic)
        {
            m_norm = norm;
            m_bold = bold;
            m_wide = wide;
            m_high = high;
            m_wide_high = wide_high;
            m_italic = italic;
            return true;
        }

        #region Properties

        /// <summary>
        /// Only stored here; the control receives it at the next EnableDevice.
        /// </summary>
        public int CharacterSet
        {
            get { return m_characterSet; }
            set { m_characterSet = value; }
        }

        public string CharacterSetList
        {
            get { return m_printer.CharacterSetList; }
        }

        /// <summary>
        /// Cast both ways between int and OposPrinter.MapMode; it takes effect only through
        /// OpenDevice.
        /// </summary>
        public int MapMode
        {
            get { return (int)m_mapMode; }
            set { m_mapMode = (OposPrinter.MapMode)value; }
        }

        public int DocumentInsertRemovalTimeout
        {
            get { return m_documentInsertRemovalTimeout; }
            set { m_documentInsertRemovalTimeout = value; }
        }

        public Boolean DeviceEnabled
        {
            get { return m_printer.DeviceEnabled; }
        }


        /// <summary>
        /// State and the power properties are read from the control each time, not cached.
        /// </summary>
        public override int State
        {
            get { return m_printer.State; }
        }

        public override int CapPowerReporting
        {
            get { return m_printer.CapPowerReporting; }
        }
        public override int PowerNotify
        {
            get { return m_printer.PowerNotify; }
        }
        public override int PowerState
        {
            get { return m_printer.PowerState; }
        }

        /// <summary>
        /// Capability getters read the control each time they are called.
        /// </summary>
        public bool CapRecPapercut
        {
            get { return m_printer.CapRecPapercut; }
        }

        public bool CapRecRotate180
        {
            get { return m_printer.CapRecRotate180; }
        }

        public bool CapRecRight90
        {
            get { return m_printer.CapRecRight90; }
        }

        public bool CapRecLeft90
        {
            get { return m_printer.CapRecLeft90; }
        }

        public bool CapSlpRotate180
        {
            get { return m_printer.CapSlpRotate180; }
        }

        public bool CapSlpRight90
        {
            get { return m_printer.CapSlpRight90; }
        }

        public bool CapSlpLeft90
        {
            get { return m_printer.CapSlpLeft90; }
        }

        public bool CapSlpPresent
        {
            get { return m_printer.CapSlpPresent; }
        }

        public bool CapJrnPresent
        {
            get { return m_printer.CapJrnPresent; }
        }

        public bool CapRecBarCode
        {
            get { return m_printer.CapRecBarCode; }
        }

        public bool CapSlpBarCode
        {
            get { return m_printer.CapSlpBarCode; }
        }

        public bool CapRecBitmap
        {
            get { return m_printer.CapRecBitmap; }
        }

        public bool CapSlpBitmap
        {
            get { return m_printer.CapSlpBitmap; }
        }

        /// <summary>
        /// UPOS objects compatibility property.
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

        /// <summary>
        /// If Logo Type is Preprinted, this Align will be used.
        /// </summary>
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

        /// <summary>
        /// The setter replaces the table itself; CloseDevice clears whichever table is set at that
        /// moment.
        /// </summary>
        public Dictionary<string, int> Logos
        {
            get { return m_logos; }
            set { m_logos = value; }
        }

        /// <summary>
        /// A value in chars to tab from left for Receipt output. Usefull for Invoice/Logo's Topmargin.
        /// </summary>
        public int LeftMarginOnReceipt
        {
            // Clamped to 0..40, so -3 gives 0 and 55 gives 40; the FontType overload of
            // PrintNormal turns it into that many spaces on receipt lines.
            get { return m_leftMarginOnReceipt; }
            set { m_leftMarginOnReceipt = Math.Min(Math.Max(value, 0), 40); }
        }

        public int CutPercentage
        {
            get { return m_cutPercentage; }
            // Clamped to 0..100; 0 stops EndPrintJob from cutting.
            set { m_cutPercentage = Math.Min(Math.Max(value, 0), 100); ; }
        }

        /// <summary>
        /// Linefeed at end of fiscal receipt output
        /// </summary>
        public int LineFeedsAtReceiptEnd
        {
            // Both line-feed counts are clamped to 0..40 in the same way.
            get { return m_lineFeedsAtReceiptEnd; }
            set { m_lineFeedsAtReceiptEnd = Math.Min(Math.Max(value, 0), 40); }
        }

        /// <summary>
        /// Linefeeds at top of invoice output
        /// </summary>
        public int LineFeedsAtInvoiceTop
        {
            get { return m_lineFeedsAtInvoiceTop; }
            set { m_lineFeedsAtInvoiceTop = Math.Min(Math.Max(value, 0), 40); }
        }

        /// <summary>
        /// Reads the same control property as MapCharacterset below.
        /// </summary>
        public bool CapMapCharacterset
        {
            get { return m_printer.MapCharacterSet; }
        }

        public bool MapCharacterset
        {
            get { return m_printer.MapCharacterSet; }
            set { m_printer.MapCharacterSet = value; }
        }

        public int RecLineChars
        {
            get { return m_printer.RecLineChars; }
        }

        public string RecLineCharsList
        {
            get { return m_printer.RecLineCharsList; }
        }

        public int SlpLineChars
        {
            get { return m_printer.SlpLineChars; }
        }

        public string SlpLineCharsList
        {
            get { return m_printer.SlpLineCharsList; }
        }

        public int JrnLineChars
        {
            get { return m_printer.JrnLineChars; }
        }

        public string JrnLineCharsList
        {
            get { return m_printer.JrnLineCharsList; }
        }

        public int DeviceSharing
        {
            get { return m_deviceSharing; }
            set { m_deviceSharing = value; }
        }

        /// <summary>
        /// Rotation lists come back as the control reports them; RotatePrint searches them for
        /// "L90", "R90" and "180".
        /// </summary>
        public String RecBarocdeRotateList
        {
            get { return m_printer.RecBarCodeRotationList; }    
        }

        public String RecBitmapRotateList
        {
            get { return m_printer.RecBitmapRotationList; }
        }

        public String SlipBarocdeRotateList
        {
            get { return m_printer.SlpBarCodeRotationList; }
        }

        public String SlipBitmapRotateList
        {
            get { return m_printer.SlpBitmapRotationList; }
        }

        /// <summary>
        /// Read and written straight on the control.
        /// </summary>
        public int RotateSpecial
        {
            get { return m_printer.RotateSpecial; }
            set { m_printer.RotateSpecial = value; }
        }

        #region IBothSidesPrinter Members

        /// <summary>
        /// Both-sides slip members are explicit, so they are reached only through an
        /// IBothSidesPrinter reference.
        /// </summary>
        bool IBothSidesPrinter.CapSlpBothSidesPrint
        {
            get { return m_printer.CapSlpBothSidesPrint; }
        }

        int IBothSidesPrinter.SlpPrintSide
        {
            get { return m_printer.SlpPrintSide; }
             
        }

        /// <summary>
        /// Turns to the given slip side through the control and reports the result like the other
        /// operations.
        /// </summary>
        bool IBothSidesPrinter.ChangePrintSide(int side)
        {
            m_lastAction = DeviceAction.ChangePrintSide;
            m_printer.ChangePrintSide(side);
            if (IsError(m_printer.ResultCode, m_printer.ResultCodeExtended))
                return false;

            return true;
        }

        #endregion

        #endregion

        public void Dispose()
        {
            // Closes only when the control reports OPOS_S_IDLE; in any other state the close is
            // skipped, and the COM object is released in every case.
            if (State == OposConstants.OPOS_S_IDLE)
                CloseDevice();
            Marshal.ReleaseComObject(m_printer);
        }

        #region IOposDevice & IDevice

        /// <summary>
        /// These explicit members forward to the Device base, so the object behaves the same
        /// whether reached through the class or through these interfaces.
        /// </summary>
        string IOposDevice.GetPropertiesText()
        {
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

        string IDevice.DeviceID
        {
            get
            {
                return base.DeviceID;
            }
            set
            {
                base.DeviceID = value;
            }
        }

        string IDevice.DeviceName
        {
            get
            {
                return base.DeviceName;
            }
            set
            {
                base.DeviceName = value;
            }
        }

        string IDevice.DeviceType
        {
            get
            {
                return base.DeviceType;
            }
        }

        /// <summary>
        /// Setting this through IDevice lasts only until the next EnableDevice, which chooses the
        /// value again from the character set.
        /// </summary>
        int IDevice.BinaryConversion
        {
            get
            {
                return base.BinaryConversion;
            }
            set
            {
                base.BinaryConversion = value;
            }
        }

        /// <summary>
        /// ClaimTimeout is the wait that ClaimDevice passes to the control.
        /// </summary>
        int IDevice.ClaimTimeout
        {
            get
            {
                return base.ClaimTimeout;
            }
            set
            {
                base.ClaimTimeout = value;
            }
        }

        string IDevice.CustomPropertiesProfile
        {
            get
            {
                return base.CustomPropertiesProfile;
            }
            set
            {
                base.CustomPropertiesProfile = value;
            }
        }

        string IDevice.DebugFile
        {
            get
            {
                return base.DebugFile;
            }
            set
            {
                base.DebugFile = value;
            }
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

        #endregion

        #region ICustomProperty

        void ICustomProperty.AddCustomProperties(List<CustomProperty> properties)
        {
            AddCustomProperties(properties);
        }

        void ICustomProperty.AddCustomProperty(CustomProperty property)
        {
            AddCustomProperty(property);
        }

        /// <summary>
        /// GetProperties by profile ID here is a different overload from the public override that
        /// fills a dictionary.
        /// </summary>
        List<CustomProperty> ICustomProperty.GetProperties(string profileID)
        {
            return GetProperties(profileID);
        }
        #endregion

    }
}
