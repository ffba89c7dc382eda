/*
 * Prints PDF files to Windows printers through PdfiumViewer. Each incoming payload, whether base64
 * text or a memory stream, is written to a temporary .pdf file, printed, then deleted. A printer
 * id resolves either directly to an installed Windows printer name or through an
 * OPOS_PRINTER_<ID>.xml settings file in the ConfigFilePath folder, whose DeviceName element must
 * name an installed printer. ConfigFilePath has to be set before resolving any id that is not
 * itself an installed printer, because that folder is listed at that point.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using MelriVik.NAV.Opos.Objects;
using PdfiumViewer;

namespace EvleTra {

    public class Printing {

        public string ConfigFilePath { private get; set; }

        /// <summary>
        /// GetValidPrinter lowercases this list to match ids without regard to case.
        /// </summary>
        public List<string> GetPrinters() {
            return PrinterSettings.InstalledPrinters.Cast<string>().ToList();
        }

        /// <summary>
        /// Method to print PDF files
        /// </summary>
        /// <param name="printer">Printer Name</param>
        /// <param name="stream"></param>
        public void PrintStream(string printer, MemoryStream stream) {

            // Print loads the PDF from a path, so the stream is first written to a temp file with
            // a timestamp-and-GUID name.
            string filePath = SaveStream(stream);
            Print(printer, filePath);

            Cleanup(filePath);
        }

        public PrinterResponse PrintRequest(PrinterRequest request) {

            // if the document requires extra attention (special forms - logo, barcode, etc)
            // That document should be PDF or ESC/POS
            string filePath = SaveBase64(request.PayloadBase64, request.DocName);
            // A named Windows printer is tried first. If it does not resolve, the request falls
            // through to DeviceID instead of failing here.
            if (!string.IsNullOrEmpty(request.WindowsPrinterName)) {

                var printerName = GetValidPrinter(request.WindowsPrinterName, ConfigFilePath);
                if (printerName != null) {
                    Print(printerName, filePath);
                    Cleanup(filePath);
                    return new PrinterResponse(request);
                }
            }

            // otherwise print via printer setting file (if id is valid)
            // a given device id would determine a printer (ie. it is intended as raw print)
            Print(request.DeviceID, filePath);
            Cleanup(filePath);

            return new PrinterResponse(request);
        }

        public void Print(string printer, string filePath) {

            // The name is resolved again even when the caller already resolved it, so a direct
            // call with an unknown id fails here.
            string printerName = GetValidPrinter(printer, ConfigFilePath);
            if (printerName == null) {
                throw new Exception($"Unable to validate printer [{printer}]. It is neither a valid Windows printer or an BrateNo printer.");
            }

            var settings = new PrinterSettings {
                PrinterName = printerName,
                Copies = 1
            };

            // Zero margins leave the rendered PDF page placement to the page settings alone.
            var pageSettings = new PageSettings(settings) {
                Margins = new Margins(0, 0, 0, 0)
            };
            // Set the page size (automatically takes over the PDF's page size too)
            foreach (PaperSize paperSize in settings.PaperSizes.Cast<PaperSize>().Where((PaperSize paperSize) => paperSize.Kind == PaperKind.A4)) {
                // Takes the first A4 size the printer reports. If it reports none, the printer's
                // default paper size stays in effect.
                pageSettings.PaperSize = paperSize;
                break;
            }

            using (var document = PdfDocument.Load(filePath)) {
                using (PrintDocument printDoc = document.CreatePrintDocument()) {
                    printDoc.PrinterSettings = settings;
                    printDoc.DefaultPageSettings = pageSettings;
                    // StandardPrintController prints without the progress dialog that a
                    // PrintDocument shows by default.
                    printDoc.PrintController = new StandardPrintController();
                    printDoc.Print();
                }
            }
        }

        /// <summary>
        /// Example: for id "pos1" that is not an installed printer, a file ending in
        /// OPOS_PRINTER_POS1.xml is read. Its first DeviceName child decides the result: the name
        /// exactly as written in the file if it is installed, otherwise null, with no further files
        /// checked.
        /// </summary>
        private string GetValidPrinter(string id, string configPath) {
            // compare to valid windows printers
            var printers = GetPrinters().ConvertAll(p => p.ToLower());
            if (printers.Contains(id.ToLower())) {
                // Returns id in the caller's casing, not the installed printer's casing.
                return id;
            }

            // load settings files - match device id and return printer device name
            string[] fileEntries = Directory.GetFiles(configPath);
            foreach (string filePath in fileEntries) {

                // EndsWith is case-sensitive, so settings files must use the upper-case id in
                // their names.
                if (!filePath.EndsWith($"OPOS_PRINTER_{id.ToUpper()}.xml")) {
                    continue;
                }

                var doc = new System.Xml.XmlDocument();
                // With no resolver, loading does not fetch external DTDs or entities referenced by
                // the file.
                doc.XmlResolver = null;
                doc.Load(filePath);
                if (doc.DocumentElement == null) {
                    continue;
                }

                foreach (System.Xml.XmlNode node in doc.DocumentElement.ChildNodes) {

                    if (node.Name != "DeviceName") {
                        continue;
                    }

                    return printers.Contains(node.InnerText.ToLower()) ? node.InnerText : null;
                }
            }

            // no valid printer found
            return null;
        }




        #region helper

        /// <summary>
        /// The base64 text is decoded before the write, so invalid input throws FormatException and
        /// no file is created.
        /// </summary>
        private static string SaveBase64(string base64string, string docName) {

            string filePath = GetFilePath(docName);
            File.WriteAllBytes(filePath, Convert.FromBase64String(base64string));

            return filePath;
        }

        private static string SaveStream(MemoryStream ms, string docName = null) {

            string filePath = GetFilePath(docName);
            // CreateNew throws if the file already exists, for example when the same docName is
            // still present from an earlier request.
            using (var fs = new FileStream(filePath, FileMode.CreateNew)) {
                // Rewinds first so a stream that was already read to its end is still copied in
                // full.
                ms.Seek(0, SeekOrigin.Begin);
                ms.CopyTo(fs);
            }

            return filePath;
        }

        /// <summary>
        /// Example: docName "receipt" gives &lt;temp&gt;\receipt.pdf. "receipt.pdf" is kept as is.
        /// A null or empty name gives a timestamp plus a 32-hex-digit GUID. A name such as "..\x"
        /// resolves outside the folder and throws ArgumentException.
        /// </summary>
        private static string GetFilePath(string docName) {

            // ensure temp directory
            string tempDirectory = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) +
                                   "\\MelriVik\\BrateNo\\pdf";

            // Does nothing if the folder already exists.
            Directory.CreateDirectory(tempDirectory);

            // compose file path
            string filePath = tempDirectory + @"\" +
                              (string.IsNullOrEmpty(docName) ? DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss") + "_" + Guid.NewGuid().ToString("N") : docName);

            // The check is case-sensitive, so "A.PDF" becomes "A.PDF.pdf".
            if (!filePath.EndsWith(".pdf")) {
                filePath += ".pdf";
            }

            // the document must stay inside the temp directory
            string baseDirectory = Path.GetFullPath(tempDirectory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // The trailing separator on baseDirectory keeps a sibling folder such as "pdf2" from
            // passing as a prefix match.
            if (!Path.GetFullPath(filePath).StartsWith(baseDirectory, StringComparison.OrdinalIgnoreCase)) {
                throw new ArgumentException($"Invalid document name [{docName}].", nameof(docName));
            }

            return filePath;
        }

        private static void Cleanup(string filePath) {
            // File.Delete does not throw when the file is already gone.
            File.Delete(filePath);
        }

        #endregion
    }
}
