using System.Web.Http;

namespace MelriVik.NAV.HWST
{
    /// <summary>
    /// Gives device details for a single device ID.
    /// </summary>
    [RoutePrefix("api/management")]
    public class ManagementController : ApiController
    {
        private readonly HardwareStation _hardwareStation;

        public ManagementController() : this(HardwareStation.Instance)
        {}

        public ManagementController(HardwareStation hardwareStation)
        {
            _hardwareStation = hardwareStation;
        }

        /// <summary>
        /// GET: Management get device information
        /// </summary>
        /// <param name="id">Device ID</param>
        /// <returns>A DTO that represents the device</returns>
        [HttpGet]
        [Route("{id}/getdeviceinformation")]
        public DeviceInfoDTO GetDeviceInformation(string id)
        {
            // The result is returned unchanged; whatever GetDeviceInfo does for an unknown ID
            // reaches the client as is.
            return _hardwareStation.DeviceService.GetDeviceInfo(id);
        }
    }
}
