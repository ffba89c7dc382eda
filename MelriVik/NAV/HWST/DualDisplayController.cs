using System.Web.Http;

namespace MelriVik.NAV.HWST
{
    /// <summary>
    /// Reads and writes the content of a customer-facing display by device ID.
    /// </summary>
    [RoutePrefix("api/dualdisplay")]
    public class DualDisplayController : ApiController
    {
        private readonly HardwareStation _hardwareStation;

        /// <summary>
        /// Web API builds controllers through the parameterless constructor, which binds them to
        /// the shared station instance; the other constructor lets a different station be supplied.
        /// </summary>
        public DualDisplayController() : this(HardwareStation.Instance)
        {}

        public DualDisplayController(HardwareStation hardwareStation)
        {
            _hardwareStation = hardwareStation;
        }

        /// <summary>
        /// GET: Dualdisplay get content
        /// </summary>
        /// <param name="id">Device ID</param>
        /// <returns>A string the represents the device's content</returns>
        [HttpGet]
        [Route("{id}")]
        public string GetContent(string id)
        {
            // The lookup is passed an empty string and null, the same arguments used by every
            // controller action in this service.
            var dualDisplay = _hardwareStation.DeviceService.DualDisplay(id, "", null);

            return dualDisplay.GetContent();
        }

        /// <summary>
        /// POST: Dualdisplay set content
        /// </summary>
        /// <param name="id">Device ID</param>
        /// <param name="content">A string that represents the content to display on the device</param>
        [HttpPost]
        [Route("{id}")]
        public void SetContent(string id, [FromBody]string content)
        {
            // The content comes from the request body as a JSON string, so the client must send a
            // quoted JSON string, not raw text.
            var dualDisplay = _hardwareStation.DeviceService.DualDisplay(id, "", null);

            dualDisplay.SetContent(content);
        }
    }
}
