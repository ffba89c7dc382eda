/*
 * Runs the EvleTra printing program as a separate process and tests its SignalR hub and HTTP
 * printer routes against a CUPS queue whose printed PDFs can be read back. The fixture starts
 * CUPS, writes a printer device configuration, launches the program on a free port under xvfb-run,
 * and polls the negotiate endpoint until the program answers. The tests send one-page PDFs built
 * by Pdf, each carrying a distinct sentence. Printed then searches the output folder for a PDF
 * whose extracted text holds that sentence. Dispose kills the program and removes the
 * configuration folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MelriVik.NAV.Opos.Objects;
using Microsoft.AspNet.SignalR.Client;
using Newtonsoft.Json.Linq;
using Xunit;

namespace HWST.Tests
{
    /// <summary>
    /// The printing program EvleTra (015), run as its own process under Xvfb (its hubs have the HWST's names), printing
    /// on the CUPS queue EvleTraPDF of stubs/cups/start-cups.sh, whose cups-pdf printer writes each job as a PDF.
    /// </summary>
    public class EvleTraFixture : IDisposable
    {
        /// <summary>
        /// The same name serves as the device name in P9's configuration and as the Windows printer
        /// name in hub requests.
        /// </summary>
        public const string Queue = "EvleTraPDF";
        private readonly Process _process;
        /// <summary>
        /// Printed considers only PDFs written at or after this moment, so files left in the output
        /// folder by earlier runs are skipped.
        /// </summary>
        private readonly DateTime _started = DateTime.Now.AddSeconds(-1);

        public EvleTraFixture()
        {
            // The program's path comes from the assembly metadata entry keyed "EvleTra"; First
            // throws if the test assembly has no such entry.
            string exe = typeof(EvleTraFixture).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "EvleTra").Value;
            // The start script is found five folders above the program's own folder.
            Run("bash", Path.Combine(Path.GetDirectoryName(exe), "../../../../../stubs/cups/start-cups.sh"));
            // The EVLETRA_PDF_DIR environment variable, when set, overrides the default output
            // folder.
            OutputFolder = Environment.GetEnvironmentVariable("EVLETRA_PDF_DIR") ?? "/var/spool/cups-pdf/evletra";

            // The device configuration that names the printer P9's Windows printer.
            ConfigFolder = Path.Combine(Path.GetTempPath(), "evletra-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(ConfigFolder);
            // The configuration is named OPOS_PRINTER_ plus the device id, and its DeviceName
            // holds the CUPS queue that P9 prints to.
            File.WriteAllText(Path.Combine(ConfigFolder, "OPOS_PRINTER_P9.xml"),
                $"<?xml version=\"1.0\"?>\n<PrinterConfig>\n  <DeviceID>P9</DeviceID>\n  <DeviceName>{Queue}</DeviceName>\n</PrinterConfig>\n");

            Url = "http://localhost:" + HardwareStationFixture.FreePort();
            // The -a option lets xvfb-run pick a free display number. The program receives its
            // host URL and configuration folder as name=value arguments.
            var info = new ProcessStartInfo("xvfb-run", $"-a mono \"{exe}\" notify=errors host={Url} confpath={ConfigFolder}")
            {
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(exe),
            };
            // MONO_IOMAP=all makes Mono match file paths without regard to case and treat
            // backslashes as separators.
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            _process = Process.Start(info);

            using (var http = new HttpClient())
            {
                // The loop makes up to 120 tries, 500 ms apart, which waits about one minute for
                // the program. A refused connection surfaces from .Result as an AggregateException
                // and is swallowed, so the loop tries again.
                for (int i = 0; i < 120; i++)
                {
                    try
                    {
                        // The negotiate request names hardwareHub in connectionData, so success
                        // means the program is serving that hub.
                        if (http.GetAsync(Url + "/negotiate?clientProtocol=1.5&connectionData=" + Uri.EscapeDataString("[{\"name\":\"hardwareHub\"}]")).Result.IsSuccessStatusCode)
                            return;
                    }
                    catch (AggregateException) { }
                    Thread.Sleep(500);
                }
            }
            // Reached only when none of the 120 tries got a success status.
            throw new TimeoutException("EvleTra did not start at " + Url);
        }

        public string Url { get; }
        public string ConfigFolder { get; }
        public string OutputFolder { get; }
        /// <summary>
        /// Running reads false once the xvfb-run process has exited.
        /// </summary>
        public bool Running => !_process.HasExited;

        public HubConnection Connect(out IHubProxy hub)
        {
            var connection = new HubConnection(Url, false);
            // The hub is reached through its camel-cased name, hardwareHub.
            hub = connection.CreateHubProxy("hardwareHub");
            connection.Start().Wait(TimeSpan.FromSeconds(30));
            return connection;
        }

        /// <summary>A one-page PDF that says what it is given.</summary>
        public static byte[] Pdf(string text)
        {
            // The text goes into a PDF literal string as it stands, so callers pass sentences
            // without parentheses or backslashes. It is set in the 18-point font F1 at the point
            // (72, 720).
            string content = $"BT /F1 18 Tf 72 720 Td ({text}) Tj ET";
            // Each object's number is its position plus one: the catalog (1) points to the pages
            // (2), whose only kid is the page (3). The page uses the content stream (4) and the
            // font (5). The stream Length equals content.Length because the text is ASCII.
            var objects = new[]
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Contents 4 0 R /Resources << /Font << /F1 5 0 R >> >> >>",
                $"<< /Length {content.Length} >>\nstream\n{content}\nendstream",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>",
            };
            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            for (int i = 0; i < objects.Length; i++)
            {
                // Each offset is recorded before its object is appended. The characters are ASCII,
                // so the builder's length equals the byte position in the file.
                offsets.Add(pdf.Length);
                pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
            }
            int xref = pdf.Length;
            // The cross-reference table has objects.Length + 1 = 6 entries, starting with the free
            // entry for object 0.
            pdf.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
            foreach (int offset in offsets)
                pdf.Append($"{offset:D10} 00000 n \n");
            // startxref gives the byte offset of the table, taken before the table was appended.
            pdf.Append($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
            return Encoding.ASCII.GetBytes(pdf.ToString());
        }

        /// <summary>The text of the PDF that the printer wrote with the given text in it, waited for.</summary>
        public string Printed(string text)
        {
            // Polls up to 120 times at 500 ms and returns null if the text never appears. Every
            // new enough PDF is converted again on each round.
            for (int i = 0; i < 120; i++)
            {
                foreach (string file in Directory.GetFiles(OutputFolder, "*.pdf").Where(f => File.GetLastWriteTime(f) >= _started))
                {
                    // The "-" argument makes pdftotext write the extracted text to standard
                    // output, which Run returns.
                    string printed = Run("pdftotext", $"\"{file}\" -");
                    if (printed.Contains(text))
                        return printed;
                }
                Thread.Sleep(500);
            }
            return null;
        }

        private static string Run(string program, string arguments)
        {
            // Standard error is redirected and read only so it does not reach the test output; its
            // text is discarded.
            var info = new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (Process process = Process.Start(info))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.StandardError.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        public void Dispose()
        {
            // The program under xvfb-run is ended; xvfb-run then ends its X server.
            foreach (string child in Run("ps", $"-o pid= --ppid {_process.Id}").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                using (Process program = Process.GetProcessById(int.Parse(child.Trim())))
                {
                    // Only children whose name contains mono are killed, which leaves the X server
                    // to xvfb-run.
                    if (program.ProcessName.Contains("mono"))
                        program.Kill();
                }
            }
            // Waits up to ten seconds for xvfb-run to finish after its program is gone.
            _process.WaitForExit(10000);
            Directory.Delete(ConfigFolder, true);
        }
    }

    /// <summary>
    /// All tests in this class share one running program through the class fixture.
    /// </summary>
    public class EvleTraTests : IClassFixture<EvleTraFixture>
    {
        private readonly EvleTraFixture _evletra;
        private static readonly HttpClient Http = new HttpClient();

        public EvleTraTests(EvleTraFixture evletra) { _evletra = evletra; }

        /// <summary>
        /// The PDF is sent as a single multipart part named "file", with the file name
        /// document.pdf.
        /// </summary>
        private static MultipartFormDataContent Form(byte[] file) =>
            new MultipartFormDataContent { { new ByteArrayContent(file), "file", "document.pdf" } };

        [Fact]
        public async Task TheProgramStartsAndServesItsHub()
        {
            Assert.True(_evletra.Running);
            // Negotiating without connectionData still has to return a connection token.
            var negotiate = JObject.Parse(await Http.GetStringAsync(_evletra.Url + "/negotiate?clientProtocol=1.5"));
            Assert.False(string.IsNullOrEmpty((string)negotiate["ConnectionToken"]));
        }

        [Fact]
        public async Task PrintRawThroughTheHubPrintsOnTheWindowsPrinterOrTheDevicesPrinter()
        {
            using (var connection = _evletra.Connect(out IHubProxy hub))
            {
                // The printer is named directly through WindowsPrinterName, so the unknown
                // DeviceID "ANY" is expected only to be echoed back.
                var byName = await hub.Invoke<JObject>("PrintRaw", new PrinterRequest
                {
                    DeviceID = "ANY", WindowsPrinterName = EvleTraFixture.Queue, DocName = "hub-by-name",
                    PayloadBase64 = Convert.ToBase64String(EvleTraFixture.Pdf("Printed by name through hardwareHub")),
                });
                Assert.Equal("ANY", (string)byName["DeviceID"]);
                // With no Windows printer named, the printer is found through P9's configuration
                // file written by the fixture.
                var byDevice = await hub.Invoke<JObject>("PrintRaw", new PrinterRequest
                {
                    DeviceID = "P9", DocName = "hub-by-device",
                    PayloadBase64 = Convert.ToBase64String(EvleTraFixture.Pdf("Printed on device P9 through hardwareHub")),
                });
                Assert.Equal("P9", (string)byDevice["DeviceID"]);
            }
            // The output is checked after the connection is closed, with Printed waiting for CUPS
            // to write each PDF.
            Assert.NotNull(_evletra.Printed("Printed by name through hardwareHub"));
            Assert.NotNull(_evletra.Printed("Printed on device P9 through hardwareHub"));
        }

        [Fact]
        public async Task PrinterRoutesPrintTheTestPageAndTheFilesTheyAreSent()
        {
            // A test page is requested with the printer named in the path; the expected answer is
            // 204 No Content.
            var test = await Http.PostAsync(_evletra.Url + "/api/printer/" + EvleTraFixture.Queue + "/printtest", new StringContent(""));
            Assert.Equal(HttpStatusCode.NoContent, test.StatusCode);
            Assert.NotNull(_evletra.Printed("This is a test print page."));
            // Without the printer in the path, it is given in the query.
            Assert.Equal(HttpStatusCode.NoContent, (await Http.PostAsync(_evletra.Url + "/api/printer/printtest?printer=" + EvleTraFixture.Queue, new StringContent(""))).StatusCode);

            // printraw is sent to the device id P9, and the other routes to the queue name. The
            // sentence names the route, so each round finds only its own PDF.
            foreach (string route in new[] { "printraw", "printlabel", "printpdf" })
            {
                string printer = route == "printraw" ? "P9" : EvleTraFixture.Queue;
                string text = $"Sent to {printer} by the route {route}";
                var answer = await Http.PostAsync($"{_evletra.Url}/api/printer/{printer}/{route}", Form(EvleTraFixture.Pdf(text)));
                Assert.Equal(HttpStatusCode.NoContent, answer.StatusCode);
                // The file part is printed, not the multipart body around it.
                string printed = _evletra.Printed(text);
                Assert.NotNull(printed);
                Assert.DoesNotContain("Content-Disposition", printed);
                await Task.Delay(1100); // the route names its file by the second
            }
        }

        [Fact]
        public async Task APrinterThatDoesNotExistIsRefused()
        {
            using (var connection = _evletra.Connect(out IHubProxy hub))
            {
                var error = await Assert.ThrowsAsync<InvalidOperationException>(() => hub.Invoke<JObject>("PrintRaw", new PrinterRequest
                {
                    DeviceID = "NOSUCH", DocName = "nosuch", PayloadBase64 = Convert.ToBase64String(EvleTraFixture.Pdf("Never printed")),
                }));
                // The expected error text is matched word for word.
                Assert.Contains("Unable to validate printer [NOSUCH]. It is neither a valid Windows printer or an BrateNo printer.", error.Message);
            }
            // Over HTTP, an unknown printer is expected to give a 500 on the path form, the query
            // form and the printpdf route.
            Assert.Equal(HttpStatusCode.InternalServerError, (await Http.PostAsync(_evletra.Url + "/api/printer/NoSuch/printtest", new StringContent(""))).StatusCode);
            Assert.Equal(HttpStatusCode.InternalServerError, (await Http.PostAsync(_evletra.Url + "/api/printer/printtest?printer=NoSuch", new StringContent(""))).StatusCode);
            Assert.Equal(HttpStatusCode.InternalServerError, (await Http.PostAsync(_evletra.Url + "/api/printer/NoSuch/printpdf", Form(EvleTraFixture.Pdf("Never printed")))).StatusCode);
            // The program must still be running after the refusals.
            Assert.True(_evletra.Running);
            await Task.Delay(1100); // a refused print leaves its file, named by the second
        }
    }
}
