/*
 * Declares the .NET side of a COM forecourt library: enums of states and ids, the IFCConfig,
 * IForecourt and ITimeStamp interfaces, and delegate signatures for the library's callbacks. The
 * enums feed the interfaces and delegates. For example, IForecourt.AddTransactionParameter takes a
 * TransactionParameterIds, and the fuelling-point status delegate hands over an FpMainStates.
 * Every type carries TypeIdentifier, so the runtime matches it to the same-named type of the
 * library. The interfaces also carry ComImport and a Guid, so their members are served by the COM
 * object through the runtime rather than by C# bodies. No member here keeps state of its own.
 */
namespace PSS_Forecourt_Lib
{
    /// <summary>
    /// Value 0 is FPMS_UNCONFIGURED, so an FpMainStates field that was never assigned reads as
    /// unconfigured, not idle. The values cross the interop boundary as plain integers, so each
    /// number has to match the library's own.
    /// </summary>
    [System.Runtime.InteropServices.TypeIdentifier("9c255613-c1b0-11d3-bcdc-005004125a39", "PSS_Forecourt_Lib.FpMainStates")]
    public enum FpMainStates
    {
        FPMS_UNCONFIGURED = 0,
        FPMS_CLOSED = 1,
        FPMS_IDLE = 2,
        FPMS_ERROR = 3,
        FPMS_CALLING = 4,
        FPMS_PREAUTHORIZED = 5,
        /// <summary>
        /// FPMS_STARTING through FPMS_FUELLING_TERMINATED form the contiguous run 6–11. Each base
        /// state is followed by its _PAUSED (+1) and _TERMINATED (+2) variant. A range test such as
        /// MainState &gt;= FPMS_STARTING &amp;&amp; MainState &lt;= FPMS_FUELLING_TERMINATED
        /// depends on that order, so inserting a member inside the run would change what it
        /// matches.
        /// </summary>
        FPMS_STARTING = 6,
        FPMS_STARTING_PAUSED = 7,
        FPMS_STARTING_TERMINATED = 8,
        FPMS_FUELLING = 9,
        FPMS_FUELLING_PAUSED = 10,
        FPMS_FUELLING_TERMINATED = 11,
        FPMS_UNAVAILABLE = 12,
        /// <summary>
        /// Two members carry CALLING in their names, 4 and 13, so a test for equality with
        /// FPMS_CALLING does not match this one; code reacting to a calling point has to check both
        /// values.
        /// </summary>
        FPMS_UNAVAILABLE_AND_CALLING = 13,
    }
}
namespace PSS_Forecourt_Lib
{
    /// <summary>
    /// ComImport with this Guid binds the interface to the COM object. The InternalCall markers on
    /// each accessor mean the runtime's interop layer supplies the body.
    /// </summary>
    [System.Runtime.InteropServices.ComImport()]
    [System.Runtime.InteropServices.Guid("9C255624-C1B0-11D3-BCDC-005004125A39")]
    [System.Runtime.InteropServices.TypeIdentifier()]
    public interface IFCConfig
    {
        
        /// <summary>
        /// The collection is returned as a COM interface pointer (MarshalAs Interface), and there
        /// is no setter, so callers can obtain the collection but not replace it through this
        /// interface.
        /// </summary>
        [System.Runtime.InteropServices.DispId(31)]
        GradeCollection Grades
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            [System.Runtime.InteropServices.DispId(31)]
            [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)]
            get;
        }
        
        [System.Runtime.InteropServices.DispId(32)]
        FuellingPointCollection FuellingPoints
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            [System.Runtime.InteropServices.DispId(32)]
            [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)]
            get;
        }
        
        /// <summary>
        /// The three DecPointPos properties are plain bytes with a getter and a setter, so each
        /// accepts only 0–255. The [In] on each setter marks the value as passed only into the COM
        /// object.
        /// </summary>
        [System.Runtime.InteropServices.DispId(38)]
        byte FpPriceDecPointPos
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            [System.Runtime.InteropServices.DispId(38)]
            get;
            
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            [System.Runtime.InteropServices.DispId(38)]
            [param: System.Runtime.InteropServices.In()]
            set;
        }
        
        [System.Runtime.InteropServices.DispId(40)]
        byte FpVolumeDecPointPos
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            [System.Runtime.InteropServices.DispId(40)]
            get;
            
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            [System.Runtime.InteropServices.DispId(40)]
            [param: System.Runtime.InteropServices.In()]
            set;
        }
        
        [System.Runtime.InteropServices.DispId(44)]
        byte FpVolumeTotalDecPointPos
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            [System.Runtime.InteropServices.DispId(44)]
            get;
            
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            [System.Runtime.InteropServices.DispId(44)]
            [param: System.Runtime.InteropServices.In()]
            set;
        }
        
        /// <summary>
        /// A C# bool on a COM interface member is marshalled by default as a VARIANT_BOOL, so
        /// callers never handle the underlying integer representation.
        /// </summary>
        [System.Runtime.InteropServices.DispId(50)]
        bool ExtendedTransactionSize
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            [System.Runtime.InteropServices.DispId(50)]
            get;
            
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            [System.Runtime.InteropServices.DispId(50)]
            [param: System.Runtime.InteropServices.In()]
            set;
        }
    }
}
namespace PSS_Forecourt_Lib
{
    /// <summary>
    /// The DispId values identify members for late-bound IDispatch calls and must equal the
    /// library's own ids. The numbering has gaps (1, 5, 9, 13, 14, 15, 24, 40, 42, 50), so the ids
    /// are not positions and must not be renumbered to close them.
    /// </summary>
    [System.Runtime.InteropServices.ComImport()]
    [System.Runtime.InteropServices.Guid("EA339FD6-C2A1-11D3-BCDE-005004125A39")]
    [System.Runtime.InteropServices.TypeIdentifier()]
    public interface IForecourt
    {
        
        /// <summary>
        /// LogonStr crosses as a BSTR. No PreserveSig is declared, so a failing COM result comes
        /// back to the caller as an exception rather than a return code; this holds for every
        /// method of this interface.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [System.Runtime.InteropServices.DispId(1)]
        void FcLogon([System.Runtime.InteropServices.In()]
[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)]
string LogonStr);
        
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [System.Runtime.InteropServices.DispId(5)]
        void Initialize();
        
        /// <summary>
        /// HostName travels as a BSTR in both directions; the setter's [In] marks the string as
        /// passed only into the COM object.
        /// </summary>
        [System.Runtime.InteropServices.DispId(9)]
        string HostName
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            [System.Runtime.InteropServices.DispId(9)]
            [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)]
            get;
            
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            [System.Runtime.InteropServices.DispId(9)]
            [param: System.Runtime.InteropServices.In()]
            [param: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)]
            set;
        }
        
        /// <summary>
        /// PosId is a byte, so only 0–255 fit. An int has to be cast explicitly and then wraps:
        /// (byte)300 is 44 in an unchecked context.
        /// </summary>
        [System.Runtime.InteropServices.DispId(13)]
        byte PosId
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            [System.Runtime.InteropServices.DispId(13)]
            get;
            
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            [System.Runtime.InteropServices.DispId(13)]
            [param: System.Runtime.InteropServices.In()]
            set;
        }
        
        /// <summary>
        /// Both emergency-stop calls take no arguments and return nothing, so success shows only as
        /// the absence of an exception.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [System.Runtime.InteropServices.DispId(14)]
        void EmergencyStopFp();
        
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [System.Runtime.InteropServices.DispId(15)]
        void CancelEmergencyStopFp();
        
        /// <summary>
        /// Each of the three Add methods takes one id from an enum named in this namespace:
        /// TransactionParameterIds, TankDataIds or TgDeliveryDataItemIds. The id is passed as its
        /// integer value, so a cast from an int that matches no member still reaches the COM object
        /// unchanged.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [System.Runtime.InteropServices.DispId(24)]
        void AddTransactionParameter([System.Runtime.InteropServices.In()]
PSS_Forecourt_Lib.TransactionParameterIds TransParId);
        
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [System.Runtime.InteropServices.DispId(40)]
        void AddTankGaugeDataItem([System.Runtime.InteropServices.In()]
PSS_Forecourt_Lib.TankDataIds TankGaugeDataItem);
        
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [System.Runtime.InteropServices.DispId(42)]
        void AddDeliveryDataItem([System.Runtime.InteropServices.In()]
PSS_Forecourt_Lib.TgDeliveryDataItemIds TgDeliveryDataItem);
        
        /// <summary>
        /// Disconnect takes no arguments. FcLogon is the only member of this interface that accepts
        /// logon data, so reconnecting goes through it again.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [System.Runtime.InteropServices.DispId(50)]
        void Disconnect();
    }
}
namespace PSS_Forecourt_Lib
{
    /// <summary>
    /// Only getters are declared, so a timestamp handed to a callback can be read but not changed
    /// through this interface.
    /// </summary>
    [System.Runtime.InteropServices.ComImport()]
    [System.Runtime.InteropServices.Guid("2A09B624-7836-4620-A35F-2417B2653DF6")]
    [System.Runtime.InteropServices.TypeIdentifier()]
    public interface ITimeStamp
    {
        
        /// <summary>
        /// Year is a 16-bit short, while every other part is a byte limited to 0–255. Building a
        /// DateTime with new DateTime(Year, Month, Day, Hour, Min, Sec) throws
        /// ArgumentOutOfRangeException when Month or Day is 0 or any part is outside calendar
        /// range.
        /// </summary>
        [System.Runtime.InteropServices.DispId(1)]
        short Year
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            [System.Runtime.InteropServices.DispId(1)]
            get;
        }
        
        [System.Runtime.InteropServices.DispId(2)]
        byte Month
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            [System.Runtime.InteropServices.DispId(2)]
            get;
        }
        
        [System.Runtime.InteropServices.DispId(3)]
        byte Day
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            [System.Runtime.InteropServices.DispId(3)]
            get;
        }
        
        [System.Runtime.InteropServices.DispId(4)]
        byte Hour
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            [System.Runtime.InteropServices.DispId(4)]
            get;
        }
        
        [System.Runtime.InteropServices.DispId(5)]
        byte Min
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            [System.Runtime.InteropServices.DispId(5)]
            get;
        }
        
        [System.Runtime.InteropServices.DispId(6)]
        byte Sec
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            [System.Runtime.InteropServices.DispId(6)]
            get;
        }
    }
}

namespace PSS_Forecourt_Lib
{
    /// <summary>
    /// As in FpMainStates, IDLE is 2 and ERROR is 3, and 0 is PPMS_UNCONFIGURED, the value of an
    /// unset field.
    /// </summary>
    [System.Runtime.InteropServices.TypeIdentifier("9c255613-c1b0-11d3-bcdc-005004125a39", "PSS_Forecourt_Lib.PpMainStates")]
    public enum PpMainStates
    {
        PPMS_UNCONFIGURED = 0,
        PPMS_CLOSED = 1,
        PPMS_IDLE = 2,
        PPMS_ERROR = 3,
        PPMS_UPDATING = 4,
        PPMS_SUSPENDED = 5,
    }
}
namespace PSS_Forecourt_Lib
{
    /// <summary>
    /// STLMT_NO_LIMIT is 0, so a StartLimitTypes left at its default means no limit.
    /// </summary>
    [System.Runtime.InteropServices.TypeIdentifier("9c255613-c1b0-11d3-bcdc-005004125a39", "PSS_Forecourt_Lib.StartLimitTypes")]
    public enum StartLimitTypes
    {
        STLMT_NO_LIMIT = 0,
        STLMT_VOLUME_PRESET = 1,
        STLMT_MONEY_PRESET = 2,
        STLMT_FLOOR_PRESET = 3,
    }
}
namespace PSS_Forecourt_Lib
{
    /// <summary>
    /// Here ERROR is 2 and IDLE is 3, the reverse of FpMainStates and PpMainStates. For example,
    /// (TermMainStates)FpMainStates.FPMS_IDLE yields TMS_ERROR, so states must be compared by
    /// member and never cast from one enum to another.
    /// </summary>
    [System.Runtime.InteropServices.TypeIdentifier("9c255613-c1b0-11d3-bcdc-005004125a39", "PSS_Forecourt_Lib.TermMainStates")]
    public enum TermMainStates
    {
        TMS_UNCONFIGURED = 0,
        TMS_CLOSED = 1,
        TMS_ERROR = 2,
        TMS_IDLE = 3,
        TMS_BUSY = 4,
    }
}
namespace PSS_Forecourt_Lib
{
    /// <summary>
    /// No member is 0, so default(TgDeliveryDataItemIds) has no name and Enum.IsDefined returns
    /// false for it.
    /// </summary>
    [System.Runtime.InteropServices.TypeIdentifier("9c255613-c1b0-11d3-bcdc-005004125a39", "PSS_Forecourt_Lib.TgDeliveryDataItemIds")]
    public enum TgDeliveryDataItemIds
    {
        TGDDI_PRODUCT_CODE = 1,
        TGDDI_DELIVERY_SEQ_NO = 2,
        TGDDI_START_DATE_AND_TIME = 3,
        TGDDI_START_PROD_VOL = 4,
        TGDDI_START_WATER_VOL = 5,
        TGDDI_START_TEMP = 6,
        TGDDI_STOP_DATE_AND_TIME = 7,
        TGDDI_STOP_PROD_VOL = 8,
        /// <summary>
        /// Values jump from 9 to 16 and again from 25 to 32, so a loop over 1..37 would hit
        /// undefined ids such as 10 or 26. Enum.GetValues returns just the 25 defined members.
        /// </summary>
        TGDDI_STOP_WATER_VOL = 9,
        TGDDI_STOP_TEMP = 16,
        TGDDI_DELIVERED_VOL = 17,
        TGDDI_DELIVERY_REPORT_SEQ_NO = 18,
        TGDDI_RETURN_DATA = 19,
        TGDDI_START_PROD_DENSITY = 20,
        TGDDI_STOP_PROD_DENSITY = 21,
        TGDDI_START_PROD_MASS = 22,
        TGDDI_STOP_PROD_MASS = 23,
        TGDDI_START_PROD_TC_VOL = 24,
        TGDDI_STOP_PROD_TC_VOL = 25,
        TGDDI_DELIVERED_TC_VOL = 32,
        TGDDI_ADJUSTED_VOL = 33,
        TGDDI_ADJUSTED_TC_VOL = 34,
        TGDDI_SALE_VOL_DURING_DELIVERY = 35,
        TGDDI_START_PROD_TC_DENSITY= 36,
        TGDDI_STOP_PROD_TC_DENSITY = 37,
    }
}
namespace PSS_Forecourt_Lib
{
    /// <summary>
    /// TGMS_OPERATIVE takes value 2 and ERROR is 4 here, so tank-gauge states share no numeric
    /// layout with the other state enums beyond 0 and 1.
    /// </summary>
    [System.Runtime.InteropServices.TypeIdentifier("9c255613-c1b0-11d3-bcdc-005004125a39", "PSS_Forecourt_Lib.TgMainStates")]
    public enum TgMainStates
    {
        TGMS_UNCONFIGURED = 0,
        TGMS_CLOSED = 1,
        TGMS_OPERATIVE = 2,
        TGMS_ALARM = 3,
        TGMS_ERROR = 4,
    }
}
namespace PSS_Forecourt_Lib
{
    /// <summary>
    /// Character literals convert to their UTF-16 code values: 'I' is 73, 'U' is 85, 'X' is 88, 'Y'
    /// is 89, 'u' is 117 and 'v' is 118. TPI_SECURITY_TELEGRAM and TPI_PUMP_PRESET therefore differ
    /// only by letter case, and no member is 0.
    /// </summary>
    [System.Runtime.InteropServices.TypeIdentifier("9c255613-c1b0-11d3-bcdc-005004125a39", "PSS_Forecourt_Lib.TransactionParameterIds")]
    public enum TransactionParameterIds
    {
        TPI_CURRENCY_CODE = 'I',
        TPI_SECURITY_TELEGRAM = 'U',
        TPI_SECURITY_TELEGRAM_TYPE_PSS = 'X',
        TPI_SECURITY_TELEGRAM_TYPE_PSS_E = 'Y',
        TPI_PUMP_PRESET = 'u',
        TPI_PUMP_PRESET_E = 'v',
        /// <summary>
        /// These two values, 128 and 129, lie just above the 0–127 ASCII range, so they cannot
        /// coincide with any letter-coded member above.
        /// </summary>
        TPI_TRANS_RETURN_DATA_1 = 128,
        TPI_TRANS_RETURN_DATA_2 = 129,
    }
}

namespace PSS_Forecourt_Lib
{
    /// <summary>
    /// The delegates from here on give callback signatures, and every parameter is marked [In],
    /// meaning data flows from the COM source into the handler. ConnectionLost takes a single int
    /// APC, the same shape as UnsolAPCLoggedOn. The two delegate types are still distinct, so an
    /// instance of one cannot be assigned to the other.
    /// </summary>
    [System.Runtime.InteropServices.TypeIdentifier("9c255613-c1b0-11d3-bcdc-005004125a39", "PSS_Forecourt_Lib._IForecourtEvents_ConnectionLostEventHandler")]
    public delegate void _IForecourtEvents_ConnectionLostEventHandler([System.Runtime.InteropServices.In()]
int APC);

}

namespace PSS_Forecourt_Lib
{
    /// <summary>
    /// The operation mode number arrives as a raw byte with no enum to check it against. The time
    /// of the change comes as an ITimeStamp, readable only through its getters.
    /// </summary>
    [System.Runtime.InteropServices.TypeIdentifier("9c255613-c1b0-11d3-bcdc-005004125a39", "PSS_Forecourt_Lib._IForecourtEvents_FcOperationModeChangedEventHandler")]
    public delegate void _IForecourtEvents_FcOperationModeChangedEventHandler([System.Runtime.InteropServices.In()]
byte FcOperationModeNo, [System.Runtime.InteropServices.In()]
[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)]
PSS_Forecourt_Lib.ITimeStamp TimeStamp);

}

namespace PSS_Forecourt_Lib
{
    [System.Runtime.InteropServices.TypeIdentifier("9c255613-c1b0-11d3-bcdc-005004125a39", "PSS_Forecourt_Lib._IForecourtEvents_FcStatusChangedEventHandler")]
    public delegate void _IForecourtEvents_FcStatusChangedEventHandler([System.Runtime.InteropServices.In()]
[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)]
FcStatus FcStatus);

}

namespace PSS_Forecourt_Lib
{
    /// <summary>
    /// This parameterless delegate and those for price-pole, tank-gauge, terminal and wash-point
    /// configuration report only that a change happened; a handler has to read any new
    /// configuration itself.
    /// </summary>
    [System.Runtime.InteropServices.TypeIdentifier("9c255613-c1b0-11d3-bcdc-005004125a39", "PSS_Forecourt_Lib._IForecourtEvents_FuellingPointCfgChangedEventHandler")]
    public delegate void _IForecourtEvents_FuellingPointCfgChangedEventHandler();

}

namespace PSS_Forecourt_Lib
{
    /// <summary>
    /// Only MainState is typed, as FpMainStates. ActSmId, SubState and LockId arrive as raw bytes
    /// with no enum declared for them.
    /// </summary>
    [System.Runtime.InteropServices.TypeIdentifier("9c255613-c1b0-11d3-bcdc-005004125a39", "PSS_Forecourt_Lib._IForecourtEvents_FuellingPointStatusChangedEventHandler")]
    public delegate void _IForecourtEvents_FuellingPointStatusChangedEventHandler([System.Runtime.InteropServices.In()]
[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)]
FuellingPoint Fp, [System.Runtime.InteropServices.In()]
byte ActSmId, [System.Runtime.InteropServices.In()]
PSS_Forecourt_Lib.FpMainStates MainState, [System.Runtime.InteropServices.In()]
byte SubState, [System.Runtime.InteropServices.In()]
byte LockId);

}

namespace PSS_Forecourt_Lib
{
    /// <summary>
    /// This delegate and the Unsup transaction delegate have identical parameter lists, so one
    /// method can be subscribed through both, though the two delegate types are not
    /// interchangeable.
    /// </summary>
    [System.Runtime.InteropServices.TypeIdentifier("9c255613-c1b0-11d3-bcdc-005004125a39", "PSS_Forecourt_Lib._IForecourtEvents_FuellingPointTransactionChangedEventHandler")]
    public delegate void _IForecourtEvents_FuellingPointTransactionChangedEventHandler([System.Runtime.InteropServices.In()]
[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)]
FuellingPoint Fp, [System.Runtime.InteropServices.In()]
[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)]
FuellingPointTransactionCollection TransCollection);

}

namespace PSS_Forecourt_Lib
{
    /// <summary>
    /// No enum is declared for any of the four rejection fields, so each reaches the handler as a
    /// plain number between 0 and 255.
    /// </summary>
    [System.Runtime.InteropServices.TypeIdentifier("9c255613-c1b0-11d3-bcdc-005004125a39", "PSS_Forecourt_Lib._IForecourtEvents_MessageRejectedEventHandler")]
    public delegate void _IForecourtEvents_MessageRejectedEventHandler([System.Runtime.InteropServices.In()]
byte MsgCode, [System.Runtime.InteropServices.In()]
byte MsgSubcode, [System.Runtime.InteropServices.In()]
byte RejectCode, [System.Runtime.InteropServices.In()]
byte RejectInfo);

}

namespace PSS_Forecourt_Lib
{
    [System.Runtime.InteropServices.TypeIdentifier("9c255613-c1b0-11d3-bcdc-005004125a39", "PSS_Forecourt_Lib._IForecourtEvents_PricePoleCfgChangedEventHandler")]
    public delegate void _IForecourtEvents_PricePoleCfgChangedEventHandler();

}

namespace PSS_Forecourt_Lib
{
    /// <summary>
    /// Follows the fuelling-point status shape with a PricePole and PpMainStates but has no lock
    /// id, and SubState is a raw byte.
    /// </summary>
    [System.Runtime.InteropServices.TypeIdentifier("9c255613-c1b0-11d3-bcdc-005004125a39", "PSS_Forecourt_Lib._IForecourtEvents_PricePoleStatusChangedEventHandler")]
    public delegate void _IForecourtEvents_PricePoleStatusChangedEventHandler([System.Runtime.InteropServices.In()]
[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)]
PricePole Pp, [System.Runtime.InteropServices.In()]
PSS_Forecourt_Lib.PpMainStates MainState, [System.Runtime.InteropServices.In()]
byte SubState);

}

namespace PSS_Forecourt_Lib
{
    /// <summary>
    /// DeliveryReportSeqNo is a byte, so it can hold only 0–255. StatusFlags is a raw byte, and the
    /// tank gauges come as a collection interface alongside them.
    /// </summary>
    [System.Runtime.InteropServices.TypeIdentifier("9c255613-c1b0-11d3-bcdc-005004125a39", "PSS_Forecourt_Lib._IForecourtEvents_SiteDeliveryStatusChangedEventHandler")]
    public delegate void _IForecourtEvents_SiteDeliveryStatusChangedEventHandler([System.Runtime.InteropServices.In()]
byte StatusFlags, [System.Runtime.InteropServices.In()]
byte DeliveryReportSeqNo, [System.Runtime.InteropServices.In()]
[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)]
TankGaugeCollection TankGauges);

}

namespace PSS_Forecourt_Lib
{
    [System.Runtime.InteropServices.TypeIdentifier("9c255613-c1b0-11d3-bcdc-005004125a39", "PSS_Forecourt_Lib._IForecourtEvents_TankGaugeCfgChangedEventHandler")]
    public delegate void _IForecourtEvents_TankGaugeCfgChangedEventHandler();

}

namespace PSS_Forecourt_Lib
{
    /// <summary>
    /// AlarmStatus is an int while Status is a byte, so the alarm field can carry up to 32 bits
    /// against Status's 8.
    /// </summary>
    [System.Runtime.InteropServices.TypeIdentifier("9c255613-c1b0-11d3-bcdc-005004125a39", "PSS_Forecourt_Lib._IForecourtEvents_TankGaugeStatusChangedEventHandler")]
    public delegate void _IForecourtEvents_TankGaugeStatusChangedEventHandler([System.Runtime.InteropServices.In()]
[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)]
TankGauge Tg, [System.Runtime.InteropServices.In()]
PSS_Forecourt_Lib.TgMainStates MainState, [System.Runtime.InteropServices.In()]
byte Status, [System.Runtime.InteropServices.In()]
int AlarmStatus);

}

namespace PSS_Forecourt_Lib
{
    /// <summary>
    /// This callback and the debug one each carry a single BSTR, which is marshalled to a .NET
    /// string before the handler runs.
    /// </summary>
    [System.Runtime.InteropServices.TypeIdentifier("9c255613-c1b0-11d3-bcdc-005004125a39", "PSS_Forecourt_Lib._IForecourtEvents_TcpIpDiagnosticInfoEventHandler")]
    public delegate void _IForecourtEvents_TcpIpDiagnosticInfoEventHandler([System.Runtime.InteropServices.In()]
[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)]
string Str);

}

namespace PSS_Forecourt_Lib
{
    /// <summary>
    /// Hands over a Terminal together with its TermValidationStatus, both as COM interface
    /// pointers. Each parameter shares its type's name, which C# permits.
    /// </summary>
    [System.Runtime.InteropServices.TypeIdentifier("9c255613-c1b0-11d3-bcdc-005004125a39", "PSS_Forecourt_Lib._IForecourtEvents_TermValidationStatusChangedEventHandler")]
    public delegate void _IForecourtEvents_TermValidationStatusChangedEventHandler([System.Runtime.InteropServices.In()]
[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)]
Terminal Terminal, [System.Runtime.InteropServices.In()]
[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)]
TermValidationStatus TermValidationStatus);

}

namespace PSS_Forecourt_Lib
{
    [System.Runtime.InteropServices.TypeIdentifier("9c255613-c1b0-11d3-bcdc-005004125a39", "PSS_Forecourt_Lib._IForecourtEvents_TerminalCfgChangedEventHandler")]
    public delegate void _IForecourtEvents_TerminalCfgChangedEventHandler();

}

namespace PSS_Forecourt_Lib
{
    /// <summary>
    /// Uses TermMainStates, whose ERROR and IDLE numbers are swapped relative to FpMainStates;
    /// SubState and ErrorState are raw bytes.
    /// </summary>
    [System.Runtime.InteropServices.TypeIdentifier("9c255613-c1b0-11d3-bcdc-005004125a39", "PSS_Forecourt_Lib._IForecourtEvents_TerminalStatusChangedEventHandler")]
    public delegate void _IForecourtEvents_TerminalStatusChangedEventHandler([System.Runtime.InteropServices.In()]
[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)]
Terminal Terminal, [System.Runtime.InteropServices.In()]
PSS_Forecourt_Lib.TermMainStates MainState, [System.Runtime.InteropServices.In()]
byte SubState, [System.Runtime.InteropServices.In()]
byte ErrorState);

}

namespace PSS_Forecourt_Lib
{
    [System.Runtime.InteropServices.TypeIdentifier("9c255613-c1b0-11d3-bcdc-005004125a39", "PSS_Forecourt_Lib._IForecourtEvents_UnsolAPCLoggedOnEventHandler")]
    public delegate void _IForecourtEvents_UnsolAPCLoggedOnEventHandler([System.Runtime.InteropServices.In()]
int APC);

}

namespace PSS_Forecourt_Lib
{
    /// <summary>
    /// The message arrives by reference as an untyped System.Array, and nothing here fixes its
    /// element type or length. A handler has to check both before indexing.
    /// </summary>
    [System.Runtime.InteropServices.TypeIdentifier("9c255613-c1b0-11d3-bcdc-005004125a39", "PSS_Forecourt_Lib._IForecourtEvents_UnsolMessageReceivedEventHandler")]
    public delegate void _IForecourtEvents_UnsolMessageReceivedEventHandler([System.Runtime.InteropServices.In()]
ref System.Array Message);
}

namespace PSS_Forecourt_Lib
{
    [System.Runtime.InteropServices.TypeIdentifier("9c255613-c1b0-11d3-bcdc-005004125a39", "PSS_Forecourt_Lib._IForecourtEvents_UnsupFuellingPointTransactionChangedEventHandler")]
    public delegate void _IForecourtEvents_UnsupFuellingPointTransactionChangedEventHandler([System.Runtime.InteropServices.In()]
[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)]
FuellingPoint Fp, [System.Runtime.InteropServices.In()]
[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)]
FuellingPointTransactionCollection TransCollection);

}

namespace PSS_Forecourt_Lib
{
    [System.Runtime.InteropServices.TypeIdentifier("9c255613-c1b0-11d3-bcdc-005004125a39", "PSS_Forecourt_Lib._IForecourtEvents_WashPointCfgChangedEventHandler")]
    public delegate void _IForecourtEvents_WashPointCfgChangedEventHandler();

}

namespace PSS_Forecourt_Lib
{
    /// <summary>
    /// The status comes as a WpStatus interface object, unlike the fuelling-point, price-pole and
    /// tank-gauge status callbacks, which pass a main-state enum plus bytes.
    /// </summary>
    [System.Runtime.InteropServices.TypeIdentifier("9c255613-c1b0-11d3-bcdc-005004125a39", "PSS_Forecourt_Lib._IForecourtEvents_WashPointStatusChangedEventHandler")]
    public delegate void _IForecourtEvents_WashPointStatusChangedEventHandler([System.Runtime.InteropServices.In()]
[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)]
WashPoint Wp, [System.Runtime.InteropServices.In()]
[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)]
WpStatus WpStatus);

}

namespace PSS_Forecourt_Lib
{
    [System.Runtime.InteropServices.TypeIdentifier("9c255613-c1b0-11d3-bcdc-005004125a39", "PSS_Forecourt_Lib._IForecourtEvents_debugEventHandler")]
    public delegate void _IForecourtEvents_debugEventHandler([System.Runtime.InteropServices.In()]
[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)]
string debugstr);

}
