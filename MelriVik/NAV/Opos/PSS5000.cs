/*
 * Adapts a fuel-station forecourt controller, reached through PSS_Forecourt_Lib, to the IForecourt
 * interface. It keeps a local Forecourt_Objects.Forecourt model in step with the controller's
 * callbacks and raises pump, transaction and new-transaction events from that model. Initialize
 * must run first: it rebuilds the model, connects and logs on, and starts a background drive-off
 * scan. The first fuelling-point configuration callback fills grades and pumps, and later status
 * and transaction callbacks update them in place. POS commands go straight to the controller's
 * fuelling points by id, and prepay and preset commands attach a JSON ReturnData blob that comes
 * back on the pump's info and on finished transactions.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using System.Threading;
using System.Linq;
using System.Text;
using NLog;
using NLog.Config;
using MelriVik.NAV.Opos.Forecourt_Objects;
using PSS_Forecourt_Lib;

namespace MelriVik.NAV.Opos
{
    public partial class PSS5000 : Device, IForecourt
    {
        /// <summary>
        /// Named "hwst" logger; the command wrappers log failures here and then rethrow them
        /// unchanged, so callers still see the controller's exception.
        /// </summary>
        private readonly Logger _logger;
        /// <summary>
        /// Controller connection. fcConfig is this same object seen through IFCConfig and is
        /// assigned only in Connect, so every member that uses fcConfig needs Connect to have run.
        /// </summary>
        private PSS_Forecourt_Lib.Forecourt fc;
        private IFCConfig fcConfig;
        /// <summary>
        /// Local model that every event reports from; Initialize replaces it and
        /// fc_FuellingPointCfgChanged fills it.
        /// </summary>
        private Forecourt_Objects.Forecourt forecourt;
        /// <summary>
        /// pumpFirstLoad makes fc_FuellingPointCfgChanged build the model only once per Initialize.
        /// </summary>
        private bool pumpFirstLoad, forecourtFirstLoad;
        private bool transferMode;
        /// <summary>
        /// Guards forecourt.FuellingPoints and each pump's Transactions list. It is held when
        /// entries are added or removed, and when CheckDriveOff and GetForecourt copy those lists.
        /// </summary>
        private readonly object driveOffLock = new object();
        /// <summary>
        /// Needs an NLog configuration to be loaded before construction; without one it throws
        /// rather than run with no logging. The logDir variable is set on that configuration only
        /// after the logger has been obtained.
        /// </summary>
        public PSS5000() : base()
        {
            fc = new PSS_Forecourt_Lib.Forecourt();
            DeviceType = DeviceTypes.FiscalPrinter.ToString();
            if (LogManager.Configuration == null)
            {
                throw new System.Exception("Logging configuration is missing. Unable to continue.");
            }
            _logger = LogManager.GetLogger("hwst");
            if (_logger == null)
            {
                throw new System.Exception("Failed to create logger. Unable to continue.");
            }

            // Point to log files
            LogManager.Configuration.Variables["logDir"] = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\MelriVik\LS Hardware Station\hwstlog";
        }

        /// <summary>
        /// Host name that Initialize passes to Connect.
        /// </summary>
        public string IPAddress { get; set; }
        public int Port { get; set; }
        /// <summary>
        /// Must parse as a byte from 0 to 255. It becomes the controller PosId and the APPL_ID in
        /// the logon string, and it is compared with a transaction's AuthId to decide which station
        /// clears it.
        /// </summary>
        public string HardwareStationId { get; set; }
        /// <summary>
        /// These events are also raised from the drive-off thread started in Initialize, not only
        /// in answer to POS calls.
        /// </summary>
        public event EventHandler<NewTransactionEventArgs> OnNewTransaction;
        public event EventHandler<PumpStatusChangeEventArgs> OnPumpStatusChange;
        public event EventHandler<TransactionStatusChangeEventArgs> OnTransactionChange;
        public bool DeviceEnabled { get; }

        public int BinaryConversion { get; set; }
        public int ClaimTimeout { get; set; }
        public int State { get; }
        public int CapPowerReporting { get; }
        public int PowerNotify { get; }
        public int PowerState { get; }
        /// <summary>
        /// Authorizes each controller pump whose local model state is Calling. That state is set by
        /// UpdateFuellingPoint, so this depends on the model having been filled by the
        /// configuration callback.
        /// </summary>
        public void AuthorizeAllCallingFP()
        {
            foreach (PSS_Forecourt_Lib.FuellingPoint pssFp in fcConfig.FuellingPoints)
            {
                if (forecourt.GetFuellingPointById(pssFp.Id).State == FuellingPointState.Calling)
                {
                    pssFp.Authorize();
                }
            }
        }

        public bool CheckHealth(int level, out string result)
        {
            throw new System.NotImplementedException();
        }

        public bool ClaimDevice()
        {
            throw new System.NotImplementedException();
        }

        /// <summary>
        /// Disconnects only; the drive-off thread keeps running and the local model is kept.
        /// </summary>
        public bool CloseDevice()
        {
            fc.Disconnect();
            return true;
        }

        /// <summary>
        /// The order matters. The model and first-load flags are reset before connecting, so
        /// configuration callbacks after logon build a fresh model. The drive-off thread starts
        /// last, once the model exists. Each call starts another background thread.
        /// </summary>
        public void Initialize()
        {
            forecourt = new Forecourt_Objects.Forecourt();
            forecourtFirstLoad = true;
            pumpFirstLoad = true;

            transferMode = false;
            Connect(IPAddress, Port);
            Thread checkDriveoff = new Thread(CheckDriveOff)
            {
                IsBackground = true
            };
            checkDriveoff.Start();
        }

        public void Connect(string hostName, int port)
        {
            // Event handlers are attached before the controller is initialized and logged on.
            AddEventHandlers();
            Thread.Sleep(500);
            // Convert.ToByte throws if HardwareStationId is not a number from 0 to 255, and it
            // does so before any connection attempt.
            fc.PosId = Convert.ToByte(HardwareStationId);
            fc.HostName = hostName;
            fc.Initialize();
            // The logon string embeds HardwareStationId as APPL_ID; its other options are passed
            // through as written.
            fc.FcLogon("POS," + $"APPL_ID={HardwareStationId}" + ",UNSO_FPSTA_3,UNSO_TGSTA_1,UNSO_TRBUFSTA_3,UNSO_FPSTA_3:MFDR=02");
            fcConfig = (IFCConfig)fc;

            // enables extended transactions
            fcConfig.ExtendedTransactionSize = true;

            // adds Return Data 1, 2
            fc.AddTransactionParameter(PSS_Forecourt_Lib.TransactionParameterIds.TPI_TRANS_RETURN_DATA_1);
            // Return data 1 is read back by PSS5000TransToLSTrans as the transaction's link-back
            // blob.
            fc.AddTransactionParameter(PSS_Forecourt_Lib.TransactionParameterIds.TPI_TRANS_RETURN_DATA_2);
            fc.AddTransactionParameter(PSS_Forecourt_Lib.TransactionParameterIds.TPI_SECURITY_TELEGRAM_TYPE_PSS_E);
            fc.AddTransactionParameter(PSS_Forecourt_Lib.TransactionParameterIds.TPI_SECURITY_TELEGRAM_TYPE_PSS);
            fc.AddTransactionParameter(PSS_Forecourt_Lib.TransactionParameterIds.TPI_PUMP_PRESET_E);
            fc.AddTransactionParameter(PSS_Forecourt_Lib.TransactionParameterIds.TPI_CURRENCY_CODE);
            fc.AddTankGaugeDataItem(TankDataIds.TGDID_TANK_PROD_MASS);
            fc.AddTankGaugeDataItem(TankDataIds.TGDID_TANK_PROD_DENSITY);
            fc.AddTankGaugeDataItem(TankDataIds.TGDID_TANK_PROD_TC_DENSITY);
            fc.AddDeliveryDataItem(TgDeliveryDataItemIds.TGDDI_START_PROD_DENSITY);
            fc.AddDeliveryDataItem(TgDeliveryDataItemIds.TGDDI_STOP_PROD_DENSITY);
            fc.AddDeliveryDataItem(TgDeliveryDataItemIds.TGDDI_START_PROD_MASS);
            fc.AddDeliveryDataItem(TgDeliveryDataItemIds.TGDDI_STOP_PROD_MASS);
            fc.AddDeliveryDataItem(TgDeliveryDataItemIds.TGDDI_ADJUSTED_VOL);
            fc.AddDeliveryDataItem(TgDeliveryDataItemIds.TGDDI_SALE_VOL_DURING_DELIVERY);

            // Price, volume and volume-total decimal positions are all fixed at 3, and
            // PSS5000TransToLSTrans rounds derived prepay volumes to three places as well.
            fcConfig.FpPriceDecPointPos = 3;
            fcConfig.FpVolumeDecPointPos = 3;
            fcConfig.FpVolumeTotalDecPointPos = 3;
        }

        public bool DisableDevice()
        {
            throw new System.NotImplementedException();
        }

        public void Dispose()
        {

        }

        public void EmergencyStop()
        {
            // Acts on the controller as a whole, unlike FpEmergencyStop, which targets one pump by
            // id.
            fc.EmergencyStopFp();
        }

        public void EmergencyStopRecall()
        {
            fc.CancelEmergencyStopFp();
        }

        public bool EnableDevice()
        {
            throw new System.NotImplementedException();
        }

        public void FpAuthorize(int fpId, string posId)
        {
            // fpId indexes the controller's FuellingPoints collection directly; posId is not
            // passed to the controller.
            fcConfig.FuellingPoints[fpId].Authorize();
        }

        public void FpAuthorizeCancel(int fpId, string posId)
        {
            try
            {
                fcConfig.FuellingPoints[fpId].CancelAuthorize();
            }
            catch (Exception e)
            {
                _logger.Error(e);
                throw;
            }
        }

        public void FpClearError(int fpId)
        {
            // Clears the error message object that FpReadError reads its description from.
            fcConfig.FuellingPoints[fpId].GetErrorMsg().Clear();
        }

        public void FpClose(int fpId)
        {
            fcConfig.FuellingPoints[fpId].Close();
        }

        public void FpEmergencyStop(int fpId)
        {
            try
            {
                fcConfig.FuellingPoints[fpId].EmergencyStop();
            }
            catch (Exception e)
            {
                _logger.Error(e);
                throw;
            }
        }

        public void FpEmergencyStopRecall(int fpId)
        {
            try
            {
                fcConfig.FuellingPoints[fpId].CancelEmergencyStop();
            }
            catch (Exception e)
            {
                _logger.Error(e);
                throw;

            }
        }

        public void FpOpen(int fpId)
        {
            fcConfig.FuellingPoints[fpId].Open(0);
        }

        public void FpPauseFuelling(int fpId, string posId)
        {
            throw new System.NotImplementedException();
        }

        /// <summary>
        /// Authorizes with a ReturnData JSON blob that carries the sale transaction id, line id,
        /// amount and grade; no limit is set on the parameters here. UpdateFuellingPoint decodes
        /// this blob from the pump's info while the pump is PreAuthorized or PrepayBlockAuthorized.
        /// </summary>
        public void FpPrepayAmount(int fpId, string posId, decimal amount, int gradeId, string transactionId, int lineId)
        {
            ExtAuthFpParms extendedParms = new ExtAuthFpParms();
            string s = JsonConvert.SerializeObject(new ReturnData(transactionId, lineId, amount, 0, gradeId));
            // The JSON is copied one character per byte. Convert.ToByte(char) throws
            // OverflowException for any character above 255, so the transaction id must stay
            // within that range. The variable is typed Array because set_TransReturnData takes it
            // by ref.
            Array writeasString = new byte[s.Length];
            for (int i = 0; i < s.Length; i++)
            {
                writeasString.SetValue(Convert.ToByte(s[i]), i);
            }
            extendedParms.set_TransReturnData(ref writeasString);

            fcConfig.FuellingPoints[fpId].ExtAuthorize(extendedParms);
        }

        public void FpPrepayCancel(int fpId, string posId, decimal amount, int gradeId)
        {
            fcConfig.FuellingPoints[fpId].CancelAuthorize();
        }

        public decimal FpPrepayReserve(int fpId, string posId, decimal amount, int gradeId)
        {
            // The amount is narrowed to float for the controller, then the grade's current unit
            // price is read back; gradeId indexes GradePrices directly.
            fcConfig.FuellingPoints[fpId].PreparePrepaidTrans((byte)gradeId, (float)amount);
            return (decimal)fcConfig.FuellingPoints[fpId].GetInfo().GradePrices[gradeId].Price;
        }

        public void FpPresetAmount(int fpId, string posId, decimal amount)
        {
            try
            {
                // Money preset: Limit and LimitType set the cap on the controller. The blob
                // records the same amount with an empty transaction id and zero line and grade, so
                // UpdateFuellingPoint can report it as the preset.
                ExtAuthFpParms extendedParms = new ExtAuthFpParms();
                extendedParms.Limit = (float)amount;
                extendedParms.LimitType = StartLimitTypes.STLMT_MONEY_PRESET;
                string s = JsonConvert.SerializeObject(new ReturnData("", 0, amount, 0, 0));
                Array writeasString = new byte[s.Length];
                for (int i = 0; i < s.Length; i++)
                {
                    writeasString.SetValue(Convert.ToByte(s[i]), i);
                }
                extendedParms.set_TransReturnData(ref writeasString);
                fcConfig.FuellingPoints[fpId].ExtAuthorize(extendedParms);
            }
            catch (Exception e)
            {
                _logger.Error(e);
                throw;

            }
        }

        public void FpPresetVolume(int fpId, string posId, decimal volume)
        {
            try
            {
                // Same flow as FpPresetAmount, with a volume limit type and the volume carried in
                // the blob instead of the amount.
                ExtAuthFpParms extendedParms = new ExtAuthFpParms();
                extendedParms.Limit = (float)volume;
                extendedParms.LimitType = StartLimitTypes.STLMT_VOLUME_PRESET;
                string s = JsonConvert.SerializeObject(new ReturnData("", 0, 0, volume, 0));
                Array writeasString = new byte[s.Length];
                for (int i = 0; i < s.Length; i++)
                {
                    writeasString.SetValue(Convert.ToByte(s[i]), i);
                }
                extendedParms.set_TransReturnData(ref writeasString);
                fcConfig.FuellingPoints[fpId].ExtAuthorize(extendedParms);
            }
            catch (Exception e)
            {
                _logger.Error(e);
                throw;

            }
        }

        public string FpReadError(int fpId)
        {
            return fcConfig.FuellingPoints[fpId].GetErrorMsg().ErrorDescription;
        }

        public void FpResumeFuelling(int fpId, string posId)
        {
            throw new System.NotImplementedException();
        }

        /// <summary>
        /// Returns a deep copy made by a JSON round-trip under driveOffLock. Callers get a snapshot
        /// they can read or change without touching the live model or racing the drive-off thread.
        /// </summary>
        public Forecourt_Objects.Forecourt GetForecourt()
        {
            lock (driveOffLock)
            {
                return JsonConvert.DeserializeObject<Forecourt_Objects.Forecourt>(JsonConvert.SerializeObject(forecourt));
            }
        }

        public bool OpenDevice()
        {
            throw new System.NotImplementedException();
        }

        public void PrepayTransfer(int fromFpId, int toFpId)
        {
            throw new System.NotImplementedException();

        }

        public bool ReleaseDevice()
        {
            throw new System.NotImplementedException();

        }

        public void TransactionClear(int fpId, int transSeqId, string posId)
        {
            try
            {
                // posId is parsed as a decimal number and narrowed to byte as the clearing POS id;
                // transSeqId indexes the controller's TransCollection.
                int i = Convert.ToInt32(posId);
                fcConfig.FuellingPoints[fpId].TransCollection[transSeqId].Clear((byte)i);
            }
            catch (Exception e)
            {
                _logger.Error(e);
                throw;

            }
        }

        public void TransactionLock(int fpId, int transSeqId, string posId)
        {
            try
            {
                // Same id handling as TransactionClear. A successful lock shows up later as a Lock
                // event through fc_FuellingPointTransactionChanged.
                int i = Convert.ToInt32(posId);
                fcConfig.FuellingPoints[fpId].TransCollection[transSeqId].@lock((byte)i);
            }
            catch (Exception e)
            {
                _logger.Error(e);
                throw;

            }
        }

        public void TransactionUnlock(int fpId, int transSeqId, string posId)
        {
            // This parse runs before the try, so a non-numeric posId throws without being logged.
            int i = Convert.ToInt32(posId);
            try
            {
                Forecourt_Objects.FuellingPointTransaction transaction = forecourt.GetFuellingPointTransactionById(fpId, transSeqId);
                // The unlock uses the LockId stored on the local transaction, which
                // fc_FuellingPointTransactionChanged keeps in step with the controller, rather
                // than the posId argument.
                fcConfig.FuellingPoints[fpId].TransCollection[transSeqId].unlock((byte)transaction.LockId);
            }
            catch (Exception e)
            {
                _logger.Error(e);
                throw;

            }
        }

        public void Unreserve(int fpId)
        {
            try
            {
                // Same controller call as FpAuthorizeCancel.
                fcConfig.FuellingPoints[fpId].CancelAuthorize();
            }
            catch (Exception e)
            {
                _logger.Error(e);
                throw;

            }
        }

        /// <summary>
        /// Runs forever on the background thread started by Initialize, scanning every five
        /// seconds. It walks copies, taken under a lock, of the lists the controller callbacks modify.
        /// </summary>
        private void CheckDriveOff()
        {
            while (true)
            {
                List<Forecourt_Objects.FuellingPoint> fuellingPoints;
                lock (driveOffLock)
                {
                    fuellingPoints = forecourt.FuellingPoints.ToList();
                }
                foreach (Forecourt_Objects.FuellingPoint fuellingPoint in fuellingPoints)
                {
                    List<Forecourt_Objects.FuellingPointTransaction> transactions;
                    lock (driveOffLock)
                    {
                        transactions = fuellingPoint.Transactions.ToList();
                    }
                    foreach (Forecourt_Objects.FuellingPointTransaction transaction in transactions)
                    {
                        // A transaction still in the model 10 minutes after its controller EndTime
                        // is flagged once. For example, one ending at 12:00:00 is flagged on the
                        // first scan at or after 12:10:00, and the DriveOff check stops repeat
                        // events. The pump flag set next to it is cleared only when
                        // fc_FuellingPointTransactionChanged deletes the last flagged transaction
                        // on that pump.
                        if ((DateTime.Now - transaction.EndTime).TotalMinutes >= 10 && !transaction.DriveOff)
                        {
                            transaction.DriveOff = true;
                            fuellingPoint.DriveOff = true;
                            // The transaction event is raised first, then the pump event, which
                            // carries the new DriveOff flag.
                            TransactionStatusChange(transaction, FuellingPointTransactionOperation.DriveOff);
                            PumpStatusChange(fuellingPoint);
                        }
                    }
                }
                Thread.Sleep(5000);

            }
        }

        /// <summary>
        /// This and the other empty-bodied callbacks accept the controller's notification and do
        /// nothing with it.
        /// </summary>
        private void fc_debug(string debugstr)
        {

        }

        private void fc_TcpIpDiagnosticInfo(string Str)
        {

        }

        private void fc_MessageRejected(byte MsgCode, byte MsgSubcode, byte RejectCode, byte RejectInfo)
        {

        }

        private void fc_ConnectionLost(int APC)
        {

        }

        private void fc_WashPointStatusChanged(WashPoint Wp, WpStatus WpStatus)
        {

        }

        private void fc_WashPointCfgChanged()
        {

        }

        private void fc_UnsupFuellingPointTransactionChanged(PSS_Forecourt_Lib.FuellingPoint Fp, FuellingPointTransactionCollection TransCollection)
        {

        }

        private void fc_UnsolMessageReceived(ref Array Message)
        {

        }

        private void fc_UnsolAPCLoggedOn(int APC)
        {

        }

        private void fc_TermValidationStatusChanged(Terminal Terminal, TermValidationStatus TermValidationStatus)
        {

        }

        private void fc_TerminalStatusChanged(Terminal Terminal, TermMainStates MainState, byte SubState, byte ErrorState)
        {

        }

        private void fc_TerminalCfgChanged()
        {

        }

        private void fc_TankGaugeStatusChanged(TankGauge Tg, TgMainStates MainState, byte Status, int AlarmStatus)
        {

        }

        private void fc_TankGaugeCfgChanged()
        {

        }

        private void fc_SiteDeliveryStatusChanged(byte StatusFlags, byte DeliveryReportSeqNo, TankGaugeCollection TankGauges)
        {

        }

        private void fc_PricePoleStatusChanged(PricePole Pp, PpMainStates MainState, byte SubState)
        {

        }

        private void fc_PricePoleCfgChanged()
        {

        }

        /// <summary>
        /// Reconciles one pump's local transaction list with the controller's full collection in
        /// three passes. First it adds or updates each reported transaction, then it collects local
        /// ones no longer reported, then it raises Delete events and removes them.
        /// </summary>
        private void fc_FuellingPointTransactionChanged(PSS_Forecourt_Lib.FuellingPoint Fp, FuellingPointTransactionCollection TransCollection)
        {
            //Add new transaction
            foreach (PSS_Forecourt_Lib.FuellingPointTransaction pssFpt in TransCollection)
            {
                // Looks up the transaction by pump id and sequence number; null means the
                // controller reports a transaction the model has not seen yet.
                Forecourt_Objects.FuellingPointTransaction fpTransaction = forecourt.GetFuellingPointTransactionById(Fp.Id, pssFpt.TransSeqNo);
                if (fpTransaction == null)
                {
                    // Empty transactions and fully used prepays are cleared by the authorizing POS instead of being reported
                    if (pssFpt.Money_e == 0 || (pssFpt.MoneyDue_e == 0 && pssFpt.StartLimit_e > 0 && pssFpt.ServiceModeId.ToString().StartsWith("2")))
                    {
                        // A zero-money transaction, or a prepay with StartLimit_e 20, MoneyDue_e 0
                        // and a mode starting "2", is never added. Only the station whose id
                        // equals AuthId locks it and then clears it, in that order, using its own
                        // id; other stations just skip it.
                        if (pssFpt.AuthId == Convert.ToByte(HardwareStationId))
                        {
                            TransactionLock(Fp.Id, pssFpt.TransSeqNo, HardwareStationId);
                            TransactionClear(Fp.Id, pssFpt.TransSeqNo, HardwareStationId);
                        }
                        continue;
                    }
                    // The new transaction is converted and added under the lock before
                    // NewTransaction runs, so the model already holds it when handlers react.
                    Forecourt_Objects.FuellingPointTransaction transaction = PSS5000TransToLSTrans(pssFpt);
                    lock (driveOffLock)
                    {
                        forecourt.GetFuellingPointById(Fp.Id).Transactions.Add(transaction);
                    }
                    NewTransaction(transaction);
                }
                else
                {
                    // For a known transaction, only a change of lock id is reported. Lock id 0
                    // raises Unlock and any other id raises Lock, and the new id travels as the
                    // event's PosId.
                    if (fpTransaction.LockId != pssFpt.TransLockId)
                    {
                        fpTransaction.LockId = pssFpt.TransLockId;
                        if (pssFpt.TransLockId == 0)
                        {
                            TransactionStatusChange(fpTransaction, FuellingPointTransactionOperation.Unlock);
                        }
                        else
                        {
                            TransactionStatusChange(fpTransaction, FuellingPointTransactionOperation.Lock);
                        }
                    }
                }
            }
            // Deletions are collected first and removed only after the event loop, because
            // removing from a list inside a foreach over it would break the enumeration.
            List<int> TransToDelete = new List<int>();
            foreach (Forecourt_Objects.FuellingPointTransaction lsFpt in forecourt.GetFuellingPointById(Fp.Id).Transactions)
            {
                if (GetPSS5000TransById(TransCollection, lsFpt.TransSeqId) == null)
                {
                    TransToDelete.Add(lsFpt.TransSeqId);
                }
            }
            foreach (Forecourt_Objects.FuellingPointTransaction fuellingPointTransaction in forecourt.GetFuellingPointById(Fp.Id).Transactions)
            {
                if (TransToDelete.Contains(fuellingPointTransaction.TransSeqId))
                {
                    TransactionStatusChange(fuellingPointTransaction, FuellingPointTransactionOperation.Delete);
                    // When a flagged drive-off is deleted, the pump's DriveOff flag is cleared and
                    // reported only if no other transaction on that pump is still flagged. For
                    // example, with sequences 3 and 5 flagged and 5 still reported, deleting 3
                    // leaves the pump flagged.
                    if (fuellingPointTransaction.DriveOff == true)
                    {
                        Forecourt_Objects.FuellingPoint pump = forecourt.GetFuellingPointById(fuellingPointTransaction.FuellingPointId);
                        bool isDriveOff = false;
                        foreach (Forecourt_Objects.FuellingPointTransaction transaction in pump.Transactions)
                        {
                            if (transaction.DriveOff && transaction.TransSeqId != fuellingPointTransaction.TransSeqId)
                                isDriveOff = true;
                        }
                        if (isDriveOff == false)
                        {
                            pump.DriveOff = false;
                            PumpStatusChange(pump);
                        }
                    }
                }
            }
            lock (driveOffLock)
            {
                // Removal happens under the lock and after all Delete events, so handlers still
                // see the deleted transactions in the model.
                forecourt.GetFuellingPointById(Fp.Id).Transactions.RemoveAll(t => TransToDelete.Contains(t.TransSeqId));
            }
        }

        private void fc_FuellingPointStatusChanged(PSS_Forecourt_Lib.FuellingPoint Fp, byte ActSmId, FpMainStates MainState, byte SubState, byte LockId)
        {
            // Updates the existing local pump object in place, then reports it, so the event
            // carries the freshly computed state and operations.
            Forecourt_Objects.FuellingPoint fp = forecourt.GetFuellingPointById(Fp.Id);
            UpdateFuellingPoint(ref fp, Fp, MainState, SubState, ActSmId, LockId);
            PumpStatusChange(forecourt.GetFuellingPointById(Fp.Id));
        }

        private void fc_FuellingPointCfgChanged()
        {
            // Only the first configuration callback after Initialize builds the model; later ones
            // are ignored, so controller configuration changes are not picked up until Initialize
            // runs again. Grades load before pumps because each pump's grade options are resolved
            // through forecourt.GetGradeById.
            if (pumpFirstLoad)
            {
                foreach (PSS_Forecourt_Lib.Grade pssGrade in fcConfig.Grades)
                {
                    forecourt.Grades.Add(PSS5000GradeToLSGrade(pssGrade));
                }
                foreach (PSS_Forecourt_Lib.FuellingPoint pssFp in fcConfig.FuellingPoints)
                {
                    Forecourt_Objects.FuellingPoint fp = PSS5000FuellingPointToLSFuellingPoint(pssFp);
                    foreach (FpGradeOption fpGradeOption in pssFp.GetInstallData().GradeOptions)
                    {
                        Forecourt_Objects.Grade grade = forecourt.GetGradeById(fpGradeOption.GradeId);
                        grade.Name = forecourt.GetGradeById(fpGradeOption.GradeId).Name;
                        // The price comes from this pump's own GradePrices, indexed by grade id.
                        grade.Price = (decimal)pssFp.GetInfo().GradePrices[fpGradeOption.GradeId].Price;
                        fp.Grades.Add(grade);
                    }
                    lock (driveOffLock)
                    {
                        // Each pump is added under the lock, because the drive-off thread may be
                        // copying the list at the same time.
                        forecourt.FuellingPoints.Add(fp);
                    }
                }

                pumpFirstLoad = false;
            }
        }

        private void fc_FcOperationModeChanged(byte FcOperationModeNo, ITimeStamp TimeStamp)
        {

        }

        private void fc_FcStatusChanged(FcStatus FcStatus)
        {

        }

        private void PumpStatusChange(Forecourt_Objects.FuellingPoint fp)
        {
            // Copies the pump's current fields into the event arguments.
            PumpStatusChangeEventArgs args = new PumpStatusChangeEventArgs()
            {
                PumpId = fp.Id,
                State = fp.State,
                PresetAmount = fp.PresetAmount,
                PresetVolume = fp.PresetVolume,
                DriveOff = fp.DriveOff,
                AvailableOperations = fp.AvailableOperations
            };

            // The event is invoked directly, so a subscriber must be attached before the first
            // status callback or drive-off scan.
            OnPumpStatusChange(this, args);
        }

        private void TransactionStatusChange(Forecourt_Objects.FuellingPointTransaction fpt, Forecourt_Objects.FuellingPointTransactionOperation operation)
        {
            // PosId is the transaction's lock id as text; for example, lock id 12 becomes "12".
            TransactionStatusChangeEventArgs args = new TransactionStatusChangeEventArgs()
            {
                PumpId = fpt.FuellingPointId,
                TransSeqId = fpt.TransSeqId,
                PosId = fpt.LockId.ToString(),
                Operation = operation
            };

            OnTransactionChange(this, args);
        }

        private void NewTransaction(Forecourt_Objects.FuellingPointTransaction fpt)
        {
            NewTransactionEventArgs args = new NewTransactionEventArgs()
            {
                FpTransaction = fpt
            };

            // Invoked directly, like the other events, so a subscriber must already be attached.
            OnNewTransaction(this, args);
        }

        private Forecourt_Objects.FuellingPointTransaction PSS5000TransToLSTrans(PSS_Forecourt_Lib.FuellingPointTransaction pssFpt)
        {
            // Copies ids, grade, price, money and volume, then fills either PresetAmount or
            // PresetVolume from StartLimit_e according to the limit type.
            Forecourt_Objects.FuellingPointTransaction transaction = new Forecourt_Objects.FuellingPointTransaction();
            transaction.FuellingPointId = pssFpt.FpId;
            transaction.TransSeqId = pssFpt.TransSeqNo;
            transaction.LockId = pssFpt.TransLockId;
            transaction.Grade = forecourt.GetGradeById(pssFpt.GradeId);
            transaction.Price = (decimal)pssFpt.Price;
            transaction.Amount = (decimal)pssFpt.Money_e;
            transaction.Volume = (decimal)pssFpt.Volume_e;
            transaction.PriceGroupId = pssFpt.PriceGroupId;
            transaction.ServiceModeId = pssFpt.ServiceModeId;

            if (pssFpt.StartLimitType == StartLimitTypes.STLMT_MONEY_PRESET)
            {
                transaction.PresetAmount = (decimal)pssFpt.StartLimit_e;
            }
            else if (pssFpt.StartLimitType == StartLimitTypes.STLMT_VOLUME_PRESET)
            {
                transaction.PresetVolume = (decimal)pssFpt.StartLimit_e;
            }

            // Times are rebuilt field by field with unspecified kind; CheckDriveOff compares
            // EndTime against DateTime.Now.
            transaction.StartTime = new DateTime(pssFpt.StartTime.Year, pssFpt.StartTime.Month, pssFpt.StartTime.Day, pssFpt.StartTime.Hour, pssFpt.StartTime.Min, pssFpt.StartTime.Sec);
            transaction.EndTime = new DateTime(pssFpt.FinishTime.Year, pssFpt.FinishTime.Month, pssFpt.FinishTime.Day, pssFpt.FinishTime.Hour, pssFpt.FinishTime.Min, pssFpt.FinishTime.Sec);


            // Linkback blob
            byte[] bytes = ((System.Collections.IEnumerable)pssFpt.TransReturnData1).OfType<object>().Select(o => o.ToString()).ToArray().Select(s => Convert.ToByte(s)).ToArray<byte>();
            // The COM array is walked as objects, each one turned to text and parsed back into a
            // byte, and the bytes are then read as ASCII. An empty array leaves LinkBackBlob
            // unset.
            string authData = Encoding.ASCII.GetString(bytes);
            if (!string.IsNullOrEmpty(authData))
            {
                transaction.LinkBackBlob = authData;
            }

            // Outside prepay service modes, meaning mode text that does not start with "2", a
            // positive start limit marks a preset by its limit type. Any other limit type leaves
            // TransactionType unset here.
            if (!pssFpt.ServiceModeId.ToString().StartsWith("2") && pssFpt.StartLimit_e > 0)
            {
                if (pssFpt.StartLimitType == StartLimitTypes.STLMT_VOLUME_PRESET)
                {
                    transaction.TransactionType = TransactionType.VolumePreset;
                }
                else if (pssFpt.StartLimitType == StartLimitTypes.STLMT_MONEY_PRESET)
                {
                    transaction.TransactionType = TransactionType.MoneyPreset;
                }
            }
            else
            {
                // In a prepay mode with money still due, the amount becomes the negative money due
                // and the volume follows from it. For example, MoneyDue_e 5.00 at Price 1.250
                // gives Amount -5.00 and Volume -4.000. Every other case, including a zero start
                // limit, is Normal.
                if (pssFpt.MoneyDue_e > 0 && pssFpt.StartLimit_e > 0 && pssFpt.ServiceModeId.ToString().StartsWith("2"))
                {
                    transaction.Amount = -(decimal)pssFpt.MoneyDue_e;
                    transaction.Volume = Math.Round(transaction.Amount / transaction.Price, 3);
                    transaction.PresetAmount = (decimal)pssFpt.StartLimit_e;
                    transaction.TransactionType = TransactionType.Prepay;
                }
                else
                {
                    transaction.TransactionType = TransactionType.Normal;
                }
            }

            return transaction;
        }

        public PSS_Forecourt_Lib.FuellingPointTransaction GetPSS5000TransById(PSS_Forecourt_Lib.FuellingPointTransactionCollection transCollection, int transSeqId)
        {
            // Linear search by sequence number. It returns null when the number is absent, and the
            // reconciliation treats that as a deleted transaction.
            foreach (var item in transCollection)
            {
                PSS_Forecourt_Lib.FuellingPointTransaction transaction = item as PSS_Forecourt_Lib.FuellingPointTransaction;
                if (transaction.TransSeqNo == transSeqId)
                {
                    return transaction;
                }
            }
            return null;
        }
        /// <summary>
        /// Rebuilds one pump from a status callback in a fixed order: substates, then main state,
        /// then the cover, prepay-block and paused overrides, then prepay capability, available
        /// operations and the authorized preset. Later steps read earlier results, so reordering
        /// them changes the final state.
        /// </summary>
        private void UpdateFuellingPoint(ref Forecourt_Objects.FuellingPoint fp, PSS_Forecourt_Lib.FuellingPoint pssFp, FpMainStates pssState, byte substate, byte ActSmId, byte LockId)
        {
            fp.SubStates.Clear();
            for (int i = 0; i < 8; i++)
            {
                if ((substate & (1 << i)) != 0)
                {
                    // Each set bit i adds substate i + 1, because the cast applies to i before the
                    // addition. For example, 0x05 sets bits 0 and 2 and adds substates 1 and 3.
                    fp.SubStates.Add((FuellingPointSubstate)i + 1);
                }
            }

            switch (pssState)
            {
                case PSS_Forecourt_Lib.FpMainStates.FPMS_CALLING:
                    fp.State = FuellingPointState.Calling;
                    break;
                case PSS_Forecourt_Lib.FpMainStates.FPMS_CLOSED:
                    fp.State = FuellingPointState.Closed;
                    break;
                case PSS_Forecourt_Lib.FpMainStates.FPMS_ERROR:
                    fp.State = FuellingPointState.Error;
                    break;
                case PSS_Forecourt_Lib.FpMainStates.FPMS_FUELLING:
                    fp.State = FuellingPointState.Fuelling;
                    break;
                case PSS_Forecourt_Lib.FpMainStates.FPMS_FUELLING_PAUSED:
                    fp.State = FuellingPointState.Paused;
                    break;
                case PSS_Forecourt_Lib.FpMainStates.FPMS_STARTING_PAUSED:
                    fp.State = FuellingPointState.Paused;
                    break;
                case PSS_Forecourt_Lib.FpMainStates.FPMS_IDLE:
                    fp.State = FuellingPointState.Idle;
                    break;
                case PSS_Forecourt_Lib.FpMainStates.FPMS_PREAUTHORIZED:
                    fp.State = FuellingPointState.PreAuthorized;
                    break;
                case PSS_Forecourt_Lib.FpMainStates.FPMS_STARTING:
                    fp.State = FuellingPointState.Starting;
                    break;
                case PSS_Forecourt_Lib.FpMainStates.FPMS_UNAVAILABLE:
                    fp.State = FuellingPointState.Unavailable;
                    break;
                case PSS_Forecourt_Lib.FpMainStates.FPMS_UNCONFIGURED:
                    fp.State = FuellingPointState.Unconfigured;
                    break;
                default:
                    fp.State = FuellingPointState.Unavailable;
                    break;
            }
            // The hex text is parsed as decimal, so lock byte 0x12 gives "12" and then 12.
            fp.LockId = Convert.ToInt32(LockId.ToString("X")); //PSSLink-form Manipulation, but only used for identifying current POS retrieving a transaction
            // ActSmId is tested in hex text form, so 0x21 gives "21" and counts as a prepay mode
            // below.
            string ActSmIdString = ActSmId.ToString("X");
            
            // POS-Driven Mode
            if (fp.State != FuellingPointState.Paused && fp.State != FuellingPointState.Starting && fp.SubStates.Contains(FuellingPointSubstate.Cover))
            {
                // A Cover substate turns any state except Paused and Starting into IdleCover,
                // which then offers only EnableKeyboard.
                fp.State = FuellingPointState.IdleCover;
            }

            // Prepay Logic
            if (fp.SubStates.Contains(FuellingPointSubstate.FuellingNotAllowed) && fp.SubStates.Contains(FuellingPointSubstate.SelectedGradeUnavailable) && ActSmIdString.StartsWith("2"))
            {
                // Runs after the cover check, so a covered pump stays IdleCover; only Idle and
                // PreAuthorized pumps become prepay-blocked.
                if (fp.State == FuellingPointState.Idle)
                {
                    fp.State = FuellingPointState.PrepayBlock;
                }
                else if (fp.State == FuellingPointState.PreAuthorized)
                {
                    fp.State = FuellingPointState.PrepayBlockAuthorized;
                }
            }

            if (pssState == PSS_Forecourt_Lib.FpMainStates.FPMS_FUELLING_PAUSED || pssState == PSS_Forecourt_Lib.FpMainStates.FPMS_STARTING_PAUSED)
            {
                // Both paused main states end as IdleCover here, overriding the Paused value
                // mapped in the switch above.
                fp.State = FuellingPointState.IdleCover;
            }

            // On an Idle pump, keyboard authorization and presets are offered only when the active
            // mode is not prepay.
            bool isKeyboardInput = !ActSmIdString.StartsWith("2"); // If not Prepay mode no limit can be entered at POS...

            // Logic to determine if fuelling point is prepay capable.
            if (pssState != PSS_Forecourt_Lib.FpMainStates.FPMS_CLOSED && pssFp.IsSupplStatusSet && pssFp.SupplStatus.AvailableServiceModes.Length > 0)
            {
                // PrepayAvailable is only ever set to true here and never reset, so once any
                // status lists a prepay mode the pump keeps it. Closed pumps and pumps without
                // supplementary status leave it unchanged.
                foreach (var sc in pssFp.SupplStatus.AvailableServiceModes)
                {
                    if (sc.ToString().StartsWith("2"))
                    {
                        fp.PrepayAvailable = true;
                    }
                }
            }

            // Operations are rebuilt from scratch for the final state. For example, an Idle pump
            // in a non-prepay mode with prepay available gets Authorize, PresetAmount,
            // PresetVolume, Stop, Unauthorize and PrepayReserve.
            fp.AvailableOperations.Clear();
            switch (fp.State)
            {
                case FuellingPointState.PreAuthorized:
                    fp.AvailableOperations.Add(FuellingPointOperation.Start);
                    fp.AvailableOperations.Add(FuellingPointOperation.Stop);
                    fp.AvailableOperations.Add(FuellingPointOperation.Unauthorize);
                    break;
                case FuellingPointState.Idle:
                    if (isKeyboardInput)
                    {
                        fp.AvailableOperations.Add(FuellingPointOperation.Authorize);
                        fp.AvailableOperations.Add(FuellingPointOperation.PresetAmount);
                        fp.AvailableOperations.Add(FuellingPointOperation.PresetVolume);
                    }
                    fp.AvailableOperations.Add(FuellingPointOperation.Stop);
                    fp.AvailableOperations.Add(FuellingPointOperation.Unauthorize);
                    if (fp.PrepayAvailable)
                    {
                        fp.AvailableOperations.Add(FuellingPointOperation.PrepayReserve);
                    }
                    break;
                case FuellingPointState.Unavailable:
                    fp.AvailableOperations.Add(FuellingPointOperation.Unauthorize);
                    break;
                case FuellingPointState.Error:
                    fp.AvailableOperations.Add(FuellingPointOperation.ClearError);
                    fp.AvailableOperations.Add(FuellingPointOperation.Unauthorize);
                    break;
                case FuellingPointState.Closed:
                    fp.AvailableOperations.Add(FuellingPointOperation.Open);
                    break;
                case FuellingPointState.Paused:
                    fp.AvailableOperations.Add(FuellingPointOperation.PausingResume);
                    break;
                case FuellingPointState.Fuelling:
                    fp.AvailableOperations.Add(FuellingPointOperation.Stop);
                    break;
                case FuellingPointState.Calling:
                    fp.AvailableOperations.Add(FuellingPointOperation.Authorize);
                    fp.AvailableOperations.Add(FuellingPointOperation.PrepayReserve);
                    break;
                case FuellingPointState.IdleCover:
                    fp.AvailableOperations.Add(FuellingPointOperation.EnableKeyboard);
                    break;
                case FuellingPointState.Unconfigured:
                    fp.AvailableOperations.Add(FuellingPointOperation.Unauthorize);
                    break;
                case FuellingPointState.PrepayBlock:
                    fp.AvailableOperations.Add(FuellingPointOperation.UnblockProdCmd);
                    break;
                case FuellingPointState.PrepayBlockAuthorized:
                    fp.AvailableOperations.Add(FuellingPointOperation.BlockProdCmdUnauthorize);
                    break;
                default:
                    break;
            }

            // Only authorized states carry a preset. The pump's return data is decoded as ASCII
            // and parsed as the ReturnData JSON written by FpPrepayAmount, FpPresetAmount or
            // FpPresetVolume. An empty blob, or any other state, zeroes the preset and
            // authorization fields.
            if (fp.State == FuellingPointState.PrepayBlockAuthorized || fp.State == FuellingPointState.PreAuthorized)
            {
                string s = Encoding.ASCII.GetString(pssFp.GetInfo().TransReturnData.OfType<object>().Select(o => o.ToString()).ToArray().Select(x => Convert.ToByte(x)).ToArray<byte>());
                if (!string.IsNullOrEmpty(s))
                {
                    ReturnData returnData = JsonConvert.DeserializeObject<ReturnData>(s);
                    fp.PresetAmount = returnData.PresetAmount;
                    fp.PresetVolume = returnData.PresetVolume;
                    fp.AuthorizedGradeId = returnData.GradeId;
                    fp.AuthorizedTransactionId = returnData.TransactionId;
                }
                else
                {
                    fp.AuthorizedGradeId = 0;
                    fp.AuthorizedTransactionId = "";
                    fp.PresetAmount = 0;
                    fp.PresetVolume = 0;
                }
            }
            else
            {
                fp.AuthorizedGradeId = 0;
                fp.AuthorizedTransactionId = "";
                fp.PresetAmount = 0;
                fp.PresetVolume = 0;
            }
        }
        private Forecourt_Objects.Grade PSS5000GradeToLSGrade(PSS_Forecourt_Lib.Grade g)
        {
            // Copies only id and text; prices are set per pump in fc_FuellingPointCfgChanged.
            return new Forecourt_Objects.Grade(g.Id, g.Text);
        }
        private Forecourt_Objects.FuellingPoint PSS5000FuellingPointToLSFuellingPoint(PSS_Forecourt_Lib.FuellingPoint pssFp)
        {
            // Creates an empty pump with the controller's id; the caller adds grades, and later
            // status callbacks set its state.
            return new Forecourt_Objects.FuellingPoint(pssFp.Id);
        }
    }
}
