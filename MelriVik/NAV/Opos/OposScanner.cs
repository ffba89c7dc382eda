/*
 * Declares the scanner's ScanDataType enum of symbology codes and mirrors each member as a long
 * constant. This lets code read a scanned label's type either as the enum or as a plain number.
 * There is no logic or state here.
 */
namespace MelriVik.NAV.Opos
{
  public class OposScanner
  {
    public enum ScanDataType 
    { 
      /// <summary>
      /// Zero is the enum's default, so an unset ScanDataType field or a cast of 0 gives
      /// SCAN_SDT_UNKNOWN.
      /// </summary>
      SCAN_SDT_UNKNOWN = 0, 
      /// <summary>
      /// Where a name matches OposPrinter.BarcodeType the number matches too (101–122, 131–132,
      /// 201–207, 501), so a cast between the two enums keeps the symbology. The values 123, 133
      /// and 134 exist only there, and 0 and 151–153 only here.
      /// </summary>
      SCAN_SDT_UPCA = 101, 
      SCAN_SDT_UPCE = 102, 
      /// <summary>
      /// JAN8/EAN8, JAN13/EAN13, RSS14/GS1DATABAR and RSS_EXPANDED/GS1DATABAR_E each share one
      /// value. A scanned 103 therefore cannot be told apart as JAN8 or EAN8, and ToString may show
      /// either name.
      /// </summary>
      SCAN_SDT_JAN8 = 103, 
      SCAN_SDT_EAN8 = 103, 
      SCAN_SDT_JAN13 = 104, 
      SCAN_SDT_EAN13 = 104, 
      SCAN_SDT_TF = 105, 
      SCAN_SDT_ITF = 106, 
      SCAN_SDT_Codabar = 107, 
      SCAN_SDT_Code39 = 108, 
      SCAN_SDT_Code93 = 109, 
      SCAN_SDT_Code128 = 110, 
      SCAN_SDT_UPCA_S = 111, 
      SCAN_SDT_UPCE_S = 112, 
      SCAN_SDT_UPCD1 = 113, 
      SCAN_SDT_UPCD2 = 114, 
      SCAN_SDT_UPCD3 = 115, 
      SCAN_SDT_UPCD4 = 116, 
      SCAN_SDT_UPCD5 = 117, 
      SCAN_SDT_EAN8_S = 118, 
      SCAN_SDT_EAN13_S = 119, 
      SCAN_SDT_EAN128 = 120, 
      SCAN_SDT_OCRA = 121, 
      SCAN_SDT_OCRB = 122, 
      SCAN_SDT_RSS14 = 131, 
      SCAN_SDT_RSS_EXPANDED = 132, 
      SCAN_SDT_GS1DATABAR = 131, 
      SCAN_SDT_GS1DATABAR_E = 132, 
      /// <summary>
      /// The values 151–153 have no BarcodeType counterpart, so casting one of them to that enum
      /// gives a value with no named member.
      /// </summary>
      SCAN_SDT_CCA = 151, 
      SCAN_SDT_CCB = 152, 
      SCAN_SDT_CCC = 153, 
      SCAN_SDT_PDF417 = 201, 
      SCAN_SDT_MAXICODE = 202, 
      SCAN_SDT_DATAMATRIX = 203, 
      SCAN_SDT_QRCODE = 204, 
      SCAN_SDT_UQRCODE = 205, 
      SCAN_SDT_AZTEC = 206, 
      SCAN_SDT_UPDF417 = 207, 
      SCAN_SDT_OTHER = 501 
    }
    /// <summary>
    /// Each constant is cast from its enum member at compile time, so enum changes carry over to
    /// it.
    /// </summary>
    public const long SCAN_SDT_UPCA = (long)ScanDataType.SCAN_SDT_UPCA;
    public const long SCAN_SDT_UPCE = (long)ScanDataType.SCAN_SDT_UPCE;
    public const long SCAN_SDT_JAN8 = (long)ScanDataType.SCAN_SDT_JAN8;
    public const long SCAN_SDT_EAN8 = (long)ScanDataType.SCAN_SDT_EAN8;
    public const long SCAN_SDT_JAN13 = (long)ScanDataType.SCAN_SDT_JAN13;
    public const long SCAN_SDT_EAN13 = (long)ScanDataType.SCAN_SDT_EAN13;
    public const long SCAN_SDT_TF = (long)ScanDataType.SCAN_SDT_TF;
    public const long SCAN_SDT_ITF = (long)ScanDataType.SCAN_SDT_ITF;
    public const long SCAN_SDT_Codabar = (long)ScanDataType.SCAN_SDT_Codabar;
    public const long SCAN_SDT_Code39 = (long)ScanDataType.SCAN_SDT_Code39;
    public const long SCAN_SDT_Code93 = (long)ScanDataType.SCAN_SDT_Code93;
    public const long SCAN_SDT_Code128 = (long)ScanDataType.SCAN_SDT_Code128;
    public const long SCAN_SDT_UPCA_S = (long)ScanDataType.SCAN_SDT_UPCA_S;
    public const long SCAN_SDT_UPCE_S = (long)ScanDataType.SCAN_SDT_UPCE_S;
    public const long SCAN_SDT_UPCD1 = (long)ScanDataType.SCAN_SDT_UPCD1;
    public const long SCAN_SDT_UPCD2 = (long)ScanDataType.SCAN_SDT_UPCD2;
    public const long SCAN_SDT_UPCD3 = (long)ScanDataType.SCAN_SDT_UPCD3;
    public const long SCAN_SDT_UPCD4 = (long)ScanDataType.SCAN_SDT_UPCD4;
    public const long SCAN_SDT_UPCD5 = (long)ScanDataType.SCAN_SDT_UPCD5;
    public const long SCAN_SDT_EAN8_S = (long)ScanDataType.SCAN_SDT_EAN8_S;
    public const long SCAN_SDT_EAN13_S = (long)ScanDataType.SCAN_SDT_EAN13_S;
    public const long SCAN_SDT_EAN128 = (long)ScanDataType.SCAN_SDT_EAN128;
    public const long SCAN_SDT_OCRA = (long)ScanDataType.SCAN_SDT_OCRA;
    public const long SCAN_SDT_OCRB = (long)ScanDataType.SCAN_SDT_OCRB;
    public const long SCAN_SDT_RSS14 = (long)ScanDataType.SCAN_SDT_RSS14;
    public const long SCAN_SDT_RSS_EXPANDED = (long)ScanDataType.SCAN_SDT_RSS_EXPANDED;
    public const long SCAN_SDT_GS1DATABAR = (long)ScanDataType.SCAN_SDT_GS1DATABAR;
    public const long SCAN_SDT_GS1DATABAR_E = (long)ScanDataType.SCAN_SDT_GS1DATABAR_E;
    public const long SCAN_SDT_CCA = (long)ScanDataType.SCAN_SDT_CCA;
    public const long SCAN_SDT_CCB = (long)ScanDataType.SCAN_SDT_CCB;
    public const long SCAN_SDT_CCC = (long)ScanDataType.SCAN_SDT_CCC;
    public const long SCAN_SDT_PDF417 = (long)ScanDataType.SCAN_SDT_PDF417;
    public const long SCAN_SDT_MAXICODE = (long)ScanDataType.SCAN_SDT_MAXICODE;
    public const long SCAN_SDT_DATAMATRIX = (long)ScanDataType.SCAN_SDT_DATAMATRIX;
    public const long SCAN_SDT_QRCODE = (long)ScanDataType.SCAN_SDT_QRCODE;
    public const long SCAN_SDT_UQRCODE = (long)ScanDataType.SCAN_SDT_UQRCODE;
    public const long SCAN_SDT_AZTEC = (long)ScanDataType.SCAN_SDT_AZTEC;
    public const long SCAN_SDT_UPDF417 = (long)ScanDataType.SCAN_SDT_UPDF417;
    public const long SCAN_SDT_OTHER = (long)ScanDataType.SCAN_SDT_OTHER;

    /// <summary>
    /// Although it is declared after SCAN_SDT_OTHER, this constant still equals 0, the enum's
    /// default.
    /// </summary>
    public const long SCAN_SDT_UNKNOWN = (long)ScanDataType.SCAN_SDT_UNKNOWN;
  }
}
