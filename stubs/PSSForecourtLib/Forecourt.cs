// Stand-in for the PSS_Forecourt_Lib controller library (the COM library of a PSS 5000 forecourt controller, which these
// machines lack). It holds a small simulated forecourt in process instead of reaching a controller over the network:
// 3 grades, 4 fuelling points (1 and 2 with all grades, 3 and 4 with grades 1 and 3) and a tank gauge per grade.
// After FcLogon it downloads the configuration and raises the unsolicited status events the logon string asks for
// (UNSO_FPSTA, UNSO_TGSTA, UNSO_TRBUFSTA); each operation raises the events of what it changed, in order, on a thread
// of its own as the COM library does. Customers act through lines appended to $PSS_FORECOURT_DIR/<HostName>.in
// (default <temp>/pss): "lift <fp> [<grade>]" lifts a nozzle (an authorized pump fuels, another one calls) and
// "hang <fp>" hangs it up.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace PSS_Forecourt_Lib
{
    public class Forecourt : IForecourt, IFCConfig
    {
        public event _IForecourtEvents_ConnectionLostEventHandler ConnectionLost;
        public event _IForecourtEvents_FcOperationModeChangedEventHandler FcOperationModeChanged;
        public event _IForecourtEvents_FcStatusChangedEventHandler FcStatusChanged;
        public event _IForecourtEvents_FuellingPointCfgChangedEventHandler FuellingPointCfgChanged;
        public event _IForecourtEvents_FuellingPointStatusChangedEventHandler FuellingPointStatusChanged;
        public event _IForecourtEvents_FuellingPointTransactionChangedEventHandler FuellingPointTransactionChanged;
        public event _IForecourtEvents_MessageRejectedEventHandler MessageRejected;
        public event _IForecourtEvents_PricePoleCfgChangedEventHandler PricePoleCfgChanged;
        public event _IForecourtEvents_PricePoleStatusChangedEventHandler PricePoleStatusChanged;
        public event _IForecourtEvents_SiteDeliveryStatusChangedEventHandler SiteDeliveryStatusChanged;
        public event _IForecourtEvents_TankGaugeCfgChangedEventHandler TankGaugeCfgChanged;
        public event _IForecourtEvents_TankGaugeStatusChangedEventHandler TankGaugeStatusChanged;
        public event _IForecourtEvents_TcpIpDiagnosticInfoEventHandler TcpIpDiagnosticInfo;
        public event _IForecourtEvents_TermValidationStatusChangedEventHandler TermValidationStatusChanged;
        public event _IForecourtEvents_TerminalCfgChangedEventHandler TerminalCfgChanged;
        public event _IForecourtEvents_TerminalStatusChangedEventHandler TerminalStatusChanged;
        public event _IForecourtEvents_UnsolAPCLoggedOnEventHandler UnsolAPCLoggedOn;
        public event _IForecourtEvents_UnsolMessageReceivedEventHandler UnsolMessageReceived;
        public event _IForecourtEvents_UnsupFuellingPointTransactionChangedEventHandler UnsupFuellingPointTransactionChanged;
        public event _IForecourtEvents_WashPointCfgChangedEventHandler WashPointCfgChanged;
        public event _IForecourtEvents_WashPointStatusChangedEventHandler WashPointStatusChanged;
        public event _IForecourtEvents_debugEventHandler debug;

        private readonly BlockingCollection<Action> _events = new BlockingCollection<Action>();
        private Timer _clock;
        private long _inputRead;
        private int _transSeqNo;
        private string _logon = "";

        public string HostName { get; set; }
        public byte PosId { get; set; }
        public GradeCollection Grades { get; } = new GradeCollection();
        public FuellingPointCollection FuellingPoints { get; } = new FuellingPointCollection();
        public TankGaugeCollection TankGauges { get; } = new TankGaugeCollection();
        public byte FpPriceDecPointPos { get; set; } = 3;
        public byte FpVolumeDecPointPos { get; set; } = 2;
        public byte FpVolumeTotalDecPointPos { get; set; } = 2;
        public bool ExtendedTransactionSize { get; set; }
        public List<TransactionParameterIds> TransactionParameters { get; } = new List<TransactionParameterIds>();
        public List<TankDataIds> TankGaugeDataItems { get; } = new List<TankDataIds>();
        public List<TgDeliveryDataItemIds> DeliveryDataItems { get; } = new List<TgDeliveryDataItemIds>();

        public static string ForecourtFolder =>
            Environment.GetEnvironmentVariable("PSS_FORECOURT_DIR") ?? Path.Combine(Path.GetTempPath(), "pss");
        public string InputFile => Path.Combine(ForecourtFolder, HostName + ".in");

        /// <summary>Sets up the forecourt and starts the thread that delivers the events.</summary>
        public void Initialize()
        {
            Grades.Items.AddRange(new[] { new Grade(1, "Unleaded 95", 1.799), new Grade(2, "Super 98", 1.949), new Grade(3, "Diesel", 1.689) });
            FuellingPoints.Items.AddRange(new[] { new FuellingPoint(this, 1, 1, 2, 3), new FuellingPoint(this, 2, 1, 2, 3),
                new FuellingPoint(this, 3, 1, 3), new FuellingPoint(this, 4, 1, 3) });
            TankGauges.Items.AddRange(Grades.Select(g => new TankGauge(g.Id, g.Id, 20000, 15000)));
            new Thread(() =>
            {
                foreach (var raise in _events.GetConsumingEnumerable())
                {
                    try { raise(); }
                    catch (Exception ex) { debug?.Invoke("Event handler failed: " + ex.Message); }
                }
            }) { IsBackground = true, Name = "PSS_Forecourt_Lib events" }.Start();
            Raise(() => TcpIpDiagnosticInfo?.Invoke("Connected to " + HostName));
        }

        /// <summary>Logs the POS on; the configuration download and the requested statuses follow as events.</summary>
        public void FcLogon(string LogonStr)
        {
            _logon = LogonStr ?? "";
            Directory.CreateDirectory(ForecourtFolder);
            // Input written before the logon is not replayed.
            _inputRead = File.Exists(InputFile) ? new FileInfo(InputFile).Length : 0;
            new Thread(() =>
            {
                Thread.Sleep(200); // the configuration download
                lock (this)
                {
                    Raise(() => FcOperationModeChanged?.Invoke(1, new TimeStamp(DateTime.Now)));
                    Raise(() => FuellingPointCfgChanged?.Invoke());
                    foreach (var fp in FuellingPoints)
                    {
                        StatusChanged(fp);
                        TransactionsChanged(fp);
                    }
                    Raise(() => TankGaugeCfgChanged?.Invoke());
                    foreach (var tg in TankGauges)
                        TankStatusChanged(tg);
                }
                _clock = new Timer(_ => Tick(), null, 200, 200);
            }) { IsBackground = true }.Start();
        }

        public void Disconnect()
        {
            _clock?.Dispose();
            _events.CompleteAdding();
        }

        public void EmergencyStopFp()
        {
            lock (this)
                foreach (var fp in FuellingPoints) fp.EmergencyStop();
        }

        public void CancelEmergencyStopFp()
        {
            lock (this)
                foreach (var fp in FuellingPoints) fp.CancelEmergencyStop();
        }

        public void AddTransactionParameter(TransactionParameterIds TransParId) => TransactionParameters.Add(TransParId);
        public void AddTankGaugeDataItem(TankDataIds TankGaugeDataItem) => TankGaugeDataItems.Add(TankGaugeDataItem);
        public void AddDeliveryDataItem(TgDeliveryDataItemIds TgDeliveryDataItem) => DeliveryDataItems.Add(TgDeliveryDataItem);

        internal int NextTransSeqNo() => _transSeqNo = _transSeqNo % 9999 + 1;

        internal void StatusChanged(FuellingPoint fp)
        {
            if (!_logon.Contains("UNSO_FPSTA")) return;
            byte smId = fp.ActSmId, subState = fp.SubState, lockId = fp.LockId;
            var state = fp.MainState;
            Raise(() => FuellingPointStatusChanged?.Invoke(fp, smId, state, subState, lockId));
        }

        internal void TransactionsChanged(FuellingPoint fp)
        {
            if (!_logon.Contains("UNSO_TRBUFSTA")) return;
            var transactions = new FuellingPointTransactionCollection();
            transactions.Items.AddRange(fp.TransCollection);
            Raise(() => FuellingPointTransactionChanged?.Invoke(fp, transactions));
        }

        internal void Delivered(FuellingPoint fp, FuellingPointTransaction transaction)
        {
            TransactionsChanged(fp);
            var tank = TankGauges.First(t => t.GradeId == transaction.GradeId);
            tank.ProductVolume = Math.Round(tank.ProductVolume - transaction.Volume_e, 3);
            TankStatusChanged(tank);
        }

        private void TankStatusChanged(TankGauge tg)
        {
            if (!_logon.Contains("UNSO_TGSTA")) return;
            var state = tg.MainState;
            int alarm = tg.AlarmStatus;
            Raise(() => TankGaugeStatusChanged?.Invoke(tg, state, 0, alarm));
        }

        private void Raise(Action raise)
        {
            if (!_events.IsAddingCompleted) _events.Add(raise);
        }

        private void Tick()
        {
            lock (this)
            {
                foreach (var line in ReadInput())
                {
                    var words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    var fp = words.Length > 1 && byte.TryParse(words[1], out byte fpId) ? FuellingPoints.Items.FirstOrDefault(f => f.Id == fpId) : null;
                    if (fp == null) continue;
                    if (words[0] == "lift") fp.Lift(words.Length > 2 && byte.TryParse(words[2], out byte grade) ? grade : (byte)0);
                    else if (words[0] == "hang") fp.Hang();
                }
                foreach (var fp in FuellingPoints) fp.Tick();
            }
        }

        private List<string> ReadInput()
        {
            var lines = new List<string>();
            if (!File.Exists(InputFile)) return lines;
            using (var stream = new FileStream(InputFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                if (stream.Length < _inputRead) _inputRead = 0;
                stream.Seek(_inputRead, SeekOrigin.Begin);
                string text = new StreamReader(stream).ReadToEnd();
                int end = text.LastIndexOf('\n');
                if (end < 0) return lines;
                _inputRead += Encoding.UTF8.GetByteCount(text.Substring(0, end + 1));
                lines.AddRange(text.Substring(0, end).Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0));
            }
            return lines;
        }
    }
}
