/*
 * Forecourt test double built on MockDevice in which the connection properties are plain stored
 * values and every forecourt operation throws NotImplementedException. The Fp calls take an fpId
 * and mostly a posId, and the transaction calls add a transSeqId, while the site-wide emergency
 * and authorize calls take no arguments. None of them reads its arguments. No method here raises
 * any of the three events, so subscribed handlers do not run, and only the MockDevice lifecycle
 * behaves like a device.
 */
using System;
using MelriVik.NAV.Opos;
using MelriVik.NAV.Opos.Forecourt_Objects;

namespace MelriVik.NAV.TestDoubles.MockOPOSDevices
{
    public class MockForecourt : MelriVik.NAV.HWST.MockDevice, IForecourt
    {
        /// <summary>
        /// IPAddress, Port and HardwareStationId are only stored, and Connect does not read them.
        /// </summary>
        public string IPAddress { get; set; }
        public int Port { get; set; }
        public string HardwareStationId { get; set; }

        /// <summary>
        /// Throws whatever hostName and port are passed, so no connection is ever made.
        /// </summary>
        public void Connect(string hostName, int port)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Initialize throws, so no setup step can succeed on this mock.
        /// </summary>
        public void Initialize()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Throws instead of returning a Forecourt object.
        /// </summary>
        public Opos.Forecourt_Objects.Forecourt GetForecourt()
        {
            throw new NotImplementedException();
        }

        public event EventHandler<NewTransactionEventArgs> OnNewTransaction;

        public event EventHandler<PumpStatusChangeEventArgs> OnPumpStatusChange;

        public event EventHandler<TransactionStatusChangeEventArgs> OnTransactionChange;

        /// <summary>
        /// The authorize call and its cancel take fpId and posId and throw without using them.
        /// </summary>
        public void FpAuthorize(int fpId, string posId)
        {
            throw new NotImplementedException();
        }

        public void FpAuthorizeCancel(int fpId, string posId)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Prepay takes an amount, a gradeId and transaction and line ids, while the presets take
        /// one decimal limit. All three throw.
        /// </summary>
        public void FpPrepayAmount(int fpId, string posId, decimal amount, int gradeId, string transactionId, int lineId)
        {
            throw new NotImplementedException();
        }

        public void FpPresetAmount(int fpId, string posId, decimal amount)
        {
            throw new NotImplementedException();
        }

        public void FpPresetVolume(int fpId, string posId, decimal volume)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Prepay cancel and the pause and resume calls throw regardless of fpId or posId.
        /// </summary>
        public void FpPrepayCancel(int fpId, string posId, decimal amount, int gradeId)
        {
            throw new NotImplementedException();
        }

        public void FpPauseFuelling(int fpId, string posId)
        {
            throw new NotImplementedException();
        }

        public void FpResumeFuelling(int fpId, string posId)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Declared to return a decimal, but throws before any value is computed.
        /// </summary>
        public decimal FpPrepayReserve(int fpId, string posId, decimal amount, int gradeId)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Opening and closing an fpId both throw.
        /// </summary>
        public void FpOpen(int fpId)
        {
            throw new NotImplementedException();
        }

        public void FpClose(int fpId)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Reading and clearing errors throw, so no error text is returned for any fpId.
        /// </summary>
        public string FpReadError(int fpId)
        {
            throw new NotImplementedException();
        }

        public void FpClearError(int fpId)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// These per-fpId emergency stop and recall calls throw, as do the argument-free site-wide
        /// versions below.
        /// </summary>
        public void FpEmergencyStop(int fpId)
        {
            throw new NotImplementedException();
        }

        public void FpEmergencyStopRecall(int fpId)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Takes a source and a target fpId and throws without moving anything.
        /// </summary>
        public void PrepayTransfer(int fromFpId, int toFpId)
        {
            throw new NotImplementedException();
        }

        public void Unreserve(int fpId)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Clear, lock and unlock each take fpId, transSeqId and posId and throw.
        /// </summary>
        public void TransactionClear(int fpId, int transSeqId, string posId)
        {
            throw new NotImplementedException();
        }

        public void TransactionLock(int fpId, int transSeqId, string posId)
        {
            throw new NotImplementedException();
        }

        public void TransactionUnlock(int fpId, int transSeqId, string posId)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// The site-wide emergency stop and recall name no fpId and throw.
        /// </summary>
        public void EmergencyStop()
        {
            throw new NotImplementedException();
        }

        public void EmergencyStopRecall()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Throws, so no fpId is authorized.
        /// </summary>
        public void AuthorizeAllCallingFP()
        {
            throw new NotImplementedException();
        }
    }
}
