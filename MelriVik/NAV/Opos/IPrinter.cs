/*
 * Declares a printer as a duplex WCF service whose replies reach clients through IPrinterCallback.
 * Printing, paper cutting, bitmaps, barcodes and page handling are operation contracts. The logo,
 * layout, line-width and capability properties and the OnDataEvent event are not operations, so
 * they are read and set only on the object itself. Most operations return a bool.
 */
using System;
using System.ServiceModel;

namespace MelriVik.NAV.Opos {
    [ServiceContract(CallbackContract = typeof(IPrinterCallback))]
    
    public interface IPrinter : IShareableDevice {
        event EventHandler<PrinterEventArgs> OnDataEvent;

        /// <summary>
        /// The logo settings are plain properties, so a remote client cannot change them.
        /// </summary>
        int BitmapNo { get; set; }
        string Logo { get; set; }
        LogoType LogoType { get; set; }
        LogoAlign LogoAlign { get; set; }
        LogoSize LogoSize { get; set; }
        System.Collections.Generic.Dictionary<string, int> Logos { get; set; }
        int CharacterSet { get; set; }
        string CharacterSetList { get; }
        int MapMode { get; set; }
        int DocumentInsertRemovalTimeout { get; set; }

        [OperationContract]
        void UpdateStatusMessage(string message);

        /// <summary>
        /// CutPaper takes its percentage on each call, apart from the CutPercentage property.
        /// </summary>
        [OperationContract]
        bool CutPaper(int pPercentage);

        [OperationContract]
        bool StartPrintJob(int station, int transactionType);

        /// <summary>
        /// Takes the same parameters as StartPrintJob plus a timeout, and is a separate operation.
        /// </summary>
        [OperationContract]
        bool StartPrintJobEx(int station, int transactionType, int timeout);

        [OperationContract]
        bool EndPrintJob(bool pCutPaper);

        /// <summary>
        /// Each overload is an operation of its own, since the HWST prints with all three.
        /// </summary>
        [OperationContract(Name = "PrintNormalText")]
        bool PrintNormal(int station, string text);
        [OperationContract(Name = "PrintNormalFont")]
        bool PrintNormal(int station, string text, FontType fontType);
        /// <summary>
        /// This overload has no Name, so it keeps the default operation name PrintNormal, which the
        /// two named overloads leave free.
        /// </summary>
        [OperationContract]
        bool PrintNormal(int station, string text, FontType fontType, string design);

        [OperationContract]
        bool PrintBarcode(int station, string barcodeData, int width, int height, int bcType, int bcTextPos);

        [OperationContract]
        bool SetBitmap(int bitmapNo, int station, string filename, LogoAlign alignment);

        /// <summary>
        /// The bitmap is given only by bitmapNo, the same key that SetBitmap takes along with a
        /// file name.
        /// </summary>
        [OperationContract]
        bool PrintBitmap(int station, int bitmapNo);

        /// <summary>
        /// Unlike PrintBitmap, this call takes alignment and size as LogoAlign and LogoSize on each
        /// call.
        /// </summary>
        [OperationContract]
        bool PrintFlashedBitmap(int station, int bitmapNo, LogoAlign alignment, LogoSize size);

        [OperationContract]
        bool RotatePrint(int station, int direction);

        [OperationContract]
        bool SetEscChars(String norm, String bold, String wide,
                         String high, String wide_high, String italic);

        [OperationContract]
        bool InsertPage();

        [OperationContract]
        bool RemovePage();

        bool CapSlpPresent { get; }
        bool CapJrnPresent { get; }

        bool CapRecBarCode { get; }
        bool CapSlpBarCode { get; }
        bool CapRecBitmap { get; }
        bool CapSlpBitmap { get; }
        bool CapRecPapercut { get; }
        bool CapRecRotate180 { get; }
        bool CapRecLeft90 { get; }
        bool CapRecRight90 { get; }
        bool CapSlpRotate180 { get; }
        bool CapSlpLeft90 { get; }
        bool CapSlpRight90 { get; }

        int LeftMarginOnReceipt { get; set; }
        int LineFeedsAtReceiptEnd { get; set; }
        int LineFeedsAtInvoiceTop { get; set; }
        int CutPercentage { get; set; }

        /// <summary>
        /// Each line-width value has a string list property beside it.
        /// </summary>
        int RecLineChars { get; }
        String RecLineCharsList { get; }
        int SlpLineChars { get; }
        String SlpLineCharsList { get; }
        int JrnLineChars { get; }
        String JrnLineCharsList { get; }

        String RecBarocdeRotateList { get; }
        String RecBitmapRotateList { get; }
        String SlipBarocdeRotateList { get; }
        String SlipBitmapRotateList { get; }

        int RotateSpecial { get; set; }
    }
}
