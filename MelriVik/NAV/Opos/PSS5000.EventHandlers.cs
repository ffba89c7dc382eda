/*
 * Subscribes the PSS5000 class's handlers to the events of fc, each through the delegate type that
 * PSS_Forecourt_Lib declares for that event. Every line pairs one event with one handler, named
 * fc_ followed by the event's name. Each += adds a subscription rather than replacing one, so
 * running this method twice on the same fc would make every event call its handler twice.
 */
using PSS_Forecourt_Lib;

namespace MelriVik.NAV.Opos
{
    public partial class PSS5000
    {
        /// <summary>
        /// Attaches the handlers to every event of the controller library. Connect calls this once, before logon.
        /// </summary>
        private void AddEventHandlers()
        {
            // The lines run in ordinal, case-sensitive order of event name, which is why the
            // lower-case debug comes after WashPointStatusChanged; a new event fits in by the same
            // rule.
            fc.ConnectionLost += new _IForecourtEvents_ConnectionLostEventHandler(fc_ConnectionLost);
            fc.FcOperationModeChanged += new _IForecourtEvents_FcOperationModeChangedEventHandler(fc_FcOperationModeChanged);
            fc.FcStatusChanged += new _IForecourtEvents_FcStatusChangedEventHandler(fc_FcStatusChanged);
            // Fuelling points, price poles, tank gauges, terminals and wash points each have one
            // Cfg event and one Status event, and each of these events is bound to its own
            // handler.
            fc.FuellingPointCfgChanged += new _IForecourtEvents_FuellingPointCfgChangedEventHandler(fc_FuellingPointCfgChanged);
            fc.FuellingPointStatusChanged += new _IForecourtEvents_FuellingPointStatusChangedEventHandler(fc_FuellingPointStatusChanged);
            fc.FuellingPointTransactionChanged += new _IForecourtEvents_FuellingPointTransactionChangedEventHandler(fc_FuellingPointTransactionChanged);
            fc.MessageRejected += new _IForecourtEvents_MessageRejectedEventHandler(fc_MessageRejected);
            fc.PricePoleCfgChanged += new _IForecourtEvents_PricePoleCfgChangedEventHandler(fc_PricePoleCfgChanged);
            fc.PricePoleStatusChanged += new _IForecourtEvents_PricePoleStatusChangedEventHandler(fc_PricePoleStatusChanged);
            fc.SiteDeliveryStatusChanged += new _IForecourtEvents_SiteDeliveryStatusChangedEventHandler(fc_SiteDeliveryStatusChanged);
            fc.TankGaugeCfgChanged += new _IForecourtEvents_TankGaugeCfgChangedEventHandler(fc_TankGaugeCfgChanged);
            fc.TankGaugeStatusChanged += new _IForecourtEvents_TankGaugeStatusChangedEventHandler(fc_TankGaugeStatusChanged);
            fc.TcpIpDiagnosticInfo += new _IForecourtEvents_TcpIpDiagnosticInfoEventHandler(fc_TcpIpDiagnosticInfo);
            fc.TermValidationStatusChanged += new _IForecourtEvents_TermValidationStatusChangedEventHandler(fc_TermValidationStatusChanged);
            fc.TerminalCfgChanged += new _IForecourtEvents_TerminalCfgChangedEventHandler(fc_TerminalCfgChanged);
            fc.TerminalStatusChanged += new _IForecourtEvents_TerminalStatusChangedEventHandler(fc_TerminalStatusChanged);
            fc.UnsolAPCLoggedOn += new _IForecourtEvents_UnsolAPCLoggedOnEventHandler(fc_UnsolAPCLoggedOn);
            fc.UnsolMessageReceived += new _IForecourtEvents_UnsolMessageReceivedEventHandler(fc_UnsolMessageReceived);
            // UnsupFuellingPointTransactionChanged is a separate event from
            // FuellingPointTransactionChanged above, and it has its own handler.
            fc.UnsupFuellingPointTransactionChanged += new _IForecourtEvents_UnsupFuellingPointTransactionChangedEventHandler(fc_UnsupFuellingPointTransactionChanged);
            fc.WashPointCfgChanged += new _IForecourtEvents_WashPointCfgChangedEventHandler(fc_WashPointCfgChanged);
            fc.WashPointStatusChanged += new _IForecourtEvents_WashPointStatusChangedEventHandler(fc_WashPointStatusChanged);
            fc.debug += new _IForecourtEvents_debugEventHandler(fc_debug);
        }
    }
}
