using System;
using System.Collections.Generic;
using System.ServiceModel;

using MelriVik.NAV.Opos;

namespace MelriVik.NAV.HWST
{
    public class MockPrinter : MockDevice, IPrinter
    {
        /// <summary>
        /// Null until PrinterDataEvent first runs inside a WCF operation; after that it stays bound
        /// to that first caller's channel, even when later messages come from other contexts.
        /// </summary>
        IPrinterCallback printer_callback;
        public int BitmapNo { get; set; }
        public string Logo { get; set; }
        public LogoType LogoType { get; set; }
        public LogoAlign LogoAlign { get; set; }
        public LogoSize LogoSize { get; set; }
        /// <summary>
        /// Not initialised here, so it reads null until a caller assigns a dictionary.
        /// </summary>
        public Dictionary<string, int> Logos { get; set; } 
        public int CharacterSet { get; set; }
        public string CharacterSetList { get; }
        public int MapMode { get; set; }
        public int DocumentInsertRemovalTimeout { get; set; }

        /// <summary>
        /// Local subscribers are notified before the remote client, so an exception from a local
        /// handler stops the message from reaching the callback channel.
        /// </summary>
        void PrinterDataEvent(string message)
        {
            if (printer_callback == null)
            {
                // Current is null when the call is not made from inside a WCF service operation,
                // and then the callback stays unset and only local handlers are notified.
                OperationContext context = OperationContext.Current;

                if (context != null)
                {
                    printer_callback = context.GetCallbackChannel<IPrinterCallback>();
                }
            }

            if (OnDataEvent != null)
            {
                OnDataEvent(this, new PrinterEventArgs(message));
            }

            if (printer_callback != null)
            {
                printer_callback.OnDataEvent(message);
            }
        }

        public event EventHandler<PrinterEventArgs> OnDataEvent;

        public bool CutPaper(int pPercentage)
        {
            throw new NotImplementedException();
        }

        public bool StartPrintJob(int station, int transactionType)
        {
            throw new NotImplementedException();
        }

        public bool StartPrintJobEx(int station, int transactionType, int timeout)
        {
            throw new NotImplementedException();
        }

        public bool EndPrintJob(bool pCutPaper)
        {
            throw new NotImplementedException();
        }

        public bool PrintNormal(int station, string text)
        {
            throw new NotImplementedException();
        }

        public bool PrintNormal(int station, string text, FontType fontType)
        {
            throw new NotImplementedException();
        }

        public bool PrintNormal(int station, string text, FontType fontType, string design)
        {
            throw new NotImplementedException();
        }

        public bool PrintBarcode(int station, string barcodeData, int width, int height, int bcType, int bcTextPos)
        {
            throw new NotImplementedException();
        }

        public bool SetBitmap(int bitmapNo, int station, string filename, LogoAlign alignment)
        {
            throw new NotImplementedException();
        }

        public bool PrintBitmap(int station, int bitmapNo)
        {
            throw new NotImplementedException();
        }

        public bool PrintFlashedBitmap(int station, int bitmapNo, LogoAlign alignment, LogoSize size)
        {
            throw new NotImplementedException();
        }

        public bool RotatePrint(int station, int direction)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Ignores the given escape sequences and reports success, so callers that configure font
        /// codes continue as if the printer accepted them.
        /// </summary>
        public bool SetEscChars(string norm, string bold, string wide, string high, string wide_high, string italic)
        {
            return true;
        }

        public bool InsertPage()
        {
            throw new NotImplementedException();
        }

        public bool RemovePage()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// The only public member here that raises OnDataEvent and the client callback.
        /// </summary>
        public void UpdateStatusMessage(string message)
        {
            PrinterDataEvent(message);
        }

        /// <summary>
        /// Get-only with no initialiser, so every capability flag in this block always reads false,
        /// and the line-char and rotate-list values read 0 or null.
        /// </summary>
        public bool CapSlpPresent { get; }
        public bool CapJrnPresent { get; }
        public bool CapRecBarCode { get; }
        public bool CapSlpBarCode { get; }
        public bool CapRecBitmap { get; }
        public bool CapSlpBitmap { get; }
        public bool CapRecPapercut { get; }
        public bool CapRecRotate180 { get; }
        public bool CapRecLeft90 { get; }
        public bool CapRecRight90 { get; }
        public bool CapSlpRotate180 { get; }
        public bool CapSlpLeft90 { get; }
        public bool CapSlpRight90 { get; }
        /// <summary>
        /// Stored as set; no member of this class reads these layout values back.
        /// </summary>
        public int LeftMarginOnReceipt { get; set; }
        public int LineFeedsAtReceiptEnd { get; set; }
        public int LineFeedsAtInvoiceTop { get; set; }
        public int CutPercentage { get; set; }
        public int RecLineChars { get; }
        public string RecLineCharsList { get; }
        public int SlpLineChars { get; }
        public string SlpLineCharsList { get; }
        public int JrnLineChars { get; }
        public string JrnLineCharsList { get; }
        public string RecBarocdeRotateList { get; }
        public string RecBitmapRotateList { get; }
        public string SlipBarocdeRotateList { get; }
        public string SlipBitmapRotateList { get; }
        public int RotateSpecial { get; set; }

    }
}
