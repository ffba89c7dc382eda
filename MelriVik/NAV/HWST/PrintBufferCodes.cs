using MelriVik.NAV.Opos;

namespace MelriVik.NAV.HWST
{
    /// <summary>
    /// The "LineType" of a print buffer line. PrintTest's buffer gives StartJob 0, EndJob 1 and Text 2;
    /// the others follow in the order PrintBuffer handles them.
    /// </summary>
    public enum HarwareStationCommand
    {
        StartJob = 0,
        EndJob = 1,
        Text = 2,
        Barcode = 3,
        Bitmap = 4,
        Insert = 5,
        Remove = 6,
        Rotate = 7,
        Graphic = 8,
        BMPFile = 9,
        BMPBlob = 10,
        ChangePrintSide = 11
    }

    /// <summary>
    /// The "Station No." of a print buffer line: the OPOS printer stations.
    /// </summary>
    public enum PrintStation
    {
        Journal = 1,
        Receipt = 2,
        Slip = 4
    }

    /// <summary>
    /// The "BCType" names of a print buffer line as OPOS barcode symbologies.
    /// </summary>
    public enum BarcodeType
    {
        UpcA = OposPrinter.BarcodeType.PTR_BCS_UPCA,
        UpcE = OposPrinter.BarcodeType.PTR_BCS_UPCE,
        EAN8 = OposPrinter.BarcodeType.PTR_BCS_EAN8,
        EAN13 = OposPrinter.BarcodeType.PTR_BCS_EAN13,
        Code39 = OposPrinter.BarcodeType.PTR_BCS_Code39,
        Code128 = OposPrinter.BarcodeType.PTR_BCS_Code128,
        Code128Parsed = OposPrinter.BarcodeType.PTR_BCS_Code128_Parsed,
        PDF417 = OposPrinter.BarcodeType.PTR_BCS_PDF417,
        MaxiCode = OposPrinter.BarcodeType.PTR_BCS_MAXICODE,
        QRcode = OposPrinter.BarcodeType.PTR_BCS_QRCODE
    }

    /// <summary>
    /// The DirectIO commands that configure a Windows printer (WinPrinter handles 902 to 914). No device in
    /// the tree handles LogDevices or WinPrintBufferToFile.
    /// </summary>
    public enum DirectIORequestCodes
    {
        WinPrintXDPI = 902,
        WinPrintYDPI = 903,
        WinPrintCheckQueueForError = 904,
        WinPrintToFile = 905,
        WinPrintToTopMargin = 906,
        WinPrintToBottomMargin = 907,
        WinPrintLeftMargin = 908,
        WinPrintRightMargin = 909,
        WinPrintLineSpacing = 910,
        WinPrintPaperWidth = 911,
        WinPrintLineHeight = 912,
        WinPrintLineChars = 913,
        WinPrintBarCodeHeight = 914,
        LogDevices = 915,
        WinPrintBufferToFile = 916
    }

    /// <summary>
    /// The DeviceSharing values of a shareable device.
    /// </summary>
    public static class OposDeviceProperty
    {
        public const int Exlusive = 0;
        public const int Shared = 1;
    }
}
