/*
 * Defines a set of message kinds as a plain enum with no explicit values or attributes.
 */
namespace MelriVik.NAV.Opos
{
    public enum IFSFMessageType
    {
        /// <summary>
        /// Values follow declaration order, so Logon is 0 and GetDispenserLimits is 29; inserting
        /// or reordering members shifts every later value wherever values are stored or cast.
        /// </summary>
        Logon,
        Logoff,
        Heartbeat,
        FPConfiguration,
        GetFPStateRequest,
        LockFuelSaleTrx,
        UnLockFuelSaleTrx,
        ClearFuelSaleTrx,
        StopForecourt,
        StartForecourt,
        CloseDevice,
        OpenDevice,
        Authorize,
        TerminateFuelling,
        GetAvailableFuelSaleTrxs,
        GetFuelSalesTrxDetails,
        GetModeTable,
        GetProductTable,
        GetDispenserConfig,
        GetCountrySettings,
        GetTLGConfig,
        GetFpModeRequest,
        SuspendFuelling,
        ResumeFuelling,
        ChangeFuelPrice,
        ReserveFuellingPoint,
        FreeFuellingPoint,
        GetTankData,
        GetPumpTotals,
        GetDispenserLimits,
    }
}
