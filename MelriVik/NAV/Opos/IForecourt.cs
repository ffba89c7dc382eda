/*
 * Declares the pump-control contract for a forecourt device: connection settings, commands keyed
 * by fuelling point id (most also carrying the POS id), forecourt-wide stop and authorize calls,
 * and three events. Apart from FpPrepayReserve, FpReadError and GetForecourt, every command
 * returns void, so the call itself does not return its outcome.
 */
using System;
using System.ServiceModel;

namespace MelriVik.NAV.Opos
{
	public interface IForecourt : IOposDevice, IDevice
    {
        #region Parameters

        string IPAddress { get; set; }

        int Port { get; set; }

        string HardwareStationId { get; set; }

        #endregion

        #region Forecourt methods

        void Connect(string hostName, int port);

		void Initialize();

        /// <summary>
        /// Returns the Forecourt model, whose GetFuellingPointById and GetGradeById return null for
        /// an unknown id, so lookups on it need a null check.
        /// </summary>
        Forecourt_Objects.Forecourt GetForecourt();

        void FpAuthorize(int fpId, string posId);

        void FpAuthorizeCancel(int fpId, string posId);

        void FpPrepayAmount(int fpId, string posId, decimal amount, int gradeId, string transactionId, int lineId);

        void FpPresetAmount(int fpId, string posId, decimal amount);

        void FpPresetVolume(int fpId, string posId, decimal volume);

        void FpPrepayCancel(int fpId, string posId, decimal amount, int gradeId);

        void FpPauseFuelling(int fpId, string posId);

        void FpResumeFuelling(int fpId, string posId);

        /// <summary>
        /// Retrieves the approved amount for reservation
        /// </summary>
        decimal FpPrepayReserve(int fpId, string posId, decimal amount, int gradeId);

        void FpOpen(int fpId);

        void FpClose(int fpId);

        string FpReadError(int fpId);

        void FpClearError(int fpId);

        void FpEmergencyStop(int fpId);

        void FpEmergencyStopRecall(int fpId);

        void PrepayTransfer(int fromFpId, int toFpId);

        void Unreserve(int fpId);

        /// <summary>
        /// fpId and transSeqId together name a transaction:
        /// Forecourt.GetFuellingPointTransactionById searches for transSeqId only within the given
        /// point.
        /// </summary>
        void TransactionClear(int fpId, int transSeqId, string posId);

        void TransactionLock(int fpId, int transSeqId, string posId);

        void TransactionUnlock(int fpId, int transSeqId, string posId);

        void EmergencyStop();

        void EmergencyStopRecall();

        void AuthorizeAllCallingFP();

        #endregion
		
		#region events

        event EventHandler<NewTransactionEventArgs> OnNewTransaction;

        event EventHandler<PumpStatusChangeEventArgs> OnPumpStatusChange;

        event EventHandler<TransactionStatusChangeEventArgs> OnTransactionChange;

        #endregion
    }
}
