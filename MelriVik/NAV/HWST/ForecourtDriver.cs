/*
 * Drives a forecourt controller for the hardware station. LoadDevice builds the controller from a
 * ForecourtConfig, gives it its address and station id, subscribes to its events and starts it.
 * The Forecourt property then reads the controller back from the base class's Device on every
 * call. Most commands pass straight through while holding the base class's DeviceLock, waiting at
 * most DeviceLockTimeoutMs and throwing LockTimeoutException if the lock stays busy, so locked
 * commands on this driver run one at a time. Controller errors are logged and rethrown unchanged.
 * GetForecourt, EmergencyStop and EmergencyStopRecall are called without the lock.
 */
using System;
using System.Threading;
using MelriVik.NAV.Exceptions;
using MelriVik.NAV.Opos;
using MelriVik.NAV.Opos.Forecourt_Objects;
using MelriVik.NAV.HWST.Hubs;
using Microsoft.AspNet.SignalR;

namespace MelriVik.NAV.HWST
{
    public class ForecourtDriver : OPOSDriver
    {
        /// <summary>
        /// Casts Device on each read, so it always follows whatever Device holds. It is null until
        /// LoadDevice assigns a controller, and it throws InvalidCastException if Device holds
        /// something that is not an IForecourt.
        /// </summary>
        private IForecourt Forecourt
        {
            get { return (IForecourt)Device; }
        }

        /// <summary>
        /// Starts null, so while Device is still null RegisterEvent finds the two equal and
        /// subscribes nothing.
        /// </summary>
        private IForecourt _eventsOf; // the controller whose events go to the clients

        public ForecourtDriver(string deviceID, string deviceName, bool virtualDevice, bool isMock) :
            base(DeviceTypes.Forecourt, deviceID, deviceName, virtualDevice, isMock)
        {
        }

        /// <summary>
        /// Both sides are cast to ForecourtConfig, so a config of any other type throws
        /// InvalidCastException instead of returning false. What counts as equal is whatever
        /// ForecourtConfig.Equals defines.
        /// </summary>
        public override bool CompareConfig(DeviceConfig config)
        {
            return ((ForecourtConfig)Config).Equals((ForecourtConfig)config);
        }

        public override bool LoadDevice()
        {
            // The controller that the configuration names is set to its address and started; a controller is
            // not opened as an OPOS device.
            var config = (ForecourtConfig)Config;
            // A null instance ends the load with false before Device or Loaded is touched, so a
            // failed creation leaves the driver as it was.
            var forecourt = (IForecourt)CreateOPOSDeviceInstance(config);
            if (forecourt == null)
                return false;
            // Address, port and station id are all set before Initialize is called, so they are
            // already in place when the controller starts.
            forecourt.IPAddress = config.IPAddress;
            forecourt.Port = config.Port;
            forecourt.HardwareStationId = config.HardwareStationId;
            // Device must be set before RegisterEvent, which reads the controller through the
            // Forecourt property; with Device unset it would find null and subscribe nothing.
            Device = forecourt;
            RegisterEvent();
            // Nothing is caught here. If Initialize throws, the exception reaches the caller and
            // Loaded is not set to true, even though Device already holds the new controller and
            // its events are subscribed.
            forecourt.Initialize();
            Loaded = true;
            return true;
        }

        /// <summary>
        /// The controller's pump and transaction events go to every client of the forecourt hub, with the id of the forecourt.
        /// </summary>
        public override void RegisterEvent()
        {
            // LoadDevice registers before the controller starts, so that its first events reach the clients, and the
            // device service registers again once it is loaded: a controller's events are handed on once.
            if (_eventsOf == Forecourt)
                return;
            // Recording the controller before subscribing makes a later call with the same
            // controller return at the check above, so each handler is attached to it only once.
            _eventsOf = Forecourt;
            // The hub context's Clients object is fetched once and captured by the three handlers,
            // which read DeviceID each time they run.
            var clients = GlobalHost.ConnectionManager.GetHubContext<ForecourtHub>().Clients;
            // Each handler ignores sender and passes the event args unchanged, after DeviceID, to
            // a client method named after the event.
            Forecourt.OnPumpStatusChange += (sender, e) => clients.All.pumpStatusChangeEvent(DeviceID, e);
            Forecourt.OnNewTransaction += (sender, e) => clients.All.newTransactionEvent(DeviceID, e);
            Forecourt.OnTransactionChange += (sender, e) => clients.All.transactionChangeEvent(DeviceID, e);
        }

        #region IForecourt/IOposDevice members

        /// <summary>
        /// Not guarded by DeviceLock, so it can run while a locked command is in progress on the
        /// same controller.
        /// </summary>
        public Opos.Forecourt_Objects.Forecourt GetForecourt()
        {
            Log.Instance.Debug("");

            // Device must already hold a controller, since Forecourt is null before LoadDevice and
            // the call would then throw NullReferenceException.
            return (Forecourt.GetForecourt());
        }

        public void FpAuthorize(int fpId, String posId)
        {
            Log.Instance.Debug("");

            // Pattern shared by every locked command below: TryEnter sits outside the try, so when
            // the wait fails the LockTimeoutException leaves without reaching finally, and
            // Monitor.Exit runs only for a lock this thread actually holds.
            if (!Monitor.TryEnter(DeviceLock, DeviceLockTimeoutMs))
                throw new LockTimeoutException(DeviceType.ToString(), DeviceID);

            try
            {
                // fpId and posId go to the controller as given; no range or null check is made
                // here.
                Forecourt.FpAuthorize(fpId, posId);
            }
            catch (Exception ex)
            {
                // throw; rethrows the same exception with its original stack trace after logging,
                // and finally still releases the lock on the way out.
                Log.Instance.Error(ex);
                throw;
            }
            finally
            {
                Monitor.Exit(DeviceLock);
            }
        }

        public void FpAuthorizeCancel(int fpId, String posId)
        {
            Log.Instance.Debug("");

            if (!Monitor.TryEnter(DeviceLock, DeviceLockTimeoutMs))
                throw new LockTimeoutException(DeviceType.ToString(), DeviceID);

            try
            {
                // Takes the same fpId and posId arguments as FpAuthorize and follows the same
                // lock, log and rethrow steps.
                Forecourt.FpAuthorizeCancel(fpId, posId);
            }
            catch (Exception ex)
            {
                Log.Instance.Error(ex);
                throw;
            }
            finally
            {
                Monitor.Exit(DeviceLock);
            }
        }

        public void FpPrepayAmount(int fpId, String posId, Decimal amount, int gradeId, string transactionId, int lineId)
        {
            Log.Instance.Debug("");

            if (!Monitor.TryEnter(DeviceLock, DeviceLockTimeoutMs))
                throw new LockTimeoutException(DeviceType.ToString(), DeviceID);

            try
            {
                // All six values go through in their given order, with transactionId and lineId
                // passed as received.
                Forecourt.FpPrepayAmount(fpId, posId, amount, gradeId, transactionId, lineId);
            }
            catch (Exception ex)
            {
                Log.Instance.Error(ex);
                throw;
            }
            finally
            {
                Monitor.Exit(DeviceLock);
            }
        }

        public void FpPresetAmount(int fpId, String posId, Decimal amount)
        {
            Log.Instance.Debug("");

            if (!Monitor.TryEnter(DeviceLock, DeviceLockTimeoutMs))
                throw new LockTimeoutException(DeviceType.ToString(), DeviceID);
            try
            {
                // Differs from FpPresetVolume only in passing an amount instead of a volume; the
                // decimal is not rounded or checked here.
                Forecourt.FpPresetAmount(fpId, posId, amount);
            }
            catch (Exception ex)
            {
                Log.Instance.Error(ex);
                throw;
            }
            finally
            {
                Monitor.Exit(DeviceLock);
            }
        }

        public void FpPresetVolume(int fpId, String posId, Decimal volume)
        {
            Log.Instance.Debug("");

            if (!Monitor.TryEnter(DeviceLock, DeviceLockTimeoutMs))
                throw new LockTimeoutException(DeviceType.ToString(), DeviceID);

            try
            {
                // The volume is passed as given, under the same lock as every other command on
                // this driver.
                Forecourt.FpPresetVolume(fpId, posId, volume);

            }
            catch (Exception ex)
            {
                Log.Instance.Error(ex);
                throw;
            }
            finally
            {
                Monitor.Exit(DeviceLock);
            }
        }

        public void FpPrepayCancel(int fpId, String posId, Decimal amount, int gradeId)
        {
            Log.Instance.Debug("");

            if (!Monitor.TryEnter(DeviceLock, DeviceLockTimeoutMs))
                throw new LockTimeoutException(DeviceType.ToString(), DeviceID);

            try
            {
                // Takes the same amount and gradeId arguments as FpPrepayReserve, both passed
                // through unchanged.
                Forecourt.FpPrepayCancel(fpId, posId, amount, gradeId);
            }
            catch (Exception ex)
            {
                Log.Instance.Error(ex);
                throw;
            }
            finally
            {
                Monitor.Exit(DeviceLock);
            }
        }

        public void FpPauseFuelling(int fpId, String posId)
        {
            Log.Instance.Debug("");

            if (!Monitor.TryEnter(DeviceLock, DeviceLockTimeoutMs))
                throw new LockTimeoutException(DeviceType.ToString(), DeviceID);

            try
            {
                // Shares DeviceLock with FpResumeFuelling, so a resume sent meanwhile waits until
                // this call has returned or the wait times out.
                Forecourt.FpPauseFuelling(fpId, posId);
            }
            catch (Exception ex)
            {
                Log.Instance.Error(ex);
                throw;
            }
            finally
            {
                Monitor.Exit(DeviceLock);
            }
        }

        public void FpResumeFuelling(int fpId, String posId)
        {
            Log.Instance.Debug("");

            if (!Monitor.TryEnter(DeviceLock, DeviceLockTimeoutMs))
                throw new LockTimeoutException(DeviceType.ToString(), DeviceID);

            try
            {
                // Same arguments as FpPauseFuelling, passed through under the same lock.
                Forecourt.FpResumeFuelling(fpId, posId);
            }
            catch (Exception ex)
            {
                Log.Instance.Error(ex);
                throw;
            }
            finally
            {
                Monitor.Exit(DeviceLock);
            }
        }

        public void FpPrepayReserve(int fpId, String posId, Decimal amount, int gradeId)
        {
            Log.Instance.Debug("");

            if (!Monitor.TryEnter(DeviceLock, DeviceLockTimeoutMs))
                throw new LockTimeoutException(DeviceType.ToString(), DeviceID);

            try
            {
                // amount and gradeId are handed on unchanged; no check is made that the amount is
                // positive.
                Forecourt.FpPrepayReserve(fpId, posId, amount, gradeId);
            }
            catch (Exception ex)
            {
                Log.Instance.Error(ex);
                throw;
            }
            finally
            {
                Monitor.Exit(DeviceLock);
            }
        }

        public void FpOpen(int fpId)
        {
            Log.Instance.Debug("");

            if (!Monitor.TryEnter(DeviceLock, DeviceLockTimeoutMs))
                throw new LockTimeoutException(DeviceType.ToString(), DeviceID);

            try
            {
                // Takes only fpId; no posId is passed for opening.
                Forecourt.FpOpen(fpId);
            }
            catch (Exception ex)
            {
                Log.Instance.Error(ex);
                throw;
            }
            finally
            {
                Monitor.Exit(DeviceLock);
            }
        }

        public void FpClose(int fpId)
        {
            Log.Instance.Debug("");

            if (!Monitor.TryEnter(DeviceLock, DeviceLockTimeoutMs))
                throw new LockTimeoutException(DeviceType.ToString(), DeviceID);

            try
            {
                // Like FpOpen, identifies the target by fpId alone.
                Forecourt.FpClose(fpId);
            }
            catch (Exception ex)
            {
                Log.Instance.Error(ex);
                throw;
            }
            finally
            {
                Monitor.Exit(DeviceLock);
            }
        }

        public String FpReadError(int fpId)
        {
            Log.Instance.Debug("");
            if (!Monitor.TryEnter(DeviceLock, DeviceLockTimeoutMs))
                throw new LockTimeoutException(DeviceType.ToString(), DeviceID);

            try
            {
                // The value is computed inside the try, and finally releases the lock after it is
                // computed but before the caller receives it.
                return Forecourt.FpReadError(fpId);
            }
            catch (Exception ex)
            {
                Log.Instance.Error(ex);
                throw;
            }
            finally
            {
                Monitor.Exit(DeviceLock);
            }
        }

        public void FpClearError(int fpId)
        {
            Log.Instance.Debug("");

            if (!Monitor.TryEnter(DeviceLock, DeviceLockTimeoutMs))
                throw new LockTimeoutException(DeviceType.ToString(), DeviceID);

            try
            {
                // Uses the same lock as FpReadError, so a read and a clear on this driver never
                // overlap.
                Forecourt.FpClearError(fpId);
            }
            catch (Exception ex)
            {
                Log.Instance.Error(ex);
                throw;
            }
            finally
            {
                Monitor.Exit(DeviceLock);
            }
        }

        public void FpEmergencyStop(int fpId)
        {
            Log.Instance.Debug("");

            if (!Monitor.TryEnter(DeviceLock, DeviceLockTimeoutMs))
                throw new LockTimeoutException(DeviceType.ToString(), DeviceID);

            try
            {
                // This per-fpId stop is locked, unlike EmergencyStop below, so it can fail with
                // LockTimeoutException while another command holds DeviceLock.
                Forecourt.FpEmergencyStop(fpId);
            }
            catch (Exception ex)
            {
                Log.Instance.Error(ex);
                throw;
            }
            finally
            {
                Monitor.Exit(DeviceLock);
            }
        }

        public void FpEmergencyStopRecall(int fpId)
        {
            Log.Instance.Debug("");

            if (!Monitor.TryEnter(DeviceLock, DeviceLockTimeoutMs))
                throw new LockTimeoutException(DeviceType.ToString(), DeviceID);

            try
            {
                // Locked in the same way as FpEmergencyStop.
                Forecourt.FpEmergencyStopRecall(fpId);
            }
            catch (Exception ex)
            {
                Log.Instance.Error(ex);
                throw;
            }
            finally
            {
                Monitor.Exit(DeviceLock);
            }
        }

        public void PrepayTransfer(int fromFpId, int toFpId)
        {
            Log.Instance.Debug("");

            if (!Monitor.TryEnter(DeviceLock, DeviceLockTimeoutMs))
                throw new LockTimeoutException(DeviceType.ToString(), DeviceID);

            try
            {
                // fromFpId is passed first and toFpId second, in the same order as received.
                Forecourt.PrepayTransfer(fromFpId, toFpId);
            }
            catch (Exception ex)
            {
                Log.Instance.Error(ex);
                throw;
            }
            finally
            {
                Monitor.Exit(DeviceLock);
            }
        }

        public void Unreserve(int fpId)
        {
            Log.Instance.Debug("");

            if (!Monitor.TryEnter(DeviceLock, DeviceLockTimeoutMs))
                throw new LockTimeoutException(DeviceType.ToString(), DeviceID);

            try
            {
                // Takes only fpId and passes it through under the lock.
                Forecourt.Unreserve(fpId);
            }
            catch (Exception ex)
            {
                Log.Instance.Error(ex);
                throw;
            }
            finally
            {
                Monitor.Exit(DeviceLock);
            }
        }

        public void TransactionClear(int fpId, int transSeqId, String posId)
        {
            Log.Instance.Debug("");

            if (!Monitor.TryEnter(DeviceLock, DeviceLockTimeoutMs))
                throw new LockTimeoutException(DeviceType.ToString(), DeviceID);

            try
            {
                // A transaction is named by fpId together with transSeqId, with posId passed
                // alongside.
                Forecourt.TransactionClear(fpId, transSeqId, posId);
            }
            catch (Exception ex)
            {
                Log.Instance.Error(ex);
                throw;
            }
            finally
            {
                Monitor.Exit(DeviceLock);
            }
        }

        public void TransactionLock(int fpId, int transSeqId, String posId)
        {
            Log.Instance.Debug("");

            if (!Monitor.TryEnter(DeviceLock, DeviceLockTimeoutMs))
                throw new LockTimeoutException(DeviceType.ToString(), DeviceID);

            try
            {
                // Takes the same three identifiers as TransactionClear and TransactionUnlock.
                Forecourt.TransactionLock(fpId, transSeqId, posId);
            }
            catch (Exception ex)
            {
                Log.Instance.Error(ex);
                throw;
            }
            finally
            {
                Monitor.Exit(DeviceLock);
            }
        }

        public void TransactionUnlock(int fpId, int transSeqId, String posId)
        {
            Log.Instance.Debug("");

            if (!Monitor.TryEnter(DeviceLock, DeviceLockTimeoutMs))
                throw new LockTimeoutException(DeviceType.ToString(), DeviceID);

            try
            {
                // Uses the same fpId, transSeqId and posId triple as TransactionLock.
                Forecourt.TransactionUnlock(fpId, transSeqId, posId);
            }
            catch (Exception ex)
            {
                Log.Instance.Error(ex);
                throw;
            }
            finally
            {
                Monitor.Exit(DeviceLock);
            }
        }

        public void EmergencyStop()
        {
            Log.Instance.Debug("");

            // Unlike the locked commands, takes no DeviceLock, so it does not wait behind a
            // command in progress and never throws LockTimeoutException; errors are still logged
            // and rethrown.
            try
            {
                Forecourt.EmergencyStop();
            }
            catch (Exception ex)
            {
                Log.Instance.Error(ex);
                throw;
            }
        }

        public void EmergencyStopRecall()
        {
            Log.Instance.Debug("");

            // Also taken without DeviceLock, matching EmergencyStop.
            try
            {
                Forecourt.EmergencyStopRecall();
            }
            catch (Exception ex)
            {
                Log.Instance.Error(ex);
                throw;
            }
        }

        public void AuthorizeAllCallingFP()
        {
            Log.Instance.Debug("");

            if (!Monitor.TryEnter(DeviceLock, DeviceLockTimeoutMs))
                throw new LockTimeoutException(DeviceType.ToString(), DeviceID);

            try
            {
                // A single controller call made under the lock, so no other locked command on this
                // driver interleaves with it.
                Forecourt.AuthorizeAllCallingFP();
            }
            catch (Exception ex)
            {
                Log.Instance.Error(ex);
                throw;
            }
            finally
            {
                Monitor.Exit(DeviceLock);
            }
        }
        #endregion
    }
}
