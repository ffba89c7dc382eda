/*
 * Relays messages and connection-status changes from the terminal bridge to handlers the caller
 * supplies. The constructor subscribes the two handlers to the public events. Each On... method
 * writes an Information log entry before raising its event, so the log line is written even when
 * no handler is attached.
 */
using MelveDex.Domain;
using MelveDex.Domain.ExternalAccessoryManagement;

namespace MelveDex.Plugin.Nets.Standard.ComBridge
{

    public delegate void ComBridgeEventHandler(string message);

    public delegate void ComBridgeConnectEventHandler(ConnectionStatus connectionStatus);

    public class ComBridgeEvent
    {
        public event ComBridgeEventHandler ComBridgeEvents;
        public event ComBridgeConnectEventHandler ComBridgeConnectEvents;

        /// <summary>
        /// Handlers are added, not replaced. A null argument adds nothing, so that event stays
        /// empty and the null check skips raising it.
        /// </summary>
        public ComBridgeEvent(ComBridgeEventHandler OnEventActivated, ComBridgeConnectEventHandler OnConnectEventActivated)
        {
            ComBridgeEvents += OnEventActivated;
            ComBridgeConnectEvents += OnConnectEventActivated;
        }

        public void OnComBridgeEventActivated(string message)
        {
            PluginLogger.Log(LoggingLevel.Information, string.Format("Event from the ComBridge library activated: message={0}", message));
            ComBridgeEvents?.Invoke(message);
        }

        public void OnComBridgeConnectEventActivated(ConnectionStatus connectionStatus)
        {
            PluginLogger.Log(LoggingLevel.Information, string.Format("Event from the ComBridge library activated: connectionStatus={0}", connectionStatus));
            ComBridgeConnectEvents?.Invoke(connectionStatus);
        }
    }
}
