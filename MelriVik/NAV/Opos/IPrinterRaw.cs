/*
 * Prints a raw stream under a document name; this is not a WCF contract.
 */
using System.IO;

namespace MelriVik.NAV.Opos {
    public interface IPrinterRaw {
        void PrintRaw(Stream stream, string docName, bool saveToFile);
    }
}
