using System;
using System.Data;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;

namespace MelriVik.NAV.HWST
{
    /// <summary>
    /// Print endpoints addressed by device ID.
    /// </summary>
    [RoutePrefix("api/printer")]
    public class PrinterController : ApiController
    {
        private readonly HardwareStation _hardwareStation;

        public PrinterController() : this(HardwareStation.Instance)
        {}

        public PrinterController(HardwareStation hardwareStation)
        {
            _hardwareStation = hardwareStation;
        }

        /// <summary>
        /// POST: Printer print test
        /// </summary>
        /// <param name="id">Device ID</param>
        [HttpPost]
        [Route("{id}/printtest")]
        public void PrintTest(string id)
        {
            var printer = _hardwareStation.DeviceService.Printer(id, "", null);

            printer.PrintTest();
        }

        /// <summary>
        /// POST: Printer print buffer
        /// </summary>
        /// <param name="id">Device ID</param>
        /// <param name="buffer">A DataTable that is in buffer format and represents the content to be printed</param>
        [HttpPost]
        [Route("{id}/printbuffer")]
        public void PrintBuffer(string id, [FromBody]DataTable buffer)
        {
            var printer = _hardwareStation.DeviceService.Printer(id, "", null);

            // The two flags are passed to PrintBuffer as fixed values on every call from this
            // endpoint.
            printer.PrintBuffer(buffer, false, true);
        }

        /// <summary>
        /// POST: Printer print Raw
        /// </summary>
        /// <param name="id">Device ID</param>
        [HttpPost]
        [Route("{id}/printraw")]
        [Route("{id}/printlabel")]
        [Route("{id}/printpdf")]
        [Route("printraw")]
        [Route("printlabel")]
        [Route("printpdf")]
        public async Task<HttpResponseMessage> PrintRaw(string id)
        {
            Log.Instance.Debug(id);

            try
            {
                // A request that is not multipart is rejected with 415 before anything is read.
                if (!Request.Content.IsMimeMultipartContent())
                {
                    throw new HttpResponseException(Request.CreateResponse(HttpStatusCode.UnsupportedMediaType, "Multipart form-data expected"));
                }

                // The first part of the body, the file, is handed to the printer as it arrives.
                var parts = await Request.Content.ReadAsMultipartAsync();
                var buffer = await parts.Contents[0].ReadAsByteArrayAsync();
                var pdfStream = new MemoryStream(buffer);

                var printer = _hardwareStation.DeviceService.Printer(id, "", null);

                // The empty second argument is passed unchanged for every route, so raw, label and
                // PDF requests reach the printer in the same way.
                printer.PrintRaw(pdfStream, "");

                // 202 Accepted is returned once PrintRaw returns; it does not confirm that the
                // paper has printed.
                return Request.CreateResponse(HttpStatusCode.Accepted, "Printing file...");
            }
            catch (HttpResponseException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure, a device lookup error included, is logged and returned as 500
                // with the exception message.
                Log.Instance.Error(ex);
                return Request.CreateResponse(HttpStatusCode.InternalServerError, ex.Message);
            }
        }
    }
}
