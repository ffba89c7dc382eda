/*
 * Event data for printer status text, such as the messages MockPrinter raises; the text is fixed
 * at construction.
 */
using System;
using System.ServiceModel;

namespace MelriVik.NAV.Opos
{
    public class PrinterEventArgs : EventArgs
    {
        public string Message { get; }

        public PrinterEventArgs(string message)
        {
            Message = message;
        }
    }
}
