/*
 * Makes forecourt fuel-point operations callable from SignalR clients by passing each call to the
 * forecourt object that HardwareStation's DeviceService returns for a device id. Each method looks
 * that object up again on every call, passing the client's deviceID and an empty string as the
 * second argument rather than the caller's connection id. It then calls the operation of the same
 * name with the other arguments unchanged, and the client gets back whatever value or exception
 * that call produces. The hub keeps no state apart from the HardwareStation reference, so it does
 * not enforce any order between calls.
 */
using MelriVik.NAV.Opos;
using MelriVik.NAV.Opos.Forecourt_Objects;
using MelriVik.NAV.Opos.Objects;
using Microsoft.AspNet.SignalR;
using System.Linq;

namespace MelriVik.NAV.HWST.Hubs
{
    /// <summary>
    /// This class manages AdvanceFuelingInterface class instances, its called from javascript via signalR
    /// </summary>
    public class ForecourtHub : Hub
    {
        /// <summary>
        /// Only route to the devices; it is set once by the constructor and never reassigned.
        /// </summary>
        private readonly HardwareStation _hardwareStation;

        /// <summary>
        /// Used when SignalR creates the hub itself, which ASP.NET SignalR does for each
        /// invocation; it binds the hub to the process-wide HardwareStation.Instance.
        /// </summary>
        public ForecourtHub() : this(HardwareStation.Instance) { }
        /// <summary>
        /// Lets a caller supply a HardwareStation other than the shared Instance; the value is
        /// stored as given, without a null check.
        /// </summary>
        public ForecourtHub(HardwareStation hardwareStation)
        {
            _hardwareStation = hardwareStation;
        }

        /// <summary>
        /// The forecourt object built by the device object goes back to the caller, and SignalR
        /// serializes it into the JavaScript result.
        /// </summary>
        public Opos.Forecourt_Objects.Forecourt GetForecourt(string deviceID)
        {
            return _hardwareStation.DeviceService.Forecourt(deviceID, "").GetForecourt();
        }

        public void FpAuthorize(string deviceID, int fpId, string posId)
        {
            _hardwareStation.DeviceService.Forecourt(deviceID, "").FpAuthorize(fpId, posId);
        }

        public void FpAuthorizeCancel(string deviceID, int fpId, string posId)
        {
            _hardwareStation.DeviceService.Forecourt(deviceID, "").FpAuthorizeCancel(fpId, posId);
        }

        /// <summary>
        /// All six values after deviceID are passed in the same order; only this method,
        /// FpPrepayCancel and FpPrepayReserve also carry a gradeId.
        /// </summary>
        public void FpPrepayAmount(string deviceID, int fpId, string posId, decimal amount, int gradeId, string transactionId, int lineId)
        {
            _hardwareStation.DeviceService.Forecourt(deviceID, "").FpPrepayAmount(fpId, posId, amount, gradeId, transactionId, lineId);
        }

        public void FpPresetAmount(string deviceID, int fpId, string posId, decimal amount)
        {
            _hardwareStation.DeviceService.Forecourt(deviceID, "").FpPresetAmount(fpId, posId, amount);
        }

        public void FpPresetVolume(string deviceID, int fpId, string posId, decimal volume)
        {
            _hardwareStation.DeviceService.Forecourt(deviceID, "").FpPresetVolume(fpId, posId, volume);
        }

        public void FpPrepayCancel(string deviceID, int fpId, string posId, decimal amount, int gradeId)
        {
            _hardwareStation.DeviceService.Forecourt(deviceID, "").FpPrepayCancel(fpId, posId, amount, gradeId);
        }

        public void FpPauseFuelling(string deviceID, int fpId, string posId)
        {
            _hardwareStation.DeviceService.Forecourt(deviceID, "").FpPauseFuelling(fpId, posId);
        }

        public void FpResumeFuelling(string deviceID, int fpId, string posId)
        {
            _hardwareStation.DeviceService.Forecourt(deviceID, "").FpResumeFuelling(fpId, posId);
        }

        public void FpPrepayReserve(string deviceID, int fpId, string posId, decimal amount, int gradeId)
        {
            _hardwareStation.DeviceService.Forecourt(deviceID, "").FpPrepayReserve(fpId, posId, amount, gradeId);
        }

        /// <summary>
        /// FpOpen through FpEmergencyStopRecall take no posId, so these calls do not tell the
        /// device object which terminal asked.
        /// </summary>
        public void FpOpen(string deviceID, int fpId)
        {
            _hardwareStation.DeviceService.Forecourt(deviceID, "").FpOpen(fpId);
        }

        public void FpClose(string deviceID, int fpId)
        {
            _hardwareStation.DeviceService.Forecourt(deviceID, "").FpClose(fpId);
        }

        /// <summary>
        /// The only call that returns text; the string comes straight from the device object for
        /// the given fuel point.
        /// </summary>
        public string FpReadError(string deviceID, int fpId)
        {
            return _hardwareStation.DeviceService.Forecourt(deviceID, "").FpReadError(fpId);
        }

        public void FpClearError(string deviceID, int fpId)
        {
            _hardwareStation.DeviceService.Forecourt(deviceID, "").FpClearError(fpId);
        }

        public void FpEmergencyStop(string deviceID, int fpId)
        {
            _hardwareStation.DeviceService.Forecourt(deviceID, "").FpEmergencyStop(fpId);
        }

        public void FpEmergencyStopRecall(string deviceID, int fpId)
        {
            _hardwareStation.DeviceService.Forecourt(deviceID, "").FpEmergencyStopRecall(fpId);
        }

        /// <summary>
        /// Both fuel point ids are passed as given, in from-then-to order, and no posId goes with
        /// them.
        /// </summary>
        public void PrepayTransfer(string deviceID, int fromFpId, int toFpId)
        {
            _hardwareStation.DeviceService.Forecourt(deviceID, "").PrepayTransfer(fromFpId, toFpId);
        }

        public void Unreserve(string deviceID, int fpId)
        {
            _hardwareStation.DeviceService.Forecourt(deviceID, "").Unreserve(fpId);
        }

        /// <summary>
        /// These three transaction calls identify a transaction by its fuel point together with
        /// transSeqId, and also pass the posId.
        /// </summary>
        public void TransactionClear(string deviceID, int fpId, int transSeqId, string posId)
        {
            _hardwareStation.DeviceService.Forecourt(deviceID, "").TransactionClear(fpId, transSeqId, posId);
        }

        public void TransactionLock(string deviceID, int fpId, int transSeqId, string posId)
        {
            _hardwareStation.DeviceService.Forecourt(deviceID, "").TransactionLock(fpId, transSeqId, posId);
        }

        public void TransactionUnlock(string deviceID, int fpId, int transSeqId, string posId)
        {
            _hardwareStation.DeviceService.Forecourt(deviceID, "").TransactionUnlock(fpId, transSeqId, posId);
        }
        /// <summary>
        /// EmergencyStop, EmergencyStopRecall and AuthorizeAllCallingFP act on the device as a
        /// whole and take no fuel point id.
        /// </summary>
        public void EmergencyStop(string deviceID)
        {
            _hardwareStation.DeviceService.Forecourt(deviceID, "").EmergencyStop();
        }
        public void EmergencyStopRecall(string deviceID)
        {
            _hardwareStation.DeviceService.Forecourt(deviceID, "").EmergencyStopRecall();
        }
        public void AuthorizeAllCallingFP(string deviceID)
        {
            _hardwareStation.DeviceService.Forecourt(deviceID, "").AuthorizeAllCallingFP();
        }
    }
}
