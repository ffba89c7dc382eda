/*
 * Holds the settings for a receipt printer device and decides which implementation DLL and type
 * name load it. The constructor calls Clear, which first runs the base reset and then gives every
 * printer field its default. PrinterType, whether set there or afterwards, steers both
 * DefaultImplDLL and DefaultImplType through the same test, so the two always come from matching
 * branches. Equals compares the printer fields one by one and then defers to the base comparison,
 * giving equality by settings rather than by reference.
 */
namespace MelriVik.NAV
{
    using System;
    using Opos;
    using Opos.Properties;
    using Opos.Objects;

    /// <summary>
    /// Passed to the constructors in the SimpleDevices DLL
    /// </summary>
    [Serializable]
    public class PrinterConfig : DeviceConfig, IEquatable<PrinterConfig> 
    {
        /// <summary>
        /// PrinterType 4 selects the Windows printer DLL and type. Any other value uses the OPOS
        /// printer.
        /// </summary>
        protected override string DefaultImplDLL
        {
            // The value is computed on each read rather than stored, so the result follows
            // whatever PrinterType holds at that moment. Only the file name at the end differs
            // between the two branches, and the folder comes from the 32-bit Program Files
            // location.
            get
            {
                // Clear runs during base construction, before PrinterType is set. At that point
                // PrinterType is 0, so the OPOS defaults are used. After changing PrinterType,
                // call SetDefaultImplDLL and SetDefaultImplType to match.
                if (PrinterType == (int)Opos.PrinterType.WinPrinter)
                    return Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) + @"\MelriVik\LSHardwareStation\Devices\OPOS\LSOposPrinterWin.dll";
                return Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) + @"\MelriVik\LSHardwareStation\Devices\OPOS\LSOposPrinter.dll"; 
            }
        }

        /// <summary>
        /// This getter uses the same PrinterType test as DefaultImplDLL. If one condition is
        /// changed, change the other too, or the DLL path and the type name will come from
        /// different branches.
        /// </summary>
        protected override string DefaultImplType
        {
            get
            {
                if (PrinterType == (int)Opos.PrinterType.WinPrinter)
                    return "MelriVik.NAV.Opos.WinPrinter";
                return "MelriVik.NAV.Opos.Printer";
            }
        }


        /// <summary>
        /// Every new instance starts from the defaults in Clear, so a config that is never edited
        /// still has non-empty style strings and nonzero line-feed counts.
        /// </summary>
        public PrinterConfig()
        {
            Clear();
        }

        /// <summary>
        /// Every field from here down is assigned in Clear. When adding a field, also set it there
        /// and add it to Equals, or configs that differ only in the new field will compare equal.
        /// </summary>
        public bool IsFiscal;
        public int PrinterType;
        public int CharacterSet;
        public int LogoType;
        public int BitmapNo;
        public int LogoSize;
        public int LogoAlign;
        public string Logo;
        public string LogoDownloadPath;
        public int PrinterDocInsertRemovalTimeOut;
        public string PrinterNormal;
        public string PrinterBold;
        public string PrinterWide;
        public string PrinterHigh;
        public string PrinterHighWide;
        public string PrinterItalic;
        public int PrinterLeftMargin;
        public int LineFeedsAtReceiptEnd;
        public int LineFeedsAtInvoiceTop;
        public int CutPercentage;
        public int WinPrintDebug;
        public int WinPrintXDPI;
        public int WinPrintYDPI;
        public bool WinPrintToFile;
        public string WinPrintFolderPath;
        public int WinPrintToTopMargin;
        public int WinPrintToBottomMargin;
        public int WinPrintLeftMargin;
        public int WinPrintRightMargin;
        public double WinPrintLineSpacing;
        public double WinPrintPaperWidth;
        public double WinPrintLineHeight;
        public int WinPrintLineChars;
        public int WinPrintBarCodeHeight;
        public bool SavePDFToFile;
        public int WinPrintCheckQueueForError;

        public override void Clear()
        {
            base.Clear();
            // DeviceType is assigned after base.Clear, so the printer device type replaces
            // whatever the base reset leaves in it.
            DeviceType = DeviceTypes.Printer;
            IsFiscal = false;
            // The default type 1 selects the OPOS printer implementation.
            PrinterType = (int)Opos.PrinterType.OPOS;
            CharacterSet = 0;
            LogoType = 0;
            BitmapNo = 1;
            LogoSize = 0;
            LogoAlign = 0;
            Logo = "";
            LogoDownloadPath = "";
            PrinterDocInsertRemovalTimeOut = 30;
            // Each style is a sequence of character codes written in angle brackets. These values
            // are stored and compared as plain text.
            PrinterNormal = "<27><124><78>";
            PrinterBold = "<27><124><98><67>";
            PrinterWide = "<27><124><50><67>";
            PrinterHigh = "<27><124><51><67>";
            PrinterHighWide = "<27><124><52><67>";
            PrinterItalic = "<27><124><105><67>";
            PrinterLeftMargin = 0;
            LineFeedsAtReceiptEnd = 6;
            LineFeedsAtInvoiceTop = 6;
            CutPercentage = 90;
            //WinPrint Printertype only
            WinPrintDebug = 0;
            WinPrintXDPI = 0;
            WinPrintYDPI = 0;
            WinPrintToFile = false;
            WinPrintFolderPath = "";
            WinPrintToTopMargin = 0;
            WinPrintToBottomMargin = 0;
            WinPrintLeftMargin = 0;
            WinPrintRightMargin = 0;
            // The WinPrint values below apply only when PrinterType is 4.
            WinPrintLineSpacing = 10.0;
            WinPrintPaperWidth = 0.0;
            WinPrintLineHeight = 0.0;
            WinPrintLineChars = 0;
            WinPrintBarCodeHeight = 0;
            SavePDFToFile = false;
            WinPrintCheckQueueForError = 0;
        }

        #region Implementation of IEquatable<PrinterConfig>
        /// <summary>
        /// The comparisons are joined with &amp;&amp;, so evaluation stops at the first field that
        /// differs and reaches base.Equals only when every printer field matches. Strings compare
        /// by content and doubles compare exactly. For example, 10.0 against 10.0000001 in
        /// WinPrintLineSpacing makes two configs unequal, and a NaN in any compared double field
        /// makes a config unequal even to itself.
        /// </summary>
        public bool Equals(PrinterConfig other)
        {
            if(other == null)
            {
                return false;
            }

            // SavePDFToFile is not compared, so configs that differ only in it are equal.
            return
                IsFiscal == other.IsFiscal &&
                PrinterType == other.PrinterType &&
                CharacterSet == other.CharacterSet &&
                LogoType == other.LogoType &&
                BitmapNo == other.BitmapNo &&
                LogoSize == other.LogoSize &&
                LogoAlign == other.LogoAlign &&
                Logo == other.Logo &&
                LogoDownloadPath == other.LogoDownloadPath &&
                PrinterDocInsertRemovalTimeOut == other.PrinterDocInsertRemovalTimeOut &&
                PrinterNormal == other.PrinterNormal &&
                PrinterBold == other.PrinterBold &&
                PrinterWide == other.PrinterWide &&
                PrinterHigh == other.PrinterHigh &&
                PrinterHighWide == other.PrinterHighWide &&
                PrinterItalic == other.PrinterItalic &&
                PrinterLeftMargin == other.PrinterLeftMargin &&
                LineFeedsAtReceiptEnd == other.LineFeedsAtReceiptEnd &&
                LineFeedsAtInvoiceTop == other.LineFeedsAtInvoiceTop &&
                CutPercentage == other.CutPercentage &&
                WinPrintDebug == other.WinPrintDebug &&
                WinPrintXDPI == other.WinPrintXDPI &&
                WinPrintYDPI == other.WinPrintYDPI &&
                WinPrintToFile == other.WinPrintToFile &&
                WinPrintFolderPath == other.WinPrintFolderPath &&
                WinPrintToTopMargin == other.WinPrintToTopMargin &&
                WinPrintToBottomMargin == other.WinPrintToBottomMargin &&
                WinPrintLeftMargin == other.WinPrintLeftMargin &&
                WinPrintRightMargin == other.WinPrintRightMargin &&
                WinPrintLineSpacing == other.WinPrintLineSpacing &&
                WinPrintPaperWidth == other.WinPrintPaperWidth &&
                WinPrintLineHeight == other.WinPrintLineHeight &&
                WinPrintLineChars == other.WinPrintLineChars &&
                WinPrintBarCodeHeight == other.WinPrintBarCodeHeight &&
                WinPrintCheckQueueForError == other.WinPrintCheckQueueForError &&
                base.Equals(other);

        }
        #endregion
    }
}
