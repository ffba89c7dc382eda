namespace MelriVik.NAV.Opos.Forecourt_Objects {
    //FP
    public enum FuellingPointState {
        /// <summary>
        /// No explicit numbers, so the order of the values fixes each one.
        /// </summary>
        Offline, Closed, Idle, Calling, Authorized, Starting, Fuelling, Paused,
        Error, Unavailable, Unconfigured, Stopped, Prepay, Reserved,

        // The names that the WelleRo simulator gives its states.
        IdleLocked, CallingAuthorized, CallingNotAuthorized, EmergencyStop, PaymentRequested, PrepayAmountSet, PrepayReserved,

        // The names that the Wayne Fusion controller gives its states.
        Available, Started, Pumping, Suspended, ErrorRecoveryClose, Unknown,
        // The names that the PSS5000 controller gives its states.
        PreAuthorized, IdleCover, PrepayBlock, PrepayBlockAuthorized
    }

    public enum FuellingPointOperation {
        /// <summary>
        /// Numbering starts at 1, so 0 is not a valid operation.
        /// </summary>
        Open = 1, Close, Authorize, AuthorizeCancel, ReadError, ClearError, PresetAmount,
        PresetVolume, Prepay, EmergencyStop, CancelEmergencyStop, PauseFuelling, ResumeFuelling, PrepayTransfer,
        Unreserve,

        // The names that the WelleRo simulator gives its operations.
        AuthcancelAmount, Clear, Emergencystop, EmergencystopRecall, PrepayCancel, PrepayReserveClear, PrepayReserveSet, Resume,

        // The names that the Wayne Fusion controller gives its operations.
        Asign, Unasign, TransCorrection, FinalCorrection, LinkTransaction, CorrectionContinue, ErrorRecoveryOpen, ErrorRecoveryClose,
        // The names that the PSS5000 controller gives its operations.
        Start, Stop, Unauthorize, PrepayReserve, PausingResume, EnableKeyboard, UnblockProdCmd, BlockProdCmdUnauthorize
    }

    /// <summary>
    /// Flags counted from 0 as positions, not as bit masks.
    /// </summary>
    public enum FuellingPointSubstate {
        /// <summary>
        /// If true, the nozzle is not in the cradle.  The value of the NozzleState property does not affect this 
        /// </summary>
        NozzleUp,
        LockedByPos,
        IsSupervised,
        IsOnline,
        IsInEmergencyStop,
        HasFreeMemory,
        IsInErrorState,
        HasActiveGrades,
        HasPresetAuthorization,
        PumpTotalsReady,
        FuellingStoppedByTimeOut,
        FuellingStoppedAtLimit,
        FuellingStoppedByOperator,
        OutdoorAuthorizationFailure,

        // The name that the Wayne Fusion controller gives a pump waiting for payment.
        PaymentRequired,
        // The names that the PSS5000 controller gives its substates.
        Cover, FuellingNotAllowed, SelectedGradeUnavailable
    }

    /// <summary>
    /// This TransactionType is a separate enum from the one in Objects; qualify the name where both
    /// namespaces are imported.
    /// </summary>
    public enum TransactionType {
        PostPay = 0,
        Prepay = 1,
        PresetAmount = 2,
        PresetVol = 3,
        UnderPump = 4,
        OverPump = 5,

        // The names that the WelleRo simulator gives its transactions.
        Fuelling,
        PresetVolume,

        // The names that the PSS5000 controller gives its transactions.
        Normal, MoneyPreset, VolumePreset
    }

    /// <summary>
    /// Lock and Clear apply only to postpay transactions.
    /// </summary>
    public enum FuellingPointTransactionOperation {
        /// <summary>
        /// Lock the pump for this transaction only: block fuelling until this transaction is completed (driveoff). Only for Postpay
        /// </summary>
        Lock = 0,

        /// <summary>
        /// Unlock the pump for this transaction, and close it (driveoff)
        /// </summary>
        Unlock = 1,

        /// <summary>
        /// Clear Transaction from pending list and unlock pump. Only for Postpay
        /// </summary>
        Clear = 2,

        /// <summary>
        /// Treat this transaction as if the customer drove off with fuel. NOTE - This method is not yet supported in this specification
        /// </summary>
        DriveOff = 3,

        // The name that the WelleRo simulator gives a drive-off.
        DriveoffRemove,

        // The name that the PSS5000 controller gives a cleared transaction.
        Delete
    }
}
