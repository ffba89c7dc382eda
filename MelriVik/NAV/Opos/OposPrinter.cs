/*
 * Gathers printer constants as named long values. Several are backed by enums (Station,
 * CharacterSet, MapMode, BarcodeType), so callers can pass either the typed enum member or the
 * plain number. GetExtendedErrorText turns an extended printer error code into text from the
 * Resources strings. When the code matches nothing, it falls back to a generic message that
 * carries the raw number. Nothing keeps state: every member is const or static.
 */
using MelriVik.NAV.Opos.Properties;

namespace MelriVik.NAV.Opos
{
  public class OposPrinter
  {
    #region Printer constants

    /// <summary>
    /// Single stations are the bits 1, 2 and 4, and each pair is their OR, so PTR_S_JOURNAL_RECEIPT
    /// is 1|2 = 3. Each PTR_TWO_ value adds 0x8000 (32768) to the matching pair, e.g. 32771 = 32768
    /// + 3.
    /// </summary>
    public enum Station 
    { 
      PTR_S_JOURNAL = 1, 
      PTR_S_RECEIPT = 2, 
      PTR_S_JOURNAL_RECEIPT = 3, 
      PTR_S_SLIP = 4, 
      PTR_S_JOURNAL_SLIP = 5, 
      PTR_S_RECEIPT_SLIP = 6, 
      PTR_TWO_RECEIPT_JOURNAL = 32771, 
      PTR_TWO_SLIP_JOURNAL = 32773, 
      PTR_TWO_SLIP_RECEIPT = 32774 
    }
    /// <summary>
    /// Each long constant is cast from its enum member at compile time, so changing an enum value
    /// changes the matching constant with it.
    /// </summary>
    public const long PTR_S_JOURNAL = (long) Station.PTR_S_JOURNAL;
    public const long PTR_S_RECEIPT = (long) Station.PTR_S_RECEIPT;
    public const long PTR_S_SLIP = (long) Station.PTR_S_SLIP;
    public const long PTR_S_JOURNAL_RECEIPT = (long) Station.PTR_S_JOURNAL_RECEIPT;
    public const long PTR_S_JOURNAL_SLIP = (long) Station.PTR_S_JOURNAL_SLIP;
    public const long PTR_S_RECEIPT_SLIP = (long) Station.PTR_S_RECEIPT_SLIP;

    public const long PTR_TWO_RECEIPT_JOURNAL = (long) Station.PTR_TWO_RECEIPT_JOURNAL;
    public const long PTR_TWO_SLIP_JOURNAL = (long) Station.PTR_TWO_SLIP_JOURNAL;
    public const long PTR_TWO_SLIP_RECEIPT = (long) Station.PTR_TWO_SLIP_RECEIPT;

    // Character sets (CapCharacterSet property)
    public const long PTR_CCS_ALPHA = 1;
    /// <summary>
    /// PTR_CCS_ASCII and PTR_CCS_UNICODE hold the same numbers, 998 and 997, as PTR_CS_ASCII and
    /// PTR_CS_UNICODE below.
    /// </summary>
    public const long PTR_CCS_ASCII = 998;
    public const long PTR_CCS_KANA = 10;
    public const long PTR_CCS_KANJI = 11;
    public const long PTR_CCS_UNICODE = 997;

    /// <summary>
    /// PTR_CS_WINDOWS and PTR_CS_ANSI share 999. A CharacterSet value of 999 cannot tell the two
    /// apart, and ToString on it may return either name.
    /// </summary>
    public enum CharacterSet { PTR_CS_UNICODE = 997, PTR_CS_ASCII = 998, PTR_CS_WINDOWS = 999, PTR_CS_ANSI = 999 }
    public const long PTR_CS_UNICODE = (long) CharacterSet.PTR_CS_UNICODE;
    public const long PTR_CS_ASCII = (long) CharacterSet.PTR_CS_ASCII;
    public const long PTR_CS_WINDOWS = (long) CharacterSet.PTR_CS_WINDOWS;
    public const long PTR_CS_ANSI = (long) CharacterSet.PTR_CS_ANSI;

    public const long PTR_EL_NONE = 1;
    public const long PTR_EL_RECOVERABLE = 2;
    public const long PTR_EL_FATAL = 3;

    /// <summary>
    /// None = 0 exists only in the enum and has no long constant, so default(MapMode) reads as None
    /// rather than as a real map mode.
    /// </summary>
    public enum MapMode { None = 0, PTR_MM_DOTS = 1, PTR_MM_TWIPS = 2, PTR_MM_ENGLISH = 3, PTR_MM_METRIC = 4 }
    public const long PTR_MM_DOTS = (long) MapMode.PTR_MM_DOTS;
    public const long PTR_MM_TWIPS = (long) MapMode.PTR_MM_TWIPS;
    public const long PTR_MM_ENGLISH = (long) MapMode.PTR_MM_ENGLISH ;
    public const long PTR_MM_METRIC =  (long) MapMode.PTR_MM_METRIC;

    /// <summary>
    /// Each color is a single bit, so several can be combined with OR, e.g. PRIMARY|CUSTOM1 = 3,
    /// and tested with AND.
    /// </summary>
    public const long PTR_COLOR_PRIMARY = 1;
    public const long PTR_COLOR_CUSTOM1 = 2;
    public const long PTR_COLOR_CUSTOM2 = 4;
    public const long PTR_COLOR_CUSTOM3 = 8;
    public const long PTR_COLOR_CUSTOM4 = 16;
    public const long PTR_COLOR_CUSTOM5 = 32;
    public const long PTR_COLOR_CUSTOM6 = 64;
    public const long PTR_COLOR_CYAN = 256;
    public const long PTR_COLOR_MAGENTA = 512;
    public const long PTR_COLOR_YELLOW = 1024;
    /// <summary>
    /// 0x80000000 is the top bit of a 32-bit value. Held as a long it is the positive number
    /// 2147483648, which is above int.MaxValue.
    /// </summary>
    public const long PTR_COLOR_FULL = 0x80000000;

    // Cartridge notification (CapCartridgeSensor property)
    public const long PTR_CART_UNKNOWN = 0x10000000;
    /// <summary>
    /// PTR_CART_OK is zero, so it can only be checked by equality. REMOVED, EMPTY, NEAREND,
    /// CLEANING and UNKNOWN are separate bits that can be ORed together, e.g. EMPTY|CLEANING = 10.
    /// </summary>
    public const long PTR_CART_OK = 0;
    public const long PTR_CART_REMOVED = 1;
    public const long PTR_CART_EMPTY = 2;
    public const long PTR_CART_NEAREND = 4;
    public const long PTR_CART_CLEANING = 8;

    // Cut paper notification (CapCutter property)
    public const long PTR_CN_DISABLED = 0;
    public const long PTR_CN_ENABLED = 1;

    // Print modes (<Station>PrintMode methods)
    public const long PTR_PM_BITMAP = 1;
    /// <summary>
    /// These print-mode values are bits from 1 to 16 that combine with OR, e.g. BITMAP|BM_ROTATE =
    /// 5.
    /// </summary>
    public const long PTR_PM_BARCODE = 2;
    public const long PTR_PM_BM_ROTATE = 4;
    public const long PTR_PM_BC_ROTATE = 8;
    public const long PTR_PM_OPAQUE = 16;

    /// <summary>
    /// The four directions are plain choices from 1 to 4, not bit flags.
    /// </summary>
    public const long PTR_PD_LEFT_TO_RIGHT = 1;
    public const long PTR_PD_BOTTOM_TO_TOP = 2;
    public const long PTR_PD_RIGHT_TO_LEFT = 3;
    public const long PTR_PD_TOP_TO_BOTTOM = 4;

    // Cut types (CutPaper method) 

    public const long PTR_CP_FULLCUT = 100;

    /// <summary>
    /// These page-mode values reuse the PTR_PM_ prefix as single choices from 1 to 4.
    /// PTR_PM_PAGE_MODE equals PTR_PM_BITMAP (1), so a bare number does not show which group it
    /// belongs to.
    /// </summary>
    public const long PTR_PM_PAGE_MODE = 1;
    public const long PTR_PM_PRINT_SAVE = 2;
    public const long PTR_PM_NORMAL = 3;
    public const long PTR_PM_CANCEL = 4;

    // Alignments (BarcodeData, BitmapData, and PrintBarcode methods) 
    public const long PTR_BC_LEFT = -1;        
    /// <summary>
    /// Alignments are negative. The values -1 to -3 equal PTR_BM_LEFT, CENTER and RIGHT, and
    /// PTR_BC_TEXT_NONE shares -11 with PTR_BM_ASIS.
    /// </summary>
    public const long PTR_BC_CENTER = -2;      
    public const long PTR_BC_RIGHT = -3;       
    public const long PTR_BC_TEXT_NONE = -11;  
    public const long PTR_BC_TEXT_ABOVE = -12; 
    public const long PTR_BC_TEXT_BELOW = -13; 

    // Symbologies (BarcodeData method)
    public enum BarcodeType
    {
      /// <summary>
      /// Some names are aliases for one value: JAN8/EAN8 are 103, JAN13/EAN13 are 104,
      /// RSS14/GS1DATABAR are 131 and RSS_EXPANDED/GS1DATABAR_E are 132. ToString on those values
      /// may return either name.
      /// </summary>
      PTR_BCS_UPCA = 101,
      PTR_BCS_UPCE = 102,
      PTR_BCS_JAN8 = 103,
      PTR_BCS_EAN8 = 103,
      PTR_BCS_JAN13 = 104,
      PTR_BCS_EAN13 = 104,
      PTR_BCS_TF = 105,
      PTR_BCS_ITF = 106,
      PTR_BCS_Codabar = 107,
      PTR_BCS_Code39 = 108,
      PTR_BCS_Code93 = 109,
      PTR_BCS_Code128 = 110,
      PTR_BCS_UPCA_S = 111,
      PTR_BCS_UPCE_S = 112,
      PTR_BCS_UPCD1 = 113,
      PTR_BCS_UPCD2 = 114,
      PTR_BCS_UPCD3 = 115,
      PTR_BCS_UPCD4 = 116,
      PTR_BCS_UPCD5 = 117,
      PTR_BCS_EAN8_S = 118,
      PTR_BCS_EAN13_S = 119,
      PTR_BCS_EAN128 = 120,
      PTR_BCS_OCRA = 121,
      PTR_BCS_OCRB = 122,
      PTR_BCS_Code128_Parsed = 123,
      PTR_BCS_RSS14 = 131,
      PTR_BCS_RSS_EXPANDED = 132,
      PTR_BCS_GS1DATABAR = 131,
      PTR_BCS_GS1DATABAR_E = 132,
      PTR_BCS_GS1DATABAR_S = 133,
      PTR_BCS_GS1DATABAR_E_S = 134,
      PTR_BCS_PDF417 = 201,
      PTR_BCS_MAXICODE = 202,
      PTR_BCS_DATAMATRIX = 203,
      PTR_BCS_QRCODE = 204,
      PTR_BCS_UQRCODE = 205,
      PTR_BCS_AZTEC = 206,
      PTR_BCS_UPDF417 = 207,
      PTR_BCS_OTHER = 501       
    }
    public const long PTR_BCS_UPCA = (long) BarcodeType.PTR_BCS_UPCA;
    public const long PTR_BCS_UPCE = (long) BarcodeType.PTR_BCS_UPCE;
    public const long PTR_BCS_JAN8 = (long) BarcodeType.PTR_BCS_JAN8;
    public const long PTR_BCS_EAN8 = (long) BarcodeType.PTR_BCS_EAN8;
    public const long PTR_BCS_JAN13 = (long) BarcodeType.PTR_BCS_JAN13;
    public const long PTR_BCS_EAN13 = (long) BarcodeType.PTR_BCS_EAN13;
    public const long PTR_BCS_TF = (long) BarcodeType.PTR_BCS_TF;
    public const long PTR_BCS_ITF = (long) BarcodeType.PTR_BCS_ITF;
    public const long PTR_BCS_Codabar = (long) BarcodeType.PTR_BCS_Codabar;
    public const long PTR_BCS_Code39 = (long) BarcodeType.PTR_BCS_Code39;
    public const long PTR_BCS_Code93 = (long) BarcodeType.PTR_BCS_Code93;
    public const long PTR_BCS_Code128 = (long) BarcodeType.PTR_BCS_Code128;
    public const long PTR_BCS_UPCA_S = (long) BarcodeType.PTR_BCS_UPCA_S;
    public const long PTR_BCS_UPCE_S = (long) BarcodeType.PTR_BCS_UPCE_S;
    public const long PTR_BCS_UPCD1 = (long) BarcodeType.PTR_BCS_UPCD1;
    public const long PTR_BCS_UPCD2 = (long) BarcodeType.PTR_BCS_UPCD2;
    public const long PTR_BCS_UPCD3 = (long) BarcodeType.PTR_BCS_UPCD3;
    public const long PTR_BCS_UPCD4 = (long) BarcodeType.PTR_BCS_UPCD4;
    public const long PTR_BCS_UPCD5 = (long) BarcodeType.PTR_BCS_UPCD5;
    public const long PTR_BCS_EAN8_S = (long) BarcodeType.PTR_BCS_EAN8_S;
    public const long PTR_BCS_EAN13_S = (long) BarcodeType.PTR_BCS_EAN13_S;
    public const long PTR_BCS_EAN128 = (long) BarcodeType.PTR_BCS_EAN128;
    public const long PTR_BCS_OCRA = (long) BarcodeType.PTR_BCS_OCRA;
    public const long PTR_BCS_OCRB = (long) BarcodeType.PTR_BCS_OCRB;
    public const long PTR_BCS_Code128_Parsed = (long) BarcodeType.PTR_BCS_Code128_Parsed;
    public const long PTR_BCS_RSS14 = (long) BarcodeType.PTR_BCS_RSS14;
    public const long PTR_BCS_RSS_EXPANDED = (long) BarcodeType.PTR_BCS_RSS_EXPANDED;
    public const long PTR_BCS_GS1DATABAR = (long) BarcodeType.PTR_BCS_GS1DATABAR;
    public const long PTR_BCS_GS1DATABAR_E = (long) BarcodeType.PTR_BCS_GS1DATABAR_E;
    public const long PTR_BCS_GS1DATABAR_S = (long) BarcodeType.PTR_BCS_GS1DATABAR_S;
    public const long PTR_BCS_GS1DATABAR_E_S = (long) BarcodeType.PTR_BCS_GS1DATABAR_E_S;
    public const long PTR_BCS_PDF417 = (long) BarcodeType.PTR_BCS_PDF417;
    public const long PTR_BCS_MAXICODE = (long) BarcodeType.PTR_BCS_MAXICODE;
    public const long PTR_BCS_DATAMATRIX = (long) BarcodeType.PTR_BCS_DATAMATRIX;
    public const long PTR_BCS_QRCODE = (long) BarcodeType.PTR_BCS_QRCODE;
    public const long PTR_BCS_UQRCODE = (long) BarcodeType.PTR_BCS_UQRCODE;
    public const long PTR_BCS_AZTEC = (long) BarcodeType.PTR_BCS_AZTEC;
    public const long PTR_BCS_UPDF417 = (long) BarcodeType.PTR_BCS_UPDF417;
    public const long PTR_BCS_OTHER = (long) BarcodeType.PTR_BCS_OTHER;

    // Alignments (BitmapData method)
    public const long PTR_BM_ASIS = -11;
    public const long PTR_BM_LEFT = -1;
    public const long PTR_BM_CENTER = -2;
    public const long PTR_BM_RIGHT = -3;

    // Bitmap file formats (BitmapData method)
    public const long PTR_BMT_BMP = 1;
    public const long PTR_BMT_JPEG = 2;
    public const long PTR_BMT_GIF = 3;

    // Print options (PrintNormal method)
    public const long PTR_RP_NORMAL = 0x0001;
    /// <summary>
    /// All three rotations set bit 0x0100 over the low values 1–3. BARCODE (0x1000) and BITMAP
    /// (0x2000) use bits clear of them, so an OR keeps both parts, e.g. RIGHT90|BARCODE = 0x1101.
    /// </summary>
    public const long PTR_RP_RIGHT90 = 0x0101;
    public const long PTR_RP_LEFT90 = 0x0102;
    public const long PTR_RP_ROTATE180 = 0x0103;
    public const long PTR_RP_BARCODE = 0x1000;
    public const long PTR_RP_BITMAP = 0x2000;

    // PageModePrint positions (PageModePrint method) 
    public const long PTR_L_TOP = 1;
    public const long PTR_L_BOTTOM = 2;

    // Transaction control (TransactionPrint method)
    public const long PTR_TP_TRANSACTION = 11;
    public const long PTR_TP_NORMAL = 12;

    // Media delivery mode (MediaPosition method) 
    public const long PTR_MF_TO_TAKEUP = 1;
    /// <summary>
    /// Each delivery mode is a single bit: 1, 2, 4 or 8.
    /// </summary>
    public const long PTR_MF_TO_CUTTER = 2;
    public const long PTR_MF_TO_CURRENT_TOF = 4;
    public const long PTR_MF_TO_NEXT_TOF = 8;

    // Paper movement mode (MediaPositionPaperSide method) 
    public const long PTR_PS_UNKNOWN = 0;
    /// <summary>
    /// PTR_PS_UNKNOWN is zero, so an unset long side value reads as unknown.
    /// </summary>
    public const long PTR_PS_SIDE1 = 1;
    public const long PTR_PS_SIDE2 = 2;
    public const long PTR_PS_OPPOSITE = 3;

    // Ruled line types (RuleSpacing property) 
    public const long PTR_RL_HORIZONTAL = 1;
    public const long PTR_RL_VERTICAL = 2;

    // Ruled lines styles (RulePPattern property)
    public const long PTR_LS_SINGLE_SOLID_LINE = 1;
    public const long PTR_LS_DOUBLE_SOLID_LINE = 2;
    public const long PTR_LS_BROKEN_LINE = 3;
    public const long PTR_LS_CHAIN_LINE = 4;

    // Values of StatusUpdateEvent data event 
    // Cover open or closed 
    public const long PTR_SUE_COVER_OPEN = 11;
    public const long PTR_SUE_COVER_OK = 12;

    // Journal cover open or closed 
    public const long PTR_SUE_JRN_COVER_OPEN = 60;
    /// <summary>
    /// Each station's cover has its own open/ok pair, apart from the general pair 11–12: journal
    /// 60–61, receipt 62–63, slip 64–65.
    /// </summary>
    public const long PTR_SUE_JRN_COVER_OK = 61;

    // Receipt cover open or closed 
    public const long PTR_SUE_REC_COVER_OPEN = 62;
    public const long PTR_SUE_REC_COVER_OK = 63;

    // Slip cover open or closed 
    public const long PTR_SUE_SLP_COVER_OPEN = 64;
    public const long PTR_SUE_SLP_COVER_OK = 65;

    // Journal paper empty or not 
    public const long PTR_SUE_JRN_EMPTY = 21;
    /// <summary>
    /// Paper status comes in threes per station, in the order empty, near-empty, ok: journal 21–23,
    /// receipt 24–26, slip 27–29.
    /// </summary>
    public const long PTR_SUE_JRN_NEAREMPTY = 22;
    public const long PTR_SUE_JRN_PAPEROK = 23;

    // Receipt paper empty or not 
    public const long PTR_SUE_REC_EMPTY = 24;
    public const long PTR_SUE_REC_NEAREMPTY = 25;
    public const long PTR_SUE_REC_PAPEROK = 26;

    // Slip paper empty or not 
    public const long PTR_SUE_SLP_EMPTY = 27;
    public const long PTR_SUE_SLP_NEAREMPTY = 28;
    public const long PTR_SUE_SLP_PAPEROK = 29;

    // Journal cartridge status 
    public const long PTR_SUE_JRN_CARTRIDGE_EMPTY = 41;
    /// <summary>
    /// Cartridge status comes in fours per station, each group ending with its OK value: journal
    /// 41–44, receipt 45–48, slip 49–52.
    /// </summary>
    public const long PTR_SUE_JRN_CARTRIDGE_NEAREMPTY = 42;
    public const long PTR_SUE_JRN_HEAD_CLEANING = 43;
    public const long PTR_SUE_JRN_CARTRIDGE_OK = 44;

    // Receipt cartridge status 
    public const long PTR_SUE_REC_CARTRIDGE_EMPTY = 45;
    public const long PTR_SUE_REC_CARTRIDGE_NEAREMPTY = 46;
    public const long PTR_SUE_REC_HEAD_CLEANING = 47;
    public const long PTR_SUE_REC_CARTRIDGE_OK = 48;

    // Slip cartridge status 
    public const long PTR_SUE_SLP_CARTRIDGE_EMPTY = 49;
    public const long PTR_SUE_SLP_CARTRIDGE_NEAREMPTY = 50;
    public const long PTR_SUE_SLP_HEAD_CLEANING = 51;
    public const long PTR_SUE_SLP_CARTRIDGE_OK = 52;

    public const long PTR_SUE_IDLE = 1001;

    // OPOS Printer Error codes
    public const long OPOS_EPTR_COVER_OPEN = 201;
    /// <summary>
    /// Extended printer codes run from 201 to 216 with no gap, and each has one branch in
    /// GetExtendedErrorText. The scale class reuses 201–203 for other errors, so a code has meaning
    /// only together with its device.
    /// </summary>
    public const long OPOS_EPTR_JRN_EMPTY = 202;
    public const long OPOS_EPTR_REC_EMPTY = 203;
    public const long OPOS_EPTR_SLP_EMPTY = 204;
    public const long OPOS_EPTR_SLP_FORM = 205;
    public const long OPOS_EPTR_TOOBIG = 206;
    public const long OPOS_EPTR_BADFORMAT = 207;
    public const long OPOS_EPTR_JRN_CARTRIDGE_REMOVED = 208;
    public const long OPOS_EPTR_JRN_CARTRIDGE_EMPTY = 209;
    public const long OPOS_EPTR_JRN_HEAD_CLEANING = 210;
    public const long OPOS_EPTR_REC_CARTRIDGE_REMOVED = 211;
    public const long OPOS_EPTR_REC_CARTRIDGE_EMPTY = 212;
    public const long OPOS_EPTR_REC_HEAD_CLEANING = 213;
    public const long OPOS_EPTR_SLP_CARTRIDGE_REMOVED = 214;
    public const long OPOS_EPTR_SLP_CARTRIDGE_EMPTY = 215;
    public const long OPOS_EPTR_SLP_HEAD_CLEANING = 216;
    #endregion Printer constants


    #region static OPOS Functions

    /// <summary>
    /// Compares the int argument, widened to long, against the sixteen printer error constants in
    /// turn and returns the resource string of the first match.
    /// </summary>
    public static string GetExtendedErrorText(int errorNoExtended)
    {
      if (errorNoExtended == OPOS_EPTR_COVER_OPEN)
        return Resources.PrinterCoverIsOpen;

      if (errorNoExtended == OPOS_EPTR_JRN_EMPTY)
        return Resources.PrinterJournalStationIsOutOfPaper;

      if (errorNoExtended == OPOS_EPTR_REC_EMPTY)
        return Resources.PrinterReceiptStationIsOutOfPaper;

      if (errorNoExtended == OPOS_EPTR_SLP_EMPTY)
        return Resources.FormIsNotPresentInThePrinter;

      if (errorNoExtended == OPOS_EPTR_SLP_FORM)
        return Resources.FormIsStillPresentInThePrinter;

      if (errorNoExtended == OPOS_EPTR_TOOBIG)
        return Resources.BitmapIsEitherTooWideToPrintWithoutTransformation;

      if (errorNoExtended == OPOS_EPTR_BADFORMAT)
        return Resources.SpecifiedFileIsEitherNotABitmapFileOrIsNotSupported;

      if (errorNoExtended == OPOS_EPTR_JRN_CARTRIDGE_REMOVED)
        return Resources.JournalCartridgeHasBeenRemoved;

      if (errorNoExtended == OPOS_EPTR_JRN_CARTRIDGE_EMPTY)
        return Resources.JournalCartridgeIsEmpty;

      if (errorNoExtended == OPOS_EPTR_JRN_HEAD_CLEANING)
        return Resources.JournalCartridgeHeadIsBeingCleaned;

      if (errorNoExtended == OPOS_EPTR_REC_CARTRIDGE_REMOVED)
        return Resources.ReceiptCartridgeHasBeenRemoved;

      if (errorNoExtended == OPOS_EPTR_REC_CARTRIDGE_EMPTY)
        return Resources.ReceiptCartridgeIsEmpty;

      if (errorNoExtended == OPOS_EPTR_REC_HEAD_CLEANING)
        return Resources.ReceiptCartridgeHeadIsBeingCleaned;

      if (errorNoExtended == OPOS_EPTR_SLP_CARTRIDGE_REMOVED)
        return Resources.SlipCartridgeHasBeenRemoved;

      if (errorNoExtended == OPOS_EPTR_SLP_CARTRIDGE_EMPTY)
        return Resources.SlipCartridgeIsEmpty;

      if (errorNoExtended == OPOS_EPTR_SLP_HEAD_CLEANING)
        return Resources.SlipCartridgeHeadIsBeingCleaned;

      // An unmatched code keeps its number in the text, so 217 gives the unknown-error string
      // followed by " (217)".
      return Resources.UnknownExtendedError + " (" + errorNoExtended.ToString() + ")";
    }

    #endregion static OPOS Functions
  }
}
