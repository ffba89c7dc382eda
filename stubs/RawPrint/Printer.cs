// Stand-in for RawPrint (not served by NuGet), with the members the Windows printer (023) calls: it sends the bytes
// of a stream, as they are, to a printer queue of the system's print spooler (CUPS: lp -o raw).
using System;
using System.Diagnostics;
using System.IO;

namespace RawPrint
{
    public interface IPrinter
    {
        void PrintRawStream(string printer, Stream stream, string documentName, bool paused);
    }

    public class Printer : IPrinter
    {
        public void PrintRawStream(string printer, Stream stream, string documentName, bool paused)
        {
            var lp = new ProcessStartInfo("lp", $"-d \"{printer}\" -t \"{documentName}\" -o raw" + (paused ? " -H hold" : ""))
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardError = true,
            };
            using (Process process = Process.Start(lp))
            {
                stream.CopyTo(process.StandardInput.BaseStream);
                process.StandardInput.Close();
                string error = process.StandardError.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0)
                    throw new IOException("Printing to " + printer + " failed: " + error.Trim());
            }
        }
    }
}
