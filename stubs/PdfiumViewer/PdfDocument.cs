// Stand-in for PdfiumViewer (not served by NuGet; a renderer over the native pdfium library), with the members
// EvleTra (015) calls: a PDF document loaded from a file, and a PrintDocument that does not render it but hands the
// document, as it is, to the queue of the system's print spooler named by its PrinterSettings (CUPS: lp), which
// renders it for its printer.
using System;
using System.Diagnostics;
using System.Drawing.Printing;
using System.IO;
using System.Text;

namespace PdfiumViewer
{
    public class PdfException : Exception
    {
        public PdfException(string message) : base(message) { }
    }

    public class PdfDocument : IDisposable
    {
        private readonly byte[] _bytes;
        private readonly string _name;

        private PdfDocument(byte[] bytes, string name)
        {
            // As pdfium, the header must be found in the first 1024 bytes.
            string start = Encoding.ASCII.GetString(bytes, 0, Math.Min(bytes.Length, 1024));
            if (!start.Contains("%PDF-"))
                throw new PdfException("Unsupported format");
            _bytes = bytes;
            _name = name;
        }

        public static PdfDocument Load(string path) => new PdfDocument(File.ReadAllBytes(path), Path.GetFileNameWithoutExtension(path));

        public PrintDocument CreatePrintDocument() => new PdfPrintDocument(_bytes) { DocumentName = _name };

        public void Dispose() { }

        private class PdfPrintDocument : PrintDocument
        {
            private readonly byte[] _bytes;

            public PdfPrintDocument(byte[] bytes) { _bytes = bytes; }

            // The spooler prints the document's pages; the page loop of System.Drawing is not run.
            protected override void OnBeginPrint(PrintEventArgs e)
            {
                base.OnBeginPrint(e);
                var lp = new ProcessStartInfo("lp", $"-d \"{PrinterSettings.PrinterName}\" -t \"{DocumentName}\" -n {PrinterSettings.Copies}")
                {
                    UseShellExecute = false,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                };
                using (Process process = Process.Start(lp))
                {
                    process.StandardInput.BaseStream.Write(_bytes, 0, _bytes.Length);
                    process.StandardInput.Close();
                    process.StandardOutput.ReadToEnd();
                    string error = process.StandardError.ReadToEnd();
                    process.WaitForExit();
                    if (process.ExitCode != 0)
                        throw new Exception(error.Trim());
                }
                e.Cancel = true;
            }
        }
    }
}
