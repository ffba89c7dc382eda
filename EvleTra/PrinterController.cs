/*
 * Exposes POST endpoints under api/printer that pass an optional printer name to
 * PrintingApplicationContext. printtest calls PrintTest, while printraw, printlabel and printpdf
 * all run PrintRaw, which reads the first part of a multipart body into memory and hands it to
 * PrintStream.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Web.Http;

namespace EvleTra {
    [RoutePrefix("api/printer")]
    public class PrinterController : ApiController {

        private readonly PrintingApplicationContext _context;

        /// <summary>
        /// The parameterless constructor uses the shared Instance; the other accepts any context.
        /// </summary>
        public PrinterController() : this(PrintingApplicationContext.Instance) {
        }

        public PrinterController(PrintingApplicationContext context) {
            _context = context;
        }

        /// <summary>
        /// Without the {printer} segment, printer binds as null and is passed on unchanged.
        /// </summary>
        [Route("{printer}/printtest")]
        [Route("printtest")]
        [HttpPost]
        public void PrintTest(string printer) {
            _context.PrintTest(printer);
        }

        [Route("{printer}/printraw")]
        [Route("{printer}/printlabel")]
        [Route("{printer}/printpdf")]

        [Route("printraw")]
        [Route("printlabel")]
        [Route("printpdf")]
        [HttpPost]
        public async System.Threading.Tasks.Task PrintRaw(string printer) {

            // Anything other than multipart content is rejected with 415 before the body is read.
            if (!Request.Content.IsMimeMultipartContent()) {

                throw new HttpResponseException(Request.CreateResponse(HttpStatusCode.UnsupportedMediaType,
                    "Multipart form-data expected"));
            }

            // the first part of the body, the file, is printed
            var parts = await Request.Content.ReadAsMultipartAsync();
            byte[] file = await parts.Contents[0].ReadAsByteArrayAsync();
            var ms = new MemoryStream(file);
            _context.PrintStream(printer, ms);
        }
    }
}
