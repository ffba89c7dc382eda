/*
 * Collects the string names of hardware-profile settings, print-buffer fields, forecourt and
 * fuel-transaction fields and VAT fields, alongside static helpers that read a typed value out of
 * a DataRow by such a name. Each helper first checks that the row's table has a column of that
 * name. If so, it converts the cell with System.Convert; otherwise it logs a warning through
 * Log.Instance and returns the caller's default. The class holds nothing but constants, so the
 * helpers need no instance or setup.
 */
using System;
using System.Data;
using System.Linq;

namespace MelriVik.NAV
{
    /// <summary>
    /// Declared as a non-static class, but every member is a constant or a static method, so an
    /// instance would carry nothing.
    /// </summary>
    public class HardwareProfileTable
    {
        /// <summary>
        /// FUEL_ID further down has the same value, "ID", so both constants select the same column.
        /// </summary>
        public const string ID = "ID";

        /// <summary>
        /// Each constant in the printer group must equal the column name a caller's row carries; a
        /// mismatch is not an error, but it makes the Read helpers log a warning and return their
        /// default.
        /// </summary>
        public const string PRINTER = "Printer";
        public const string PRINTERNORMAL = "Printer Normal";
        public const string PRINTERBOLD = "Printer Bold";
        public const string PRINTERWIDE = "Printer Wide";
        public const string PRINTERHIGH = "Printer High";
        public const string PRINTERWIDEHIGH = "Printer Wide / High";
        public const string PRINTERITALIC = "Printer Italic";
        public const string PRINTERDEVICENAME = "Printer Device Name";
        public const string OPOSWINDOWSPRINTING = "OPOS Windows Printing";
        public const string PRINTERIMPLDLL = "Printer Impl. DLL";
        public const string PRINTERIMPLTYPENAME = "Printer Impl. Type Name";
        public const string PRINTERCHARACTERSET = "Printer Characterset";
        public const string PRINTERBINCONVERSION = "Print Bin. Conversion";
        public const string LOGOTYPE = "Logo Type";
        public const string LOGONO = "Logo No.";
        public const string LOGOSIZE = "Logo Size";
        public const string LOGOALIGN = "Logo Align";
        public const string LOGO = "Logo";
        public const string PRINTERDOCINESERTTEMOVALTIMEOUT = "Doc. Insert/Removal Timeout";
        /// <summary>
        /// PRINTERHOST and PRINTERPORT ("Printer Server …") differ from PRINTHOST and PRINTPORT
        /// ("Print Server …"), so the two pairs address separate columns, and a row holding only
        /// one pair yields defaults for the other.
        /// </summary>
        public const string PRINTERHOST = "Printer Server Host";
        public const string PRINTERPORT = "Printer Server Port";
        public const string PRINTHOST = "Print Server Host";
        public const string PRINTPORT = "Print Server Port";
        public const string PRINTERREMOTE = "Printer Remote";
        public const string PRINTERLEFTMARGIN = "Left Margin on Receipt";
        public const string PRINTERLINEFEEDSATRECEIPTEND = "No. of LF at Receipt End";
        public const string PRINTERLINEFEEDSATINVOICETOP = "No. of LF at Invoice Top";
        public const string PRINTERCUTPERCENTAGE = "Printer Cut Percentage";
        public const string PRINTERFISCAL = "Fiscal Printer";
        public const string PRINTERSHARING = "Printer Sharing";
        public const string PRINTERCLAIMTIMEOUT = "Printer Claim Timeout";
        public const string WINDOWSPRINTING = "Windows Printing";
        public const string WINPRINTDEBUG = "WinPrint Debug Options";
        public const string WINPRINTBORDERS = "WinPrint Borders";
        public const string WINPRINTTOFILE = "WinPrint To File";
        public const string WINPRINTFOLDERPATH = "WinPrint Folder Path";
        public const string WINPRINTXDPI = "WinPrint Image Xdpi";
        public const string WINPRINTYDPI = "WinPrint Image Ydpi";
        public const string WINPRINTTOPMARGIN = "WinPrint Top Margin";
        public const string WINPRINTBOTTOMMARGIN = "WinPrint Bottom Margin";
        public const string WINPRINTLEFTMARGIN = "WinPrint Left Margin";
        public const string WINPRINTRIGHTMARGIN = "WinPrint Right Margin";
        public const string WINPRINTLINESPACING = "WinPrint Line Spacing (MM)";
        public const string WINPRINTPAPERWIDTH = "WinPrint Paper Width (MM)";
        public const string WINPRINTLINEHEIGHT = "WinPrint Line Height (MM)";
        public const string WINPRINTLINECHARS = "WinPrint Characters Per Line";
        public const string WINPRINTBARCODEHEIGHT = "WinPrint Barcode Height (MM)";
        /// <summary>
        /// The PRBUFF_ names use compact spellings without spaces, such as "LineType" and "BCType",
        /// unlike the profile names above; several are generic ("Text", "Width", "Height"), so they
        /// match any table with such columns.
        /// </summary>
        public const string PRBUFF_LINETYPE = "LineType";
        public const string PRBUFF_STATIONNO = "Station No.";
        public const string PRBUFF_STATIONID = "StationID";
        public const string PRBUFF_TRANSACTIONTYPE = "TransactionType";
        public const string PRBUFF_TEXT = "Text";
        public const string PRBUFF_BARCODETYPE = "BCType";
        public const string PRBUFF_BARCODEPOS = "BCPos";
        public const string PRBUFF_WIDTH = "Width";
        public const string PRBUFF_HEIGHT = "Height";
        public const string PRBUFF_FONTTYPE = "FontType";
        public const string PRBUFF_FISCALLINETYPE = "FiscalLineType";
        public const string PRBUFF_XML = "Xml";
        public const string PRBUFF_TRAINING = "Training";
        public const string PRBUFF_DESIGN = "DesignText";

        /// <summary>
        /// The scanner, drawer, display, keylock, scale, tone and MSR groups each repeat the
        /// printer pattern of a device-name field plus Impl. DLL and Impl. Type Name fields under
        /// their own prefix.
        /// </summary>
        public const string SCANNER = "Scanner";
        public const string SCANNERDEVICENAME = "Scanner Device Name";
        public const string SCANNERIMPLDLL = "Scanner Impl. DLL";
        public const string SCANNERIMPLTYPENAME = "Scanner Impl. Type Name";
        public const string SCANNERAUTODISABLE = "Scanner Autodisable";
        public const string SCANNERSCANDATASTARTINDEX = "Scanner DataLabel Start Index";
        /// <summary>
        /// Claim Timeout names exist only for printer, scanner and drawer; display has a sharing
        /// field but no claim timeout name.
        /// </summary>
        public const string SCANNERCLAIMTIMEOUT = "Scanner Claim Timeout";

        public const string DRAWER = "Drawer";
        public const string DRAWERDEVICENAME = "Drawer Device Name";
        public const string DRAWERIMPLDLL = "Drawer Impl. DLL";
        public const string DRAWERIMPLTYPENAME = "Drawer Impl. Type Name";
        public const string DRAWERSTATUS = "Drawer Status";
        public const string DRAWEROPENTEXT = "Drawer Open Text";
		public const string DRAWERBEEPTIMEOUT = "Drawer Beep Timeout";
		public const string DRAWERBEEPDELAY = "Drawer Beep Delay";
		public const string DRAWERBEEPFREQUENCY = "Drawer Beep Frequency";
		public const string DRAWERBEEPDURATION = "Drawer Beep Duration";
        public const string DRAWERSHARING = "Drawer Sharing";
        public const string DRAWERCLAIMTIMEOUT = "Drawer Claim Timeout";
        public const string DRAWERALERTTYPE = "Drawer Alert Type";

        public const string DISPLAY = "Display";
        public const string DISPLAYDEVICENAME = "Display Device Name";
        public const string DISPLAYIMPLDLL = "Display Impl. DLL";
        public const string DISPLAYIMPLTYPENAME = "Display Impl. Type Name";
        public const string DISPLAYCHARACTERSET = "Display Characterset";
        public const string DISPLAYBINCONVERSION = "Display Bin. Conversion";
        public const string DISPLAYSHARING = "Display Sharing";

        public const string KEYLOCK = "KeyLock";
        public const string KEYLOCKDEVICENAME = "KeyLock Device Name";
        public const string KEYLOCKIMPLDLL = "KeyLock Impl. DLL";
        public const string KEYLOCKIMPLTYPENAME = "KeyLock Impl. Type Name";

        public const string SCALE = "Scale";
        public const string SCALEDEVICENAME = "Scale Device Name";
        public const string SCALEIMPLDLL = "Scale Impl. DLL";
        public const string SCALEIMPLTYPENAME = "Scale Impl. Type Name";
        /// <summary>
        /// Unlike its neighbours, SCALETIMEOUTSECONDS has no device prefix in its value, so it
        /// matches any column named "Timeout in Sec.".
        /// </summary>
        public const string SCALETIMEOUTSECONDS = "Timeout in Sec.";
        public const string VIRTUALSCALEUNIT = "Virtual Scale Unit";

        public const string TONEINDICATOR = "Tone Indicator";
        public const string TONEDEVICENAME = "Tone Device Name"; 
        public const string TONEIMPLDLL = "Tone Impl. DLL";
        public const string TONEIMPLTYPENAME = "Tone Impl. Type Name";
        public const string TONE1PITCH = "Tone1 Pitch";
        public const string TONE1DURATION = "Tone1 Duration";
        public const string TONE1VOLUME = "Tone1 Volume";
        public const string TONE2PITCH = "Tone2 Pitch";
        public const string TONE2DURATION = "Tone2 Duration";
        public const string TONE2VOLUME = "Tone2 Volume";
        public const string INTERTONEWAIT = "Inter Tone Wait";

        public const string MSR = "MSR";
        public const string MSRDEVICENAME = "MSR Device Name"; 
        public const string MSRIMPLDLL = "MSR Impl. DLL";
        public const string MSRIMPLTYPENAME = "MSR Impl. Type Name";
        public const string MSRCLOSEDEVICEONSWIPE = "MSR Close Device on Swipe";
        public const string MSRDISABLEDEVICEONSWIPE = "MSR Disable Device on Swipe";
        public const string MSRREADTRACK1 = "MSR Read Track 1";
        public const string MSRREADTRACK2 = "MSR Read Track 2";
        public const string MSRREADTRACK3 = "MSR Read Track 3";
        public const string MSRREADTRACK4 = "MSR Read Track 4";
        public const string MSRAUTODISABLE = "MSR Autodisable";

        /// <summary>
        /// The Dallas key group has a description field instead of a device name, and it carries
        /// its own port and line settings, separate from the generic SERIAL fields below.
        /// </summary>
        public const string DALLASKEY = "Dallas Key";
        public const string DALLASKEYDESCRIPTION = "Dallas Key Description";
        public const string DALLASKEYIMPLDLL = "Dallas Key Impl. DLL";
        public const string DALLASKEYIMPLTYPENAME = "Dallas Key Impl. Type Name";
        public const string DALLASKEYPORT = "Dallas Key Port";
        public const string DALLASKEYBOUDRATE = "Dallas Key BaudRate";
        public const string DALLASKEYPARITY = "Dallas Key Parity";
        public const string DALLASKEYDATABITS = "Dallas Key DataBits";
        public const string DALLASKEYFLOWCONTROL = "Dallas Key FlowControl";
        public const string DALLASKEYSTOPBITS = "Dallas Key StopBits";

        public const string DEVICEID = "Device ID";

        /// <summary>
        /// IMPLDLL and IMPLTYPENAME are unprefixed forms of the per-device Impl. fields above and
        /// differ from them as strings, so they select other columns.
        /// </summary>
        public const string IMPLDLL = "Impl. DLL";
        public const string IMPLTYPENAME = "Impl. Type Name";
        public const string SERIALPORTNAME = "Serial Port Name";
        public const string SERIALBAUDRATE = "Serial Baud Rate";
        public const string SERIALPARITY = "Serial Parity";
        public const string SERIALDATABITS = "Serial Data Bits";
        public const string SERIALSTOPBITS = "Serial Stop Bits";
        public const string SERIALHANDSHAKE = "Serial Handshake";
        public const string SERIALRTS = "Serial RTS";
        public const string SERIALDTR = "Serial DTR";

        public const string NAME = "Name";
        public const string VALUE = "Value";

        public const string FCPOSPORT = "FC Pos Port";
        public const string FCPORT = "FC Port";

        public const string FCHOSTNAME = "FC Controller Host Name";
        /// <summary>
        /// The FCLOGLEVEL value contains a tab followed by "Integer", so it matches only a column
        /// whose name includes that tab and suffix.
        /// </summary>
        public const string FCLOGLEVEL = "FC Log Level\tInteger";
        public const string FCIMPLFILENAME = "FC Impl File Name";
        public const string FCIMPLFILETYPE = "FC Impl File Type";
        public const string FCCALLINGSOUND = "FC Calling Sound";
        public const string FCCALLINGBLINK = "FC Calling Blink";
        public const string FCSCREENHEIGHT = "FC Screen Height %";
        public const string FCSCREENEXTHEIGHT = "FC Screen Ext Height %";
        public const string FCFUELLINGPOINTCOLUMNS = "FC Fuelling Points Columns";
        public const string FCRESOLUTION = "FC Resolution";
        public const string FCCURRENCYSYMBOL = "FC Currency Symbol";
        public const string FCCULTURENAME = "FC Culture Name";
        public const string FCBASEUNITOFMEASURE = "FC Base Unit of Measure Code";
        public const string FCFORECOURTINUSE = "Forecourt in use";
        public const string FCMANAGERFOLDER = "FC Manager Folder";
        public const string FCMAINSTATEASTEXT = "FC Mainstate as Text";
        public const string FCSOUNDONDRIVEROFF = "FC Sound on Driver Off";
        public const string FCFORECOURTSETUP = "FC Forecourt Setup";

        /// <summary>
        /// FUEL_ID repeats the value of ID, and FUEL_NO ("No.") is equally generic, so these two
        /// match plain columns of those names in any table.
        /// </summary>
        public const string FUEL_NO = "No.";
        public const string FUEL_AMOUNT = "Amount";
        public const string FUEL_AMOUNTDUE = "Amount Due";
        public const string FUEL_AMOUNTDUEVALID = "Amount Due Valid";
        public const string FUEL_AUTHID = "Auth ID";
        public const string FUEL_FINISHTIME = "Finish Time";
        public const string FUEL_FORMATTEDMONEY = "Formatted Money";
        public const string FUEL_FUELLINGMODEID = "Fuelling Mode ID";
        public const string FUEL_FUELLINGPOINTID = "Fuelling Point Id";
        public const string FUEL_FUELNAME = "Fuel Name";
        public const string FUEL_GRADEID = "Grade Id";
        public const string FUEL_GRADEOPTIONNO = "Grade Option No.";
        public const string FUEL_ID = "ID";
        public const string FUEL_ITEMID = "Item ID";
        public const string FUEL_NOZZLEID = "Nozzle ID";
        public const string FUEL_PRICE = "Price";
        public const string FUEL_PRICEGROUPID = "Price Group ID";
        public const string FUEL_PRICESETID = "Price Set ID";
        public const string FUEL_SERVICEMODEID = "Service Mode ID";
        public const string FUEL_STARTLIMITTYPE = "Start Limit Type";
        public const string FUEL_STARTTIME = "Start Time";
        public const string FUEL_SUPERVISED = "Supervised";
        public const string FUEL_TRANSERRORCODE = "Trans. Error Code";
        public const string FUEL_TRANSLOCKID = "Trans. Lock ID";
        public const string FUEL_TRANSSEQID = "Trans. Seq. ID";
        public const string FUEL_VOLUME = "Volume";

        public const string VAT_ID = "Fiscal ID";
        public const string VAT_PERCENT = "VAT %";

        public static double ReadDouble(DataRow row, string fieldName, double defaultValue = 0)
        {
            if (row.Table.Columns.Contains(fieldName))
            {
                return Convert.ToDouble(row[fieldName]);
            }
            // Every miss logs a warning, so reading an absent column across many rows logs once
            // per row.
            Log.Instance.Warn(string.Format("Field name \"{0}\" not found in datatable.", fieldName));
            return defaultValue;
        }

        /// <summary>
        /// Uses the same lookup as ReadDouble but converts with Convert.ToInt32. A double cell is
        /// rounded to the nearest even integer on ties (2.5 becomes 2, 3.5 becomes 4), while a
        /// string such as "2.5" throws FormatException instead of rounding.
        /// </summary>
        public static int ReadInt(DataRow row, string fieldName, int defaultValue = 0)
        {
            if (row.Table.Columns.Contains(fieldName))
            {
                return Convert.ToInt32(row[fieldName]);
            }
            Log.Instance.Warn(string.Format("Field name \"{0}\" not found in datatable.", fieldName));
            return defaultValue;
        }

        /// <summary>
        /// Tries fieldNames in array order and returns the first column found, even if later names
        /// also exist; for example, with {"Printer Server Port", "Print Server Port"} and both
        /// columns present, the first wins. A null array throws ArgumentNullException from ToList.
        /// </summary>
        public static int ReadInt(DataRow row, string[] fieldNames, int defaultValue = 0)
        {
            // marged gathers each name tried, followed by a space, only for the warning; for {"A",
            // "B"} with both missing, it ends as "A B ".
            string marged = "";
            foreach (var fieldName in fieldNames.ToList())
            {
                if (row.Table.Columns.Contains(fieldName))
                {
                    return Convert.ToInt32(row[fieldName]);
                }
                marged += fieldName + " ";
            }

            // Reached only when no name matched; an empty array skips the loop and logs an empty
            // list before returning defaultValue.
            Log.Instance.Warn(string.Format("Field name(s) \"{0}\" not found in datatable.", marged));
            return defaultValue;
        }

        /// <summary>
        /// Convert.ToBoolean accepts a bool cell, a numeric cell (any non-zero value is true) or
        /// the strings "True"/"False" in any case. A string such as "1" or "Yes" throws
        /// FormatException, and DBNull throws InvalidCastException.
        /// </summary>
        public static bool ReadBool(DataRow row, string fieldName, bool defaultValue = false)
        {
            if (row.Table.Columns.Contains(fieldName))
            {
                return Convert.ToBoolean(row[fieldName]);
            }
            Log.Instance.Warn(string.Format("Field name \"{0}\" not found in datatable.", fieldName));
            return defaultValue;
        }

        /// <summary>
        /// The default is returned only when the column is absent: Convert.ToString turns a DBNull
        /// cell into an empty string, so a present but null cell yields "" even when defaultValue
        /// is non-empty.
        /// </summary>
        public static string ReadString(DataRow row, string fieldName, string defaultValue = "")
        {
            if (row.Table.Columns.Contains(fieldName))
            {
                return Convert.ToString(row[fieldName]);
            }
            Log.Instance.Warn(string.Format("Field name \"{0}\" not found in datatable.", fieldName));
            return defaultValue;
        }

    }
}
