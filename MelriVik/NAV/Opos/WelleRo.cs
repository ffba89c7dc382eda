/*
 * Simulates a forecourt controller so a POS can be driven without real pumps. Initialize builds a
 * fixed tree of three grades and eight fuelling points in a static forecourt, then starts a
 * background loop that creates random fuelling transactions. Each of those runs on its own thread,
 * moving a point through calling and fuelling and back to IdleLocked with timed sleeps. POS
 * commands either change a point's state or lock and clear its stored transactions. A state change
 * rebuilds the point's available operations and raises OnPumpStatusChange; finished fuellings
 * raise OnNewTransaction, and transaction commands raise OnTransactionChange. Initialize must run
 * first, since every other method reads the static forecourt it creates.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Threading;
using MelriVik.NAV.Opos.Forecourt_Objects;

namespace MelriVik.NAV.Opos
{
    /// A class that implements OPOS Device Control Base Class.
    /// 
    /// This is a device control class - it is intended to represent a specific
    /// device. It implements a device base class that has the common properties,
    /// methods, and events.
    public class WelleRo : Device, IForecourt
    {
        /// <summary>
        /// Only sets DeviceType to the Forecourt name; grades and fuelling points do not exist
        /// until Initialize is called.
        /// </summary>
        public WelleRo()
        {
            DeviceType = DeviceTypes.Forecourt.ToString();
        }

        #region Properties

        public string IPAddress { get; set; }
        public int Port { get; set; }
        public string HardwareStationId { get; set; }
        /// <summary>
        /// Get-only and never assigned in the constructor, so it always reads false.
        /// </summary>
        public bool DeviceEnabled { get; }

        #endregion

        #region Variables

        /// <summary>
        /// Static, so it is shared by every instance; each call to Initialize replaces it, and all
        /// fuelling threads then read the new tree.
        /// </summary>
        private static Forecourt_Objects.Forecourt forecourt;
        /// <summary>
        /// Filled by MockForecourtTree. The same list object is handed to the forecourt and to
        /// every fuelling point.
        /// </summary>
        List<Grade> Grades;
         
        #endregion

        #region Events
        /// <summary>
        /// Raised by NewTransaction once a simulated non-prepay fuelling has finished and its
        /// transaction has been stored on the point.
        /// </summary>
        public event EventHandler<NewTransactionEventArgs> OnNewTransaction;
        /// <summary>
        /// Raised by PumpStatusChange after every state, preset or drive-off change on a single
        /// point.
        /// </summary>
        public event EventHandler<PumpStatusChangeEventArgs> OnPumpStatusChange;
        /// <summary>
        /// Raised by TransactionStatusChange when a stored transaction is locked, unlocked or
        /// cleared.
        /// </summary>
        public event EventHandler<TransactionStatusChangeEventArgs> OnTransactionChange;
        #endregion

        #region EventsHandler

        #endregion

        #region Methods
        /// <summary>
        /// Releases every point that a CreateFuelling thread has put into CallingNotAuthorized.
        /// That thread polls every 2.5 s for CallingAuthorized and starts fuelling once it sees it.
        /// Points in any other state are left as they are.
        /// </summary>
        public void AuthorizeAllCallingFP()
        {
            foreach (FuellingPoint fp in forecourt.FuellingPoints)
            {
                if (fp.State == FuellingPointState.CallingNotAuthorized)
                {
                    // Every state change in this class follows the same three steps: set State,
                    // rebuild AvailableOperations for that state, then raise the status event.
                    // This order lets listeners receive the new state and its matching operations
                    // together.
                    fp.State = FuellingPointState.CallingAuthorized;
                    fp.AvailableOperations.Clear();
                    fp.AvailableOperations = GetAvailableOperations(fp.State);
                    PumpStatusChange(fp);
                }
            }
         
        }

        /// <summary>
        /// Does nothing and reports success, like the other lifecycle methods of the simulator.
        /// </summary>
        public bool CloseDevice()
        {
            return true;
        }

        /// <summary>
        /// Host name and port are ignored; the simulated forecourt lives in memory.
        /// </summary>
        public void Connect(string hostName, int port)
        {
        }

        // The simulator has no controller to open, claim or check.
        public bool OpenDevice()
        {
            return true;
        }

        public bool ClaimDevice()
        {
            return true;
        }

        public bool ReleaseDevice()
        {
            return true;
        }

        public bool EnableDevice()
        {
            return true;
        }

        public bool DisableDevice()
        {
            return true;
        }

        /// <summary>
        /// Always reports healthy with an empty result, whatever the level.
        /// </summary>
        public bool CheckHealth(int level, out string result)
        {
            result = "";
            return true;
        }

        /// <summary>
        /// Returns the error text held on the point; FpClearError sets it back to an empty string.
        /// </summary>
        public string FpReadError(int fpId)
        {
            return forecourt.GetFuellingPointById(fpId).Error;
        }

        /// <summary>
        /// Clears the pump's error; a pump in Error returns to IdleLocked.
        /// </summary>
        public void FpClearError(int fpId)
        {
            FuellingPoint fp = forecourt.GetFuellingPointById(fpId);
            fp.Error = "";
            // A point in any other state keeps its state and raises no event; only its error text
            // is emptied.
            if (fp.State == FuellingPointState.Error)
            {
                fp.State = FuellingPointState.IdleLocked;
                fp.AvailableOperations.Clear();
                fp.AvailableOperations = GetAvailableOperations(fp.State);
                PumpStatusChange(fp);
            }
        }

        /// <summary>
        /// Gives a pump reserved for a prepay back, as cancelling the prepay does.
        /// </summary>
        public void Unreserve(int fpId)
        {
            FuellingPoint fp = forecourt.GetFuellingPointById(fpId);
            // The state is set without checking that the point was PrepayReserved, and
            // PresetAmount and AuthorizedGradeId are not touched.
            fp.State = FuellingPointState.IdleLocked;
            fp.AvailableOperations.Clear();
            fp.AvailableOperations = GetAvailableOperations(fp.State);
            PumpStatusChange(fp);
        }

        public void Dispose()
        {

        }

        /// <summary>
        /// Stops every point and raises one status event per point. A fuelling thread that is
        /// already sleeping still finishes, but when it sees EmergencyStop it keeps that state
        /// instead of returning to IdleLocked.
        /// </summary>
        public void EmergencyStop()
        {
            foreach (FuellingPoint fp in forecourt.FuellingPoints)
            {
                fp.State = FuellingPointState.EmergencyStop;
                fp.AvailableOperations.Clear();
                fp.AvailableOperations = GetAvailableOperations(fp.State);
                PumpStatusChange(fp);
            }
        }

        /// <summary>
        /// Every point returns to IdleLocked, including points that were Stopped or in Error before
        /// the stop, so those earlier states are lost.
        /// </summary>
        public void EmergencyStopRecall()
        {
            foreach (FuellingPoint fp in forecourt.FuellingPoints)
            {
                fp.State = FuellingPointState.IdleLocked;
                fp.AvailableOperations.Clear();
                fp.AvailableOperations = GetAvailableOperations(fp.State);
                PumpStatusChange(fp);
            }
        }

        /// <summary>
        /// A calling point becomes CallingAuthorized, which releases its waiting CreateFuelling
        /// thread. Any other state, Stopped and Error included, becomes Authorized, and the next
        /// random fuelling on that point then takes the authorized path in CreateFuelling.
        /// </summary>
        public void FpAuthorize(int fpId, string posId)
        {
            FuellingPoint fp = forecourt.GetFuellingPointById(fpId);

            if (fp.State == FuellingPointState.CallingNotAuthorized)
                fp.State = FuellingPointState.CallingAuthorized;
            else
                fp.State = FuellingPointState.Authorized;
            fp.AvailableOperations.Clear();
            fp.AvailableOperations = GetAvailableOperations(fp.State);
            PumpStatusChange(fp);
        }

        /// <summary>
        /// Clears both presets and the authorized grade, so a later Authorized fuelling on this
        /// point falls back to the random transaction values.
        /// </summary>
        public void FpAuthorizeCancel(int fpId, string posId)
        {
            FuellingPoint fp = forecourt.GetFuellingPointById(fpId);
            fp.State = FuellingPointState.IdleLocked;

            fp.PresetAmount = 0;
            fp.PresetVolume = 0;
            fp.AuthorizedGradeId = 0;
            fp.AvailableOperations.Clear();
            fp.AvailableOperations = GetAvailableOperations(fp.State);
            PumpStatusChange(fp);
        }

        /// <summary>
        /// Stopped points are turned away by CreateFuelling, and a fuelling already running on the
        /// point ends in Stopped rather than IdleLocked.
        /// </summary>
        public void FpClose(int fpId)
        {
            FuellingPoint fp = forecourt.GetFuellingPointById(fpId);
            fp.State = FuellingPointState.Stopped;
            fp.AvailableOperations.Clear();
            fp.AvailableOperations = GetAvailableOperations(fp.State);
            PumpStatusChange(fp);
        }

        /// <summary>
        /// Same as EmergencyStop, but for one point.
        /// </summary>
        public void FpEmergencyStop(int fpId)
        {
            FuellingPoint fp = forecourt.GetFuellingPointById(fpId);
            fp.State = FuellingPointState.EmergencyStop;
            fp.AvailableOperations.Clear();
            fp.AvailableOperations = GetAvailableOperations(fp.State);
            PumpStatusChange(fp);
        }

        /// <summary>
        /// Same as EmergencyStopRecall, but for one point; the state before the stop is not
        /// restored.
        /// </summary>
        public void FpEmergencyStopRecall(int fpId)
        {
            FuellingPoint fp = forecourt.GetFuellingPointById(fpId);
            fp.State = FuellingPointState.IdleLocked;
            fp.AvailableOperations.Clear();
            fp.AvailableOperations = GetAvailableOperations(fp.State);
            PumpStatusChange(fp);
        }

        /// <summary>
        /// Sets IdleLocked from any state, not only from Stopped.
        /// </summary>
        public void FpOpen(int fpId)
        {
            FuellingPoint fp = forecourt.GetFuellingPointById(fpId);
            fp.State = FuellingPointState.IdleLocked;
            fp.AvailableOperations.Clear();
            fp.AvailableOperations = GetAvailableOperations(fp.State);
            PumpStatusChange(fp);
        }

        /// <summary>
        /// Only Resume is offered while paused. A fuelling thread that is already sleeping is not
        /// held back: when it wakes, PaymentRequested is neither EmergencyStop nor Stopped, so the
        /// point goes to IdleLocked.
        /// </summary>
        public void FpPauseFuelling(int fpId, string posId)
        {
            FuellingPoint fp = forecourt.GetFuellingPointById(fpId);
            fp.State = FuellingPointState.PaymentRequested;
            fp.AvailableOperations.Clear();
            fp.AvailableOperations = GetAvailableOperations(fp.State);
            PumpStatusChange(fp);
        }

        /// <summary>
        /// Stores the prepaid amount and grade, then starts a worker that simulates the prepaid
        /// fuelling after a delay.
        /// </summary>
        public void FpPrepayAmount(int fpId, string posId, decimal amount, int gradeId, string transactionId, int lineId)
        {
            FuellingPoint fp = forecourt.GetFuellingPointById(fpId);
            fp.PresetAmount = amount;
            fp.AuthorizedGradeId = gradeId;
            fp.State = FuellingPointState.PrepayAmountSet;
            fp.AvailableOperations.Clear();
            fp.AvailableOperations = GetAvailableOperations(fp.State);
            PumpStatusChange(fp);
            // The quantity is worked out inside the worker, before its first sleep. For example,
            // 45.00 on grade 2 at 2.05 gives 45 / 2.05 = 21.9512, rounded to 21.95.
            var t = new Thread(() => CreatePrepayFuelling(fpId, amount, decimal.Round(amount / forecourt.GetGradeById(gradeId).Price, 2))) {IsBackground = true}; t.Start();
        }

        public void FpPrepayCancel(int fpId, string posId, decimal amount, int gradeId)
        {
            FuellingPoint fp = forecourt.GetFuellingPointById(fpId);
            // The prepaid amount and grade are cleared here. Any running prepay thread stops at its
            // state check because the pump is no longer in PrepayAmountSet.
            fp.State = FuellingPointState.IdleLocked;
            fp.PresetAmount = 0;
            fp.AuthorizedGradeId = 0;
            fp.AvailableOperations.Clear();
            fp.AvailableOperations = GetAvailableOperations(fp.State);
            PumpStatusChange(fp);
        }

        /// <summary>
        /// Reserves the point and returns the grade's unit price for the caller's own calculation.
        /// GetAvailableOperations has no case for PrepayReserved, so the point offers no operations
        /// until Unreserve or another command moves it.
        /// </summary>
        public decimal FpPrepayReserve(int fpId, string posId, decimal amount, int gradeId)
        {
            FuellingPoint fp = forecourt.GetFuellingPointById(fpId);
            fp.State = FuellingPointState.PrepayReserved;
            fp.AvailableOperations.Clear();
            fp.AvailableOperations = GetAvailableOperations(fp.State);
            PumpStatusChange(fp);
            return forecourt.GetGradeById(gradeId).Price;
        }

        /// <summary>
        /// The amount is used by CreateFuelling only when AuthorizedGradeId is also non-zero, and
        /// this method does not set a grade. GetRandomPumpId prefers points with a preset, so the
        /// next random fuelling goes to the first such point.
        /// </summary>
        public void FpPresetAmount(int fpId, string posId, decimal amount)
        {
            FuellingPoint fp = forecourt.GetFuellingPointById(fpId);
            fp.State = FuellingPointState.Authorized;
            fp.PresetAmount = amount;
            fp.AvailableOperations.Clear();
            fp.AvailableOperations = GetAvailableOperations(fp.State);
            PumpStatusChange(fp);
        }

        /// <summary>
        /// Follows the same rules as FpPresetAmount, but for a volume preset. An amount preset
        /// still set on the point wins in CreateFuelling.
        /// </summary>
        public void FpPresetVolume(int fpId, string posId, decimal volume)
        {
            FuellingPoint fp = forecourt.GetFuellingPointById(fpId);
            fp.State = FuellingPointState.Authorized;
            fp.PresetVolume = volume;
            fp.AvailableOperations.Clear();
            fp.AvailableOperations = GetAvailableOperations(fp.State);
            PumpStatusChange(fp);
        }

        /// <summary>
        /// No worker is started here. The point leaves Fuelling only through another command or
        /// through a fuelling thread that is still running on it.
        /// </summary>
        public void FpResumeFuelling(int fpId, string posId)
        {
            FuellingPoint fp = forecourt.GetFuellingPointById(fpId);
            fp.State = FuellingPointState.Fuelling;
            fp.AvailableOperations.Clear();
            fp.AvailableOperations = GetAvailableOperations(fp.State);
            PumpStatusChange(fp);
        }

        /// <summary>
        /// Returns the live static object, not a snapshot, so callers see the same state that the
        /// fuelling threads read and change.
        /// </summary>
        public Forecourt_Objects.Forecourt GetForecourt()
        {
           return forecourt;
        }

        /// <summary>
        /// The order matters here. Grades must exist before MockForecourtTree adds to it, and the
        /// tree must exist before the generator thread reads it. The thread is a background thread,
        /// so it does not keep the process alive. A second call starts a second generator loop
        /// alongside the first.
        /// </summary>
        public void Initialize()
        {
            Grades = new List<Grade>();
            forecourt = new Forecourt_Objects.Forecourt();
            MockForecourtTree();

            var t = new Thread(MockFuellings) {IsBackground = true}; t.Start();
        }

        public void PrepayTransfer(int fromFpId, int toFpId)
        {
            FuellingPoint fromFp = forecourt.GetFuellingPointById(fromFpId);
            FuellingPoint toFp = forecourt.GetFuellingPointById(toFpId);
            // The transfer happens only when the source has a positive amount in PrepayAmountSet
            // and the target is IdleLocked with fewer than two stored transactions, the same limit
            // CreateFuelling enforces. Otherwise the call does nothing and reports nothing. For
            // example, 30.00 on point 1 moves to an idle point 5.
            if (fromFp.PresetAmount > 0 && fromFp.State == FuellingPointState.PrepayAmountSet && toFp.State == FuellingPointState.IdleLocked && toFp.Transactions.Count < 2)
            {
                toFp.PresetAmount = fromFp.PresetAmount;
                toFp.State = FuellingPointState.PrepayAmountSet;
                toFp.AuthorizedGradeId = fromFp.AuthorizedGradeId;
                toFp.AvailableOperations.Clear();
                toFp.AvailableOperations = GetAvailableOperations(toFp.State);

                fromFp.PresetAmount = 0;
                fromFp.State = FuellingPointState.IdleLocked;
                fromFp.AvailableOperations.Clear();
                fromFp.AvailableOperations = GetAvailableOperations(fromFp.State);
                fromFp.AuthorizedGradeId = 0;

                // The target's event is raised before the source's. The source's original prepay
                // worker finds IdleLocked after its delay and returns without fuelling.
                PumpStatusChange(toFp);
                PumpStatusChange(fromFp);

                // A new prepay worker starts for the target point, using the moved amount and
                // grade.
                var t = new Thread(() => CreatePrepayFuelling(toFp.Id, toFp.PresetAmount, decimal.Round(toFp.PresetAmount / forecourt.GetGradeById(toFp.AuthorizedGradeId).Price, 2))) { IsBackground = true }; t.Start();
            }
        }

        public void TransactionClear(int fpId, int transSeqId, string posId)
        {
            // The point is looked up again in each use below; the removed transaction's drive-off
            // flag is read first, because it is needed after removal.
            FuellingPointTransaction fpTrans =  forecourt.GetFuellingPointById(fpId).GetTransaction(transSeqId);
            bool driveOff = fpTrans.DriveOff;

            forecourt.GetFuellingPointById(fpId).Transactions.Remove(fpTrans);
            // DriveoffRemove is reported for every cleared transaction, drive-off or not. Removing
            // it also frees one of the two transaction slots that CreateFuelling allows per point.
            TransactionStatusChange(fpTrans, Forecourt_Objects.FuellingPointTransactionOperation.DriveoffRemove);

            if (driveOff)
            {
                FuellingPoint fp = forecourt.GetFuellingPointById(fpId);
                bool driveOffLeft = false;
                // The point's DriveOff flag is cleared only when no drive-off transaction remains.
                // For example, with two drive-offs stored, clearing one keeps the flag set and
                // raises no status event.
                foreach (FuellingPointTransaction t in fp.Transactions)
                {
                    if (t.DriveOff)
                    {
                        driveOffLeft = true;
                    }
                }
                if (!driveOffLeft )
                {
                    fp.DriveOff = false;
                    PumpStatusChange(fp);
                }
            }
        }

        public void TransactionLock(int fpId, int transSeqId, string posId)
        {
            FuellingPointTransaction fpTrans = forecourt.GetFuellingPointById(fpId).GetTransaction(transSeqId);
            // The POS id must be numeric text, because Convert.ToInt32 throws FormatException
            // otherwise and treats null as 0. TransactionStatusChange turns the number back into
            // text.
            fpTrans.LockId = Convert.ToInt32(posId);
            TransactionStatusChange(fpTrans, FuellingPointTransactionOperation.Lock);
        }

        public void TransactionUnlock(int fpId, int transSeqId, string posId)
        {
            FuellingPointTransaction fpTrans = forecourt.GetFuellingPointById(fpId).GetTransaction(transSeqId);
            // The lock is released whatever POS holds it; posId is not compared with LockId.
            fpTrans.LockId = 0;
            TransactionStatusChange(fpTrans, FuellingPointTransactionOperation.Unlock);
        }

        #region MockedFunctionality

        private void MockForecourtTree()
        {
            // Builds grades 1 to 3, since the bound is exclusive. Their ids match the nozzle and
            // grade numbers that MockFuellings picks.
            for (int i = 1; i < 4; i++)
            {
                Grade grade = new Grade(i, "");
                switch (i)
                {
                    case 1:
                        grade.Name = "95 Octane";
                        grade.Price = 2.25m;
                        break;
                    case 2:
                        grade.Name = "98 Octane";
                        grade.Price = 2.05m;
                        break;
                    case 3:
                        grade.Name = "Diesel";
                        grade.Price = 1.95m;
                        break;
                }
                Grades.Add(grade);
            }
            forecourt.Grades = Grades;

            // Builds points 1 to 8: 2 is Stopped, 3 is Error, 5 and 8 are IdleLocked, and 1, 4, 6
            // and 7 start Authorized. Only Authorized and IdleLocked points can take random
            // fuellings.
            for (int i = 1; i < 9; i++)
            {
                FuellingPoint fp = new FuellingPoint(i);
                if (i == 2) //stopped
                    fp.State = FuellingPointState.Stopped;
                else if (i == 5 || i == 8)
                    fp.State = FuellingPointState.IdleLocked;
                else if (i == 3) //errored
                    fp.State = FuellingPointState.Error;
                else
                    fp.State = FuellingPointState.Authorized;

                fp.AvailableOperations.Clear();
                fp.AvailableOperations = GetAvailableOperations(fp.State);

                // Every point shares the one Grades list.
                fp.Grades = Grades;
                forecourt.FuellingPoints.Add(fp);
            }

        }

        /// <summary>
        /// Loops forever on a background thread, making one candidate transaction every 25 to 50
        /// seconds.
        /// </summary>
        private void MockFuellings()
        {
            Random rnd = new Random();
            int nextTransSeqId = 1;

            while (true)
            {
                FuellingPointTransaction fpt = new FuellingPointTransaction();
                // The amount is 20 to 59 whole units plus 0 to 98 hundredths, because both upper
                // bounds are exclusive. That gives a range of 20.00 to 59.98.
                fpt.Amount = rnd.Next(20, 60) + ((decimal)rnd.Next(00, 99) / 100);
                fpt.StartTime = DateTime.Now;
                int gradeNumber = rnd.Next(1, 4);
                int pumpId = GetRandomPumpId(rnd);
                fpt.Grade = forecourt.GetGradeById(gradeNumber);
                fpt.FuellingPointId = pumpId;
                fpt.NozzleId = gradeNumber;
                fpt.TransactionType = TransactionType.Fuelling;
                fpt.Price = forecourt.GetGradeById(gradeNumber).Price;
                fpt.TransSeqId = nextTransSeqId;
                // For example, 40.50 at grade 3 (1.95) gives 20.7692, which rounds to a volume of
                // 20.77.
                fpt.Volume = decimal.Round(fpt.Amount / fpt.Price, 2);
                fpt.StartTime = DateTime.Now;

                // Each transaction gets its own thread, because CreateFuelling can block while it
                // waits for authorization, and the loop must keep going.
                var t = new Thread(() => CreateFuelling(fpt)) { IsBackground = true }; t.Start();

                Thread.Sleep(rnd.Next(25000, 50000));
                // The sequence id rises on every pass, even when CreateFuelling turns the
                // transaction away, so stored ids can have gaps.
                nextTransSeqId++;
            }
        }

        /// <summary>
        /// Depends on the data: a pumpState
        /// </summary>
        private List<FuellingPointOperation> GetAvailableOperations(FuellingPointState state)
        {
            List<FuellingPointOperation> FuellingPointOperations = new List<FuellingPointOperation>();
            switch (state)
            {
                case FuellingPointState.Authorized:
                    FuellingPointOperations.Add(FuellingPointOperation.AuthcancelAmount);
                    FuellingPointOperations.Add(FuellingPointOperation.Emergencystop);
                    FuellingPointOperations.Add(FuellingPointOperation.Close);
                    break;
                case FuellingPointState.IdleLocked:
                    FuellingPointOperations.Add(FuellingPointOperation.Authorize);
                    FuellingPointOperations.Add(FuellingPointOperation.Emergencystop);
                    FuellingPointOperations.Add(FuellingPointOperation.Close);
                    FuellingPointOperations.Add(FuellingPointOperation.PrepayReserveSet);
                    FuellingPointOperations.Add(FuellingPointOperation.PrepayReserveClear);
                    FuellingPointOperations.Add(FuellingPointOperation.Clear);
                    break;
                case FuellingPointState.Error:
                    FuellingPointOperations.Add(FuellingPointOperation.Close);
                    break;
                case FuellingPointState.Idle:
                    FuellingPointOperations.Add(FuellingPointOperation.ClearError);
                    FuellingPointOperations.Add(FuellingPointOperation.Close);
                    break;
                case FuellingPointState.Stopped:
                    FuellingPointOperations.Add(FuellingPointOperation.Open);
                    break;
                case FuellingPointState.PaymentRequested:
                    FuellingPointOperations.Add(FuellingPointOperation.Resume);
                    break;
                case FuellingPointState.Fuelling:
                    FuellingPointOperations.Add(FuellingPointOperation.Emergencystop);
                    break;
                case FuellingPointState.CallingNotAuthorized:
                    FuellingPointOperations.Add(FuellingPointOperation.Authorize);
                    FuellingPointOperations.Add(FuellingPointOperation.Clear);
                    break;
                case FuellingPointState.EmergencyStop:
                    FuellingPointOperations.Add(FuellingPointOperation.EmergencystopRecall);
                    break;
                case FuellingPointState.Calling:
                    FuellingPointOperations.Add(FuellingPointOperation.Close);
                    break;
                case FuellingPointState.PrepayAmountSet:
                    FuellingPointOperations.Add(FuellingPointOperation.PrepayCancel);
                    break;
            }

            return FuellingPointOperations;
        }

        /// <summary>
        /// The first point in list order with a positive amount or volume preset always wins, so a
        /// preset point gets the next fuelling. Otherwise 1 to 8 is drawn, the upper bound being
        /// exclusive, which matches the eight points.
        /// </summary>
        private int GetRandomPumpId(Random random)
        {
            foreach (FuellingPoint fp in forecourt.FuellingPoints)
            {
                if (fp.PresetAmount > 0 || fp.PresetVolume > 0)
                {
                    return fp.Id;
                }
            }
            return random.Next(1, 9);
        }

        /// <summary>
        /// Runs on its own thread per transaction and takes one of two paths, Authorized or
        /// IdleLocked. Other states, or a point already holding two transactions, drop the
        /// transaction silently.
        /// </summary>
        private void CreateFuelling(FuellingPointTransaction fpt)
        {
            FuellingPoint fuellingPoint = forecourt.GetFuellingPointById(fpt.FuellingPointId);

            if (fuellingPoint.Transactions.Count >= 2)
                return;

            if (fuellingPoint.State != FuellingPointState.IdleLocked && fuellingPoint.State != FuellingPointState.Authorized)
                return;

            if (fuellingPoint.State == FuellingPointState.Authorized)
            {
                // When a grade is authorized, an amount preset takes priority over a volume
                // preset. For example, a volume preset of 10 on grade 3 at 1.95 gives an amount of
                // 19.50. Without a grade, the random transaction values are kept.
                if (fuellingPoint.PresetAmount > 0 && fuellingPoint.AuthorizedGradeId != 0)
                {
                    fpt.Grade = forecourt.GetGradeById(fuellingPoint.AuthorizedGradeId);
                    fpt.NozzleId = fuellingPoint.AuthorizedGradeId;
                    fpt.Amount = fuellingPoint.PresetAmount;
                    fpt.Price = fpt.Grade.Price;
                    fpt.Volume = decimal.Round(fpt.Amount / fpt.Price, 2);
                    fpt.TransactionType = TransactionType.PresetAmount;
                }
                else if (fuellingPoint.PresetVolume > 0 && fuellingPoint.AuthorizedGradeId != 0)
                {
                    fpt.Grade = forecourt.GetGradeById(fuellingPoint.AuthorizedGradeId);
                    fpt.NozzleId = fuellingPoint.AuthorizedGradeId;
                    fpt.Volume = fuellingPoint.PresetVolume;
                    fpt.Price = fpt.Grade.Price;
                    fpt.Amount = decimal.Round(fpt.Volume * fpt.Price, 2);
                    fpt.TransactionType = TransactionType.PresetVolume;
                }
                
                fuellingPoint.State = FuellingPointState.Fuelling;
                fuellingPoint.AvailableOperations.Clear();
                fuellingPoint.AvailableOperations = GetAvailableOperations(fuellingPoint.State);
                PumpStatusChange(fuellingPoint);

                // The cast applies to the volume before the multiplication. For example, 20.77
                // becomes 20, and 20 × 400 gives 8000 ms of fuelling.
                Thread.Sleep((int)fpt.Volume * 400);

                // Presets are cleared so that GetRandomPumpId stops choosing this point.
                fuellingPoint.PresetVolume = 0;
                fuellingPoint.PresetAmount = 0;

                // EmergencyStop or Stopped set during the sleep is kept; any other state,
                // PaymentRequested included, returns to IdleLocked.
                if (fuellingPoint.State != FuellingPointState.EmergencyStop && fuellingPoint.State != FuellingPointState.Stopped)
                    fuellingPoint.State = FuellingPointState.IdleLocked;
                fuellingPoint.AvailableOperations.Clear();
                fuellingPoint.AvailableOperations = GetAvailableOperations(fuellingPoint.State);
                // The transaction is stored and reported even if the point was emergency-stopped
                // during fuelling.
                fuellingPoint.Transactions.Add(fpt);

                PumpStatusChange(fuellingPoint);
                NewTransaction(fpt);
            }
            else if (fuellingPoint.State == FuellingPointState.IdleLocked)
            {
                fuellingPoint.State = FuellingPointState.CallingNotAuthorized;
                fuellingPoint.AvailableOperations.Clear();
                fuellingPoint.AvailableOperations = GetAvailableOperations(fuellingPoint.State);
                PumpStatusChange(fuellingPoint);
                // Only another call setting CallingAuthorized, through FpAuthorize or
                // AuthorizeAllCallingFP, ends this wait. Until then the thread stays here.
                while (fuellingPoint.State != FuellingPointState.CallingAuthorized)
                {
                    Thread.Sleep(2500);
                }

                fuellingPoint.State = FuellingPointState.Fuelling;
                fuellingPoint.AvailableOperations.Clear();
                fuellingPoint.AvailableOperations = GetAvailableOperations(fuellingPoint.State);
                PumpStatusChange(fuellingPoint);

                Thread.Sleep((int)fpt.Volume * 400);

                if (fuellingPoint.State != FuellingPointState.EmergencyStop && fuellingPoint.State != FuellingPointState.Stopped)
                    fuellingPoint.State = FuellingPointState.IdleLocked;
                fuellingPoint.AvailableOperations.Clear();
                fuellingPoint.AvailableOperations = GetAvailableOperations(fuellingPoint.State);

                fuellingPoint.Transactions.Add(fpt);

                PumpStatusChange(fuellingPoint);
                NewTransaction(fpt);
            }
           
        }

        /// <summary>
        /// Simulates a prepaid fuelling. It waits 15 to 20 s, then spends 1.75 s in
        /// CallingAuthorized and qty × 400 ms in Fuelling. Unlike CreateFuelling, it stores no
        /// transaction and raises no NewTransaction.
        /// </summary>
        private void CreatePrepayFuelling(int fpId, decimal amount, decimal qty)
        {
            Thread.Sleep(new Random().Next(15000, 20000));
            FuellingPoint fuellingPoint = forecourt.GetFuellingPointById(fpId);

            // A cancel, unreserve or transfer during the delay leaves a state other than
            // PrepayAmountSet, and this worker then ends without effect.
            if (fuellingPoint.State != FuellingPointState.PrepayAmountSet)
                return;

            fuellingPoint.State = FuellingPointState.CallingAuthorized;
            fuellingPoint.AvailableOperations.Clear();
            fuellingPoint.AvailableOperations = GetAvailableOperations(fuellingPoint.State);
            PumpStatusChange(fuellingPoint);

            Thread.Sleep(1750);

            fuellingPoint.State = FuellingPointState.Fuelling;
            fuellingPoint.AvailableOperations.Clear();
            fuellingPoint.AvailableOperations = GetAvailableOperations(fuellingPoint.State);
            PumpStatusChange(fuellingPoint);

            // For example, a qty of 21.95 is cast to 21, giving 8400 ms.
            Thread.Sleep((int) qty * 400);

            if (fuellingPoint.State != FuellingPointState.EmergencyStop && fuellingPoint.State != FuellingPointState.Stopped)
                fuellingPoint.State = FuellingPointState.IdleLocked;
            fuellingPoint.AvailableOperations.Clear();
            fuellingPoint.AvailableOperations = GetAvailableOperations(fuellingPoint.State);
            // PresetAmount is cleared when the fuelling ends or by FpPrepayCancel. Until then GetRandomPumpId
            // keeps choosing this pump for random fuellings, and CreateFuelling turns those away
            // because the pump is not IdleLocked or Authorized.
            fuellingPoint.PresetAmount = 0;
            PumpStatusChange(fuellingPoint);

        }

        #endregion

        #region EventHandlerMethods
        /// <summary>
        /// Copies the point's fields into the event args and raises the event synchronously on the
        /// calling thread. During simulated fuellings, that thread is a background worker.
        /// </summary>
        private void PumpStatusChange(FuellingPoint fp)
        {
            PumpStatusChangeEventArgs fpStatus = new PumpStatusChangeEventArgs
            {
                PumpId = fp.Id,
                State = fp.State,
                PresetAmount = fp.PresetAmount,
                PresetVolume = fp.PresetVolume,
                DriveOff = fp.DriveOff,
                AvailableOperations = fp.AvailableOperations
            };
            OnPumpStatusChange(this, fpStatus);
        }

        /// <summary>
        /// PosId comes from LockId as text, so it reads "0" after an unlock.
        /// </summary>
        private void TransactionStatusChange(FuellingPointTransaction fpt, FuellingPointTransactionOperation operation)
        {
            TransactionStatusChangeEventArgs fptStatus = new TransactionStatusChangeEventArgs
            {
                PumpId = fpt.FuellingPointId,
                TransSeqId = fpt.TransSeqId,
                PosId = fpt.LockId.ToString(),
                Operation = operation
            };
            OnTransactionChange(this, fptStatus);
        }

        /// <summary>
        /// Passes the same transaction object that was just stored in the point's Transactions.
        /// </summary>
        private void NewTransaction(FuellingPointTransaction fpt)
        {
            NewTransactionEventArgs newTrans = new NewTransactionEventArgs
            {
                FpTransaction = fpt
            };
            OnNewTransaction(this, newTrans);
        }

        #endregion

        #endregion
    }   // End WelleRo class
}
