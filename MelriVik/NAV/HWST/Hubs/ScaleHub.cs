/*
 * Makes scale readings available to SignalR clients under the fixed hub name scaleHub, set by the
 * HubName attribute. Each method looks up the scale object through HardwareStation's DeviceService
 * using the given deviceID and an empty string, then returns that object's result unchanged. The
 * hub keeps no state of its own.
 */
using MelriVik.NAV.Opos;
using MelriVik.NAV.Opos.Objects;
using Microsoft.AspNet.SignalR;
using Microsoft.AspNet.SignalR.Hubs;
using System.Linq;

namespace MelriVik.NAV.HWST.Hubs
{
    /// <summary>
    /// This class manages ScaleInterface class instances, its called from javascript via signalR
    /// </summary>
    [HubName("scaleHub")]
    public class ScaleHub : Hub
    {
        private readonly HardwareStation _hardwareStation;

        public ScaleHub() : this(HardwareStation.Instance) { }
        public ScaleHub(HardwareStation hardwareStation)
        {
            _hardwareStation = hardwareStation;
        }

        /// <summary>
        /// Returns the weight as the int the scale object gives.
        /// </summary>
        public int ReadWeight(string deviceID)
        {
            return _hardwareStation.DeviceService.Scale(deviceID, "").ReadWeight();
        }

        public WeightInfo ReadWeightEx(string deviceID, int timeout, string weightUnit, string description, decimal unitPrice, int tareWeight)
        {
            return _hardwareStation.DeviceService.Scale(deviceID, "").ReadWeightEx(timeout, weightUnit, description, unitPrice, tareWeight);
        }

        /// <summary>
        /// Exposed to clients as GetChecksums, but it calls GetLegalInfo on the scale object.
        /// </summary>
        public ScaleLegalInfo GetChecksums(string deviceID)
        {
            return _hardwareStation.DeviceService.Scale(deviceID, "").GetLegalInfo();
        }

        public bool IsReady(string deviceID)
        {
            return _hardwareStation.DeviceService.Scale(deviceID, "").IsReady();
        }
    }
}
