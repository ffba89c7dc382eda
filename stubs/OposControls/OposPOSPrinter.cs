// Stand-in for the OPOS POS Printer control object (OposPOSPrinter_CCO, a COM device these machines lack). What it
// prints goes to its output file as plain text: the OPOS escape sequences are dropped, and cuts, barcodes, bitmaps
// and inserted slips are written as bracketed notes. Between TransactionPrint(PTR_TP_TRANSACTION) and
// TransactionPrint(PTR_TP_NORMAL) the receipt is kept and written as one piece.
using System;
using System.Text;
using System.Text.RegularExpressions;

namespace OposPOSPrinter_CCO
{
    public static class OPOSPOSPrinterConstants
    {
        public const int OPOS_CH_INTERNAL = 1;
        public const int PTR_S_JOURNAL = 1, PTR_S_RECEIPT = 2, PTR_S_SLIP = 4;
        public const int PTR_TP_TRANSACTION = 11, PTR_TP_NORMAL = 12;
        public const int PTR_BC_CENTER = -2;
        public const int PTR_BM_ASIS = -11, PTR_BM_LEFT = -1, PTR_BM_CENTER = -2, PTR_BM_RIGHT = -3;
    }

    public class OPOSPOSPrinter : OposStandIn.OposControl
    {
        private static readonly Regex Escape = new Regex("\x1b\\|!?[0-9]*[a-z]?[A-Z]");
        private readonly StringBuilder _transaction = new StringBuilder();
        private bool _inTransaction;

        public OPOSPOSPrinter() : base(true) { }

        /// <summary>
        /// Settable, but every print call here finishes at once with its final result, whereas the
        /// OPOS printer in asynchronous mode queues print calls and reports their end with an
        /// OutputCompleteEvent.
        /// </summary>
        public bool AsyncMode { get; set; }
        public int CharacterSet { get; set; } = 998;
        public string CharacterSetList => "998";
        public bool MapCharacterSet { get; set; }
        public int MapMode { get; set; } = 1;
        public bool CapJrnPresent => false;
        public bool CapRecPresent => true;
        public bool CapSlpPresent => true;
        public bool CapRecBarCode => true;
        public bool CapSlpBarCode => true;
        public bool CapRecBitmap => true;
        public bool CapSlpBitmap => true;
        public bool CapRecPapercut => true;
        public bool CapRecLeft90 => false;
        public bool CapRecRight90 => false;
        public bool CapRecRotate180 => true;
        public bool CapSlpLeft90 => false;
        public bool CapSlpRight90 => false;
        public bool CapSlpRotate180 => false;
        public bool CapSlpBothSidesPrint => false;
        public bool CapSlpEmptySensor => false;
        public bool SlpEmpty => false;
        public int SlpPrintSide { get; private set; } = 1;
        public int RotateSpecial { get; set; }
        public int RecLineChars { get; set; } = 42;
        public int SlpLineChars { get; set; } = 60;
        public int JrnLineChars { get; set; }
        public string RecLineCharsList => "42,56";
        public string SlpLineCharsList => "60";
        public string JrnLineCharsList => "";
        public string RecBarCodeRotationList => "0,180";
        public string SlpBarCodeRotationList => "0";
        public string RecBitmapRotationList => "0,180";
        public string SlpBitmapRotationList => "0";

        private int Print(int station, string note)
        {
            if (NotEnabled()) return ResultCode;
            if (Fails(station != OPOSPOSPrinterConstants.PTR_S_RECEIPT && station != OPOSPOSPrinterConstants.PTR_S_SLIP, OPOS_E_ILLEGAL)) return ResultCode;
            if (_inTransaction && station == OPOSPOSPrinterConstants.PTR_S_RECEIPT)
                _transaction.Append(note);
            else
                Write((station == OPOSPOSPrinterConstants.PTR_S_SLIP ? "[slip] " : "") + note.TrimEnd('\n', '\r'));
            return ResultCode;
        }

        public int PrintNormal(int station, string data) => Print(station, Escape.Replace(data, "").Replace("\r\n", "\n"));

        public int PrintBarCode(int station, string data, int symbology, int height, int width, int alignment, int textPosition) =>
            Print(station, "[barcode " + symbology + ": " + data + "]\n");

        /// <summary>
        /// The file is never read here, whereas the OPOS printer loads the bitmap and fails when
        /// the file cannot be found.
        /// </summary>
        public int SetBitmap(int bitmapNumber, int station, string fileName, int width, int alignment)
        {
            if (NotEnabled()) return ResultCode;
            Write("[bitmap " + bitmapNumber + " set to " + fileName + "]");
            return ResultCode;
        }

        public int CutPaper(int percentage) => Print(OPOSPOSPrinterConstants.PTR_S_RECEIPT, "[cut " + percentage + "%]\n");

        public int RotatePrint(int station, int rotation) => Print(station, "[rotation " + rotation + "]\n");

        public int TransactionPrint(int station, int control)
        {
            if (NotEnabled()) return ResultCode;
            if (control == OPOSPOSPrinterConstants.PTR_TP_TRANSACTION)
            {
                _inTransaction = true;
                _transaction.Clear();
            }
            else if (_inTransaction)
            {
                _inTransaction = false;
                Write(_transaction.ToString().TrimEnd('\n'));
            }
            return ResultCode;
        }

        public int ClearOutput()
        {
            if (Fails(State == OPOS_S_CLOSED, OPOS_E_CLOSED)) return ResultCode;
            _transaction.Clear();
            _inTransaction = false;
            return ResultCode;
        }

        /// <summary>
        /// The timeouts of BeginInsertion and BeginRemoval are ignored, and both succeed at once;
        /// the OPOS printer waits up to the timeout for a slip to be inserted or removed.
        /// </summary>
        public int BeginInsertion(int timeout) => Print(OPOSPOSPrinterConstants.PTR_S_SLIP, "[slip inserted]\n");
        public int EndInsertion() => ResultCode = OPOS_SUCCESS;
        public int BeginRemoval(int timeout) => Print(OPOSPOSPrinterConstants.PTR_S_SLIP, "[slip removed]\n");
        public int EndRemoval() => ResultCode = OPOS_SUCCESS;

        public int ChangePrintSide(int side)
        {
            if (Fails(!CapSlpBothSidesPrint, OPOS_E_ILLEGAL)) return ResultCode;
            SlpPrintSide = side;
            return ResultCode;
        }
    }
}
