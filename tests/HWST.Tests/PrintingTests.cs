/*
 * Runs printing end to end against a running station. Each test creates a printer device through
 * the station's device service and sends a job through a SignalR hub or an HTTP printer route. It
 * then checks the result: for an ordinary printer, the text the fixture records through Output;
 * for a Windows printer, the files it writes. CreateWinPrinter sets a Windows printer to print
 * into a folder and keep PDF copies, and SavedPdfFolder finds those copies. Each test uses its own
 * device id because every test in the collection shares one station fixture.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using MelriVik.NAV;
using MelriVik.NAV.HWST;
using MelriVik.NAV.Opos;
using MelriVik.NAV.Opos.Objects;
using Microsoft.AspNet.SignalR.Client;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace HWST.Tests
{
    /// <summary>Printing through clientHub, HardwareHub and the printer routes, on the OPOS printer and the Windows printer.</summary>
    [Collection("HWST")]
    public class PrintingTests
    {
        private readonly HardwareStationFixture _hwst;
        /// <summary>
        /// Static, so every test instance of the class posts through the same client.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient();

        /// <summary>
        /// xUnit hands every class in the HWST collection the same fixture instance and runs those
        /// classes one at a time.
        /// </summary>
        public PrintingTests(HardwareStationFixture hwst) { _hwst = hwst; }

        /// <summary>A receipt as a POS sends it: a job on the receipt station, its lines, a barcode and the end with a cut.</summary>
        private static DataTable Receipt(string item)
        {
            // Every column except the last three is an int. Each row below must give nine values
            // in column order: station, line type, width, height, transaction type, font type,
            // text, design text and barcode type.
            var buffer = new DataTable();
            foreach (string column in new[] { "Station No.", "LineType", "Width", "Height", "TransactionType", "FontType" })
                buffer.Columns.Add(column, typeof(int));
            buffer.Columns.Add("Text", typeof(string));
            buffer.Columns.Add("DesignText", typeof(string));
            buffer.Columns.Add("BCType", typeof(string));
            buffer.Rows.Add(2, 0, 0, 0, 0, 0, "", "", "");
            buffer.Rows.Add(2, 2, 0, 0, 0, 1, "MelriVik Store", "#C############", "");
            buffer.Rows.Add(2, 2, 0, 0, 0, 0, item, "#L##############", "");
            buffer.Rows.Add(2, 3, 2, 50, 0, 0, "5701234567892", "", "EAN13");
            // The 90 in the Width column is what the first test expects back as a 90% cut.
            buffer.Rows.Add(2, 1, 90, 1, 0, 0, "", "", "");
            return buffer;
        }

        private static void CreateWinPrinter(string id, string folder)
        {
            HardwareStation.Instance.DeviceService.CreateDevice(DeviceTypes.Printer, id, id, true);
            // The settings below are applied by ReloadDevice at the end, after the print folder
            // exists.
            var config = (PrinterConfig)HardwareStation.Instance.DeviceService.GetConfig(DeviceTypes.Printer, id);
            config.WinPrintToFile = true;
            config.WinPrintFolderPath = folder + "/";
            config.SavePDFToFile = true;
            // The folder is created here so a test can list it even when nothing was printed,
            // because Directory.GetFiles throws on a missing folder.
            Directory.CreateDirectory(folder);
            HardwareStation.Instance.DeviceService.ReloadDevice(config);
        }

        /// <summary>
        /// PDF copies go under common application data, one subfolder per device id, apart from the
        /// print folder. For example, DocName raw1 on WP2 is saved as pdf/WP2/raw1.pdf.
        /// </summary>
        private static string SavedPdfFolder(string id) =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "MelriVik", "LS Hardware Station", "pdf", id);

        [Fact]
        public async Task ReceiptFromAPrintBufferComesOutOnTheOposPrinter()
        {
            HardwareStation.Instance.DeviceService.CreateDevice(DeviceTypes.Printer, "P1", "P1");
            using (var connection = _hwst.Connect("clientHub", out IHubProxy hub))
            {
                // PrintBuffer must return true; what P1 printed is then read from the fixture's
                // Output.
                Assert.True(await hub.Invoke<bool>("PrintBuffer", "P1", Receipt("Milk            1.25"), false, "job1"));
            }
            string printed = _hwst.Output("P1");
            Assert.Contains("MelriVik Store", printed);
            Assert.Contains("Milk            1.25", printed);
            Assert.Contains("[barcode 104: 5701234567892]", printed);
            Assert.Contains("[cut 90%]", printed);
        }

        [Fact]
        public async Task WindowsPrinterDrawsNoReceiptWhenItsCopyrightCheckRefusesTheStation()
        {
            // The HWST initializes the Windows printer with the copyright statement that its code sends (DirectIO 999);
            // the printer compares its MD5 with its own, and they differ, so it stays uninitialized.
            string folder = Path.Combine(_hwst.DataFolder, "winprint");
            CreateWinPrinter("WP1", folder);
            using (var connection = _hwst.Connect("clientHub", out IHubProxy hub))
            {
                // The station's error reaches the SignalR client as an InvalidOperationException
                // that carries its message.
                var error = await Assert.ThrowsAsync<InvalidOperationException>(() => hub.Invoke<bool>("PrintBuffer", "WP1", Receipt("Bread           2.10"), false, "job2"));
                Assert.Contains("MelriVik WinPrinter has not been Initialzed", error.Message);
            }
            // An empty print folder shows that the refusal came before anything was drawn.
            Assert.Empty(Directory.GetFiles(folder));
        }

        [Fact]
        public async Task PrinterRoutesPrintTheTestReceiptAndABuffer()
        {
            HardwareStation.Instance.DeviceService.CreateDevice(DeviceTypes.Printer, "P2", "P2");
            // An empty body is enough for the test receipt, and the route answers 204 No Content
            // when it succeeds.
            var test = await Http.PostAsync(_hwst.Url + "/api/printer/P2/printtest", new StringContent(""));
            Assert.Equal(HttpStatusCode.NoContent, test.StatusCode);
            Assert.Contains("This is a test receipt!!", _hwst.Output("P2"));
            // The same DataTable goes over HTTP as JSON, which Json.NET writes as an array of row
            // objects.
            var buffer = new StringContent(JsonConvert.SerializeObject(Receipt("Cheese          4.80")), Encoding.UTF8, "application/json");
            Assert.Equal(HttpStatusCode.NoContent, (await Http.PostAsync(_hwst.Url + "/api/printer/P2/printbuffer", buffer)).StatusCode);
            Assert.Contains("Cheese          4.80", _hwst.Output("P2"));
        }

        [Fact]
        public async Task RawAndPdfPrintsReachTheWindowsPrinter()
        {
            CreateWinPrinter("WP2", Path.Combine(_hwst.DataFolder, "winprint2"));
            byte[] pdf = Encoding.ASCII.GetBytes("%PDF-1.4 a document\n%%EOF\n");
            using (var connection = _hwst.Connect("HardwareHub", out IHubProxy hub))
            {
                // PrintRaw takes the document as Base64. The bytes must be saved unchanged under
                // DocName with .pdf added.
                await hub.Invoke<JObject>("PrintRaw", new PrinterRequest { DeviceID = "WP2", DocName = "raw1", PayloadBase64 = Convert.ToBase64String(pdf) });
            }
            Assert.Equal(pdf, File.ReadAllBytes(Path.Combine(SavedPdfFolder("WP2"), "raw1.pdf")));

            // The PDF is posted as a multipart part named file, and this route answers 202
            // Accepted.
            var form = new MultipartFormDataContent { { new ByteArrayContent(pdf), "file", "receipt.pdf" } };
            var answer = await Http.PostAsync(_hwst.Url + "/api/printer/WP2/printpdf", form);
            Assert.Equal(HttpStatusCode.Accepted, answer.StatusCode);
            // The posted PDF has no fixed saved name, so any file other than raw1.pdf whose bytes
            // match counts.
            var saved = Directory.GetFiles(SavedPdfFolder("WP2")).Where(f => !f.EndsWith("raw1.pdf")).ToList();
            Assert.Contains(saved, f => File.ReadAllBytes(f).SequenceEqual(pdf));
        }

        [Fact]
        public async Task TestPdfAndLabelArePrintedFromTheProgramsOwnFiles()
        {
            CreateWinPrinter("WP3", Path.Combine(_hwst.DataFolder, "winprint3"));
            using (var connection = _hwst.Connect("clientHub", out IHubProxy hub))
            {
                Assert.True(await hub.Invoke<bool>("PrintTestPDF", "WP3"));
                Assert.True(await hub.Invoke<bool>("PrintTestLabel", "WP3"));
            }
            var saved = Directory.GetFiles(SavedPdfFolder("WP3"));
            // One saved file must be the test PDF and another the test label; they are told apart
            // only by how their text begins.
            Assert.Contains(saved, f => File.ReadAllText(f).StartsWith("%PDF-1.4"));
            Assert.Contains(saved, f => File.ReadAllText(f).StartsWith("^XA"));
        }

        [Fact]
        public async Task DirectIOAndCustomPropertiesReachThePrinter()
        {
            HardwareStation.Instance.DeviceService.CreateDevice(DeviceTypes.Printer, "P3", "P3");
            using (var connection = _hwst.Connect("clientHub", out IHubProxy hub))
            {
                // SetProperties takes a profile, a name and a value, and must return true.
                Assert.True(await hub.Invoke<bool>("SetProperties", new CustomProperty("PROFILE1", "Greeting", "Welcome")));
                // DirectIO passes command 42, the number 7 and the string to P3, and P3's output
                // must echo all three.
                await hub.Invoke<JObject>("DirectIO", DeviceTypes.Printer, "P3", 42, 7, "status?");
            }
            Assert.Contains("DirectIO 42 7 status?", _hwst.Output("P3"));
        }
    }
}
