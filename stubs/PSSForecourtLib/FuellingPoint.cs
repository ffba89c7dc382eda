// Stand-in for the PSS_Forecourt_Lib controller library (see Forecourt.cs): a fuelling point and its transactions.
// A pump fuels when it is authorized and its nozzle is up (a line "lift <fp>" of the forecourt's input); it stops at
// its preset limit or when the nozzle is hung up ("hang <fp>"), and the fuelling becomes a transaction in its buffer.
using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace PSS_Forecourt_Lib
{
    public class FuellingPoint
    {
        public const byte AttendedMode = 1, PrepayMode = 2;
        // Bits of the sub state.
        private const byte LockedByPos = 1, Supervised = 2, Online = 4, EmergencyStopped = 8, FreeMemory = 16, ErrorState = 32,
            ActiveGrades = 64, PresetAuthorization = 128;
        private const double FlowPerTick = 0.5;

        private readonly Forecourt _fc;
        private bool _nozzleUp, _authorized, _emergencyStop;
        private byte _authId, _gradeId;
        private StartLimitTypes _limitType;
        private double _limit, _volume, _money;
        private byte[] _returnData = new byte[0];
        private DateTime _start;

        internal FuellingPoint(Forecourt fc, byte id, params byte[] gradeIds)
        {
            _fc = fc;
            Id = id;
            Install = new FpInstallData { GradeOptions = gradeIds.Select((g, i) => new FpGradeOption((byte)(i + 1), g)).ToArray() };
        }

        public byte Id { get; }
        public FpMainStates MainState { get; private set; } = FpMainStates.FPMS_IDLE;
        public byte ActSmId { get; private set; } = AttendedMode;
        public bool IsSupplStatusSet => true;
        public FpSupplStatus SupplStatus { get; } = new FpSupplStatus { AvailableServiceModes = new[] { AttendedMode, PrepayMode } };
        public FuellingPointTransactionCollection TransCollection { get; } = new FuellingPointTransactionCollection();
        internal FpInstallData Install;
        internal string Error = "";

        /// <summary>The POS holding the pump, in the controller's form: its number in decimal digits read as hex.</summary>
        public byte LockId => _authorized || ActSmId == PrepayMode ? (byte)((_authId / 10 % 10) << 4 | _authId % 10) : (byte)0;

        public byte SubState => (byte)((LockId != 0 ? LockedByPos : 0) | Supervised | Online | (_emergencyStop ? EmergencyStopped : 0)
            | (TransCollection.Count < 2 ? FreeMemory : 0) | (MainState == FpMainStates.FPMS_ERROR ? ErrorState : 0) | ActiveGrades
            | (_authorized && _limitType != StartLimitTypes.STLMT_NO_LIMIT ? PresetAuthorization : 0));

        public FpInstallData GetInstallData() => Install;
        public FpErrorMsg GetErrorMsg() => new FpErrorMsg(this);

        public FpInfo GetInfo()
        {
            lock (_fc)
            {
                var info = new FpInfo { TransReturnData = (byte[])_returnData.Clone() };
                foreach (var option in Install.GradeOptions)
                    info.GradePrices.Items.Add(new GradePrice(option.GradeId, _fc.Grades[option.GradeId].Price));
                return info;
            }
        }

        public void Authorize() => ExtAuthorize(new ExtAuthFpParms());

        /// <summary>Authorizes the pump for the logged-on POS, with a preset limit, or the prepaid amount of a prepared prepay.</summary>
        public void ExtAuthorize(ExtAuthFpParms parms)
        {
            lock (_fc)
            {
                if (MainState != FpMainStates.FPMS_IDLE && MainState != FpMainStates.FPMS_CALLING)
                    throw new COMException($"Fuelling point {Id} can not be authorized in state {MainState}");
                if (TransCollection.Count >= 2)
                    throw new COMException($"Fuelling point {Id}: transaction buffer full");
                _authorized = true;
                _authId = _fc.PosId;
                if (parms.LimitType != StartLimitTypes.STLMT_NO_LIMIT || ActSmId != PrepayMode)
                {
                    _limitType = parms.LimitType;
                    _limit = parms.Limit;
                }
                _returnData = parms.ReturnData;
                SetState(_nozzleUp ? FpMainStates.FPMS_STARTING : FpMainStates.FPMS_PREAUTHORIZED);
            }
        }

        /// <summary>Reserves the pump for a prepay of the amount on the grade: it is switched to prepay mode.</summary>
        public void PreparePrepaidTrans(byte gradeId, float amount)
        {
            lock (_fc)
            {
                if (MainState != FpMainStates.FPMS_IDLE && MainState != FpMainStates.FPMS_CALLING)
                    throw new COMException($"Fuelling point {Id} can not be reserved in state {MainState}");
                _ = Install.GradeOptions.First(o => o.GradeId == gradeId);
                ActSmId = PrepayMode;
                _authId = _fc.PosId;
                _gradeId = gradeId;
                _limitType = StartLimitTypes.STLMT_MONEY_PRESET;
                _limit = amount;
                SetState(MainState);
            }
        }

        public void CancelAuthorize()
        {
            lock (_fc)
            {
                if (MainState == FpMainStates.FPMS_FUELLING || MainState == FpMainStates.FPMS_STARTING)
                    throw new COMException($"Fuelling point {Id} is fuelling");
                ResetAuthorization();
                SetState(MainState == FpMainStates.FPMS_PREAUTHORIZED ? FpMainStates.FPMS_IDLE : MainState);
            }
        }

        public void Open(byte operationModeNo)
        {
            lock (_fc)
                if (MainState == FpMainStates.FPMS_CLOSED)
                    SetState(_nozzleUp ? FpMainStates.FPMS_CALLING : FpMainStates.FPMS_IDLE);
        }

        public void Close()
        {
            lock (_fc)
            {
                if (MainState == FpMainStates.FPMS_FUELLING || MainState == FpMainStates.FPMS_STARTING)
                    throw new COMException($"Fuelling point {Id} is fuelling");
                ResetAuthorization();
                SetState(FpMainStates.FPMS_CLOSED);
            }
        }

        /// <summary>Stops the pump at once: a fuelling ends with what was delivered, and the pump is in error until recalled.</summary>
        public void EmergencyStop()
        {
            lock (_fc)
            {
                if (MainState == FpMainStates.FPMS_FUELLING) Finish();
                ResetAuthorization();
                _emergencyStop = true;
                Error = "Emergency stop";
                SetState(FpMainStates.FPMS_ERROR);
            }
        }

        public void CancelEmergencyStop()
        {
            lock (_fc)
            {
                if (!_emergencyStop) return;
                _emergencyStop = false;
                SetState(FpMainStates.FPMS_IDLE);
            }
        }

        internal void ClearError()
        {
            lock (_fc)
            {
                Error = "";
                if (MainState == FpMainStates.FPMS_ERROR && !_emergencyStop)
                    SetState(FpMainStates.FPMS_IDLE);
            }
        }

        /// <summary>The customer lifts the nozzle of a grade (the first of the pump, or the prepaid one).</summary>
        internal void Lift(byte gradeId)
        {
            if (_nozzleUp || MainState == FpMainStates.FPMS_CLOSED || MainState == FpMainStates.FPMS_ERROR) return;
            _nozzleUp = true;
            _gradeId = ActSmId == PrepayMode ? _gradeId : Install.GradeOptions.Any(o => o.GradeId == gradeId) ? gradeId : Install.GradeOptions[0].GradeId;
            SetState(_authorized ? FpMainStates.FPMS_STARTING : FpMainStates.FPMS_CALLING);
        }

        internal void Hang()
        {
            if (!_nozzleUp) return;
            _nozzleUp = false;
            if (MainState == FpMainStates.FPMS_FUELLING || MainState == FpMainStates.FPMS_STARTING)
                Finish();
            else if (MainState == FpMainStates.FPMS_CALLING)
                SetState(FpMainStates.FPMS_IDLE);
        }

        /// <summary>One step of the clock: a starting pump begins to fuel, a fuelling one delivers until its limit.</summary>
        internal void Tick()
        {
            if (MainState == FpMainStates.FPMS_STARTING)
            {
                _volume = _money = 0;
                _start = DateTime.Now;
                SetState(FpMainStates.FPMS_FUELLING);
            }
            else if (MainState == FpMainStates.FPMS_FUELLING)
            {
                double price = _fc.Grades[_gradeId].Price;
                _volume = Math.Round(_volume + FlowPerTick, _fc.FpVolumeDecPointPos);
                _money = Math.Round(_volume * price, 2);
                bool atLimit = false;
                if (_limitType == StartLimitTypes.STLMT_MONEY_PRESET && _money >= Math.Round(_limit, 2))
                {
                    _money = Math.Round(_limit, 2);
                    _volume = Math.Round(_money / price, _fc.FpVolumeDecPointPos);
                    atLimit = true;
                }
                else if (_limitType == StartLimitTypes.STLMT_VOLUME_PRESET && _volume >= _limit)
                {
                    _volume = Math.Round(_limit, _fc.FpVolumeDecPointPos);
                    _money = Math.Round(_volume * price, 2);
                    atLimit = true;
                }
                if (atLimit)
                {
                    // At its limit the pump stops and the customer hangs up the nozzle.
                    _nozzleUp = false;
                    Finish();
                }
            }
        }

        /// <summary>The fuelling becomes a transaction in the pump's buffer, and its volume leaves the grade's tank.</summary>
        private void Finish()
        {
            bool prepay = ActSmId == PrepayMode;
            var now = DateTime.Now;
            var transaction = new FuellingPointTransaction(_fc, this)
            {
                TransSeqNo = _fc.NextTransSeqNo(),
                AuthId = _authId,
                GradeId = _gradeId,
                Price = _fc.Grades[_gradeId].Price,
                Volume_e = _volume,
                Money_e = _money,
                StartLimitType = _limitType,
                StartLimit_e = _limit,
                MoneyDue_e = prepay ? Math.Round(_limit - _money, 2) : 0,
                ServiceModeId = ActSmId,
                PriceGroupId = 1,
                StartTime = new TimeStamp(_start),
                FinishTime = new TimeStamp(now),
                TransReturnData1 = _returnData,
                TransReturnData2 = new byte[0]
            };
            TransCollection.Items.Add(transaction);
            ResetAuthorization();
            SetState(_nozzleUp ? FpMainStates.FPMS_CALLING : FpMainStates.FPMS_IDLE);
            _fc.Delivered(this, transaction);
        }

        private void ResetAuthorization()
        {
            _authorized = false;
            _authId = 0;
            _limitType = StartLimitTypes.STLMT_NO_LIMIT;
            _limit = 0;
            _returnData = new byte[0];
            ActSmId = AttendedMode;
        }

        internal void SetState(FpMainStates state)
        {
            MainState = state;
            _fc.StatusChanged(this);
        }
    }

    /// <summary>A fuelling in a pump's buffer, until the POS that locked it clears it.</summary>
    public class FuellingPointTransaction
    {
        private readonly Forecourt _fc;
        private readonly FuellingPoint _fp;
        internal FuellingPointTransaction(Forecourt fc, FuellingPoint fp) { _fc = fc; _fp = fp; }

        public byte FpId => _fp.Id;
        public int TransSeqNo { get; internal set; }
        public byte TransLockId { get; private set; }
        public byte AuthId { get; internal set; }
        public byte GradeId { get; internal set; }
        public double Price { get; internal set; }
        public double Money_e { get; internal set; }
        public double Volume_e { get; internal set; }
        public double MoneyDue_e { get; internal set; }
        public StartLimitTypes StartLimitType { get; internal set; }
        public double StartLimit_e { get; internal set; }
        public byte ServiceModeId { get; internal set; }
        public byte PriceGroupId { get; internal set; }
        public ITimeStamp StartTime { get; internal set; }
        public ITimeStamp FinishTime { get; internal set; }
        public Array TransReturnData1 { get; internal set; }
        public Array TransReturnData2 { get; internal set; }

        public void @lock(byte posId)
        {
            lock (_fc)
            {
                if (TransLockId != 0 && TransLockId != posId)
                    throw new COMException($"Transaction {TransSeqNo} is locked by POS {TransLockId}");
                TransLockId = posId;
                _fc.TransactionsChanged(_fp);
            }
        }

        public void unlock(byte posId)
        {
            lock (_fc)
            {
                if (TransLockId != posId)
                    throw new COMException($"Transaction {TransSeqNo} is not locked by POS {posId}");
                TransLockId = 0;
                _fc.TransactionsChanged(_fp);
            }
        }

        /// <summary>Only the POS holding the lock clears a transaction (paid), which frees the buffer place.</summary>
        public void Clear(byte posId)
        {
            lock (_fc)
            {
                if (TransLockId != posId)
                    throw new COMException($"Transaction {TransSeqNo} is not locked by POS {posId}");
                _fp.TransCollection.Items.Remove(this);
                _fc.TransactionsChanged(_fp);
                _fp.SetState(_fp.MainState);
            }
        }
    }
}
