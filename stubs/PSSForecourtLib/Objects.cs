// Stand-in for the PSS_Forecourt_Lib controller library (see Forecourt.cs): grades, tank gauges, time stamps and the
// parameters and records the fuelling points hand out.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace PSS_Forecourt_Lib
{
    public enum TankDataIds { TGDID_TANK_PROD_VOL = 1, TGDID_TANK_PROD_MASS, TGDID_TANK_PROD_DENSITY, TGDID_TANK_PROD_TC_DENSITY }

    public class Grade
    {
        internal Grade(byte id, string text, double price) { Id = id; Text = text; Price = price; }
        public byte Id { get; }
        public string Text { get; }
        public double Price { get; internal set; }
    }

    /// <summary>A collection of controller objects, addressed by their ids.</summary>
    public class IdCollection<T> : IEnumerable<T>
    {
        private readonly Func<T, int> _id;
        internal readonly List<T> Items = new List<T>();
        internal IdCollection(Func<T, int> id) { _id = id; }
        public int Count => Items.Count;
        public T this[int id] => Items.FirstOrDefault(i => _id(i) == id) ?? throw new System.Runtime.InteropServices.COMException("No item with id " + id);
        public IEnumerator<T> GetEnumerator() => Items.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class GradeCollection : IdCollection<Grade> { internal GradeCollection() : base(g => g.Id) { } }
    public class FuellingPointCollection : IdCollection<FuellingPoint> { internal FuellingPointCollection() : base(f => f.Id) { } }
    public class TankGaugeCollection : IdCollection<TankGauge> { internal TankGaugeCollection() : base(t => t.Id) { } }
    public class FuellingPointTransactionCollection : IdCollection<FuellingPointTransaction>
    {
        internal FuellingPointTransactionCollection() : base(t => t.TransSeqNo) { }
    }

    /// <summary>A tank of one grade; each fuelling draws from it.</summary>
    public class TankGauge
    {
        internal TankGauge(byte id, byte gradeId, double capacity, double volume) { Id = id; GradeId = gradeId; Capacity = capacity; ProductVolume = volume; }
        public byte Id { get; }
        public byte GradeId { get; }
        public double Capacity { get; }
        public double ProductVolume { get; internal set; }
        /// <summary>Below a tenth of its capacity a tank is in alarm (low level).</summary>
        public TgMainStates MainState => ProductVolume < Capacity / 10 ? TgMainStates.TGMS_ALARM : TgMainStates.TGMS_OPERATIVE;
        public int AlarmStatus => MainState == TgMainStates.TGMS_ALARM ? 1 : 0;
    }

    public class TimeStamp : ITimeStamp
    {
        private readonly DateTime _time;
        internal TimeStamp(DateTime time) { _time = time; }
        public short Year => (short)_time.Year;
        public byte Month => (byte)_time.Month;
        public byte Day => (byte)_time.Day;
        public byte Hour => (byte)_time.Hour;
        public byte Min => (byte)_time.Minute;
        public byte Sec => (byte)_time.Second;
    }

    /// <summary>The parameters of an extended authorization: a preset limit and the data to return with the transaction.</summary>
    public class ExtAuthFpParms
    {
        public float Limit { get; set; }
        public StartLimitTypes LimitType { get; set; }
        internal byte[] ReturnData = new byte[0];
        public void set_TransReturnData(ref Array data) => ReturnData = data.Cast<object>().Select(Convert.ToByte).ToArray();
    }

    public class GradePrice
    {
        internal GradePrice(byte gradeId, double price) { GradeId = gradeId; Price = price; }
        public byte GradeId { get; }
        public double Price { get; }
    }

    public class GradePriceCollection : IdCollection<GradePrice> { internal GradePriceCollection() : base(p => p.GradeId) { } }

    /// <summary>What a fuelling point holds now: its prices and the return data of its authorization.</summary>
    public class FpInfo
    {
        public GradePriceCollection GradePrices { get; } = new GradePriceCollection();
        public Array TransReturnData { get; internal set; }
    }

    public class FpGradeOption
    {
        internal FpGradeOption(byte nozzleId, byte gradeId) { NozzleId = nozzleId; GradeId = gradeId; }
        public byte NozzleId { get; }
        public byte GradeId { get; }
    }

    public class FpInstallData
    {
        public FpGradeOption[] GradeOptions { get; internal set; }
    }

    /// <summary>The service modes a fuelling point offers: 1 attended (the POS authorizes), 2 prepay.</summary>
    public class FpSupplStatus
    {
        public byte[] AvailableServiceModes { get; internal set; }
    }

    public class FpErrorMsg
    {
        private readonly FuellingPoint _fp;
        internal FpErrorMsg(FuellingPoint fp) { _fp = fp; }
        public string ErrorDescription => _fp.Error;
        public void Clear() => _fp.ClearError();
    }

    // Arguments of events that this stand-in does not raise (no price poles, terminals or wash points here).
    public class FcStatus { }
    public class PricePole { }
    public class Terminal { }
    public class TermValidationStatus { }
    public class WashPoint { }
    public class WpStatus { }
}
