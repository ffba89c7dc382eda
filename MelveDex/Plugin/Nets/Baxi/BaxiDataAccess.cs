/*
 * Wraps one BAXI control: it builds the control from settings, routes its events to the shared
 * EventHandler, opens and closes it, forwards administration and transfer-amount requests, and
 * reads terminal properties. LoadBaxi has to run before SendAdministrationRequest,
 * SendTransferAmountRequest, BaxiReloadRequired, GetProperties or HandleMethodRejected, because
 * those use the baxi field without a null check. A successful open only reports Connecting; the
 * later Connected or Error status arrives through the EventHandler callbacks. BaxiReloadRequired
 * compares the live control with one freshly built from current settings, so callers can tell
 * whether LoadBaxi must run again.
 */
using System;
using MelveDex.Domain;
using MelveDex.Domain.ExternalAccessoryManagement;
using BBS.BAXI;
using System.Collections.Generic;

namespace MelveDex.Plugin.Nets.Baxi
{
    class BaxiDataAccess
    {
        /// <summary>
        /// Cast to the concrete Core.SettingsService, so the constructor throws
        /// InvalidCastException if it is given any other ISettingsService implementation.
        /// </summary>
        internal Core.SettingsService settingsService;
        /// <summary>
        /// The one live control; it is null before LoadBaxi and after UnloadBaxi.
        /// </summary>
        BaxiCtrl baxi;
        /// <summary>
        /// Target of every event subscription; its taskHandler is also terminated by UnloadBaxi.
        /// </summary>
        internal EventHandler eventHandler;

        internal BaxiDataAccess(ISettingsService settingsService, EventHandler eventHandler)
        {
            this.settingsService = (Core.SettingsService)settingsService;
            this.eventHandler = eventHandler;
        }

        /// <summary>
        /// Replaces any existing control, subscribes the new one and opens it. Open returning 0
        /// means the library rejected the call: handlers are detached again, the reject info is
        /// logged and Error is returned. Any other result returns Connecting.
        /// </summary>
        internal ConnectionStatus LoadBaxi()
        {
            PluginLogger.Log(LoggingLevel.Trace, "LoadBaxi()");

            if (baxi != null)
            {
                // Handlers are detached from the old control before it is replaced, so it no
                // longer calls into the shared EventHandler.
                UnsubscribeFromAllBaxiEvents();

                if (baxi.IsOpen())
                {
                    baxi.Close();
                    baxi.Dispose();
                    baxi = null;
                }
            }

            baxi = GetNewBaxiCtrl();

            // Subscribing before Open means events raised once the control is open already reach
            // the handler.
            SubscribeToAllBaxiEvents();

            int result = baxi.Open();
            PluginLogger.Log(LoggingLevel.Info, "BaxiCtrl.Open() result: " + result);

            if (result == 0)
            {
                UnsubscribeFromAllBaxiEvents();
                // Codes 7401 to 7431 inclusive get the bad-property wording: 7420 is logged that
                // way, and 7432 gets the plain reason.
                if(baxi.MethodRejectCode >= 7401 && baxi.MethodRejectCode <= 7431)
                {
                    PluginLogger.Log(LoggingLevel.Error, "Failed to connect. Reason: Bad BAXI Property: " + baxi.MethodRejectInfo);
                }
                else
                {
                    PluginLogger.Log(LoggingLevel.Error, "Failed to connect. Reason: " + baxi.MethodRejectInfo);
                }
                return ConnectionStatus.Error;
            }

            return ConnectionStatus.Connecting;
        }

        /// <summary>
        /// Pending tasks are terminated first, then events are detached and the control is closed
        /// and disposed. The null-conditional calls let this run when nothing was loaded.
        /// </summary>
        internal void UnloadBaxi()
        {
            PluginLogger.Log(LoggingLevel.Trace, "UnloadBaxi()");

            eventHandler?.taskHandler?.TerminateAllTasks();
            UnsubscribeFromAllBaxiEvents();
            baxi?.Close();
            baxi?.Dispose();
            baxi = null;
        }

        /// <summary>
        /// The library result is returned unchanged. On 0 only a log entry is written, and the
        /// caller can then use HandleMethodRejected to turn the reject code into an exception.
        /// </summary>
        internal int SendAdministrationRequest(AdministrationArgs administrationArgs)
        {
            var result = baxi.Administration(administrationArgs);

            if (result == 0)
            {
                PluginLogger.Log(LoggingLevel.Error, string.Format("BaxiCtrl.Administration() rejected. Reject Reason: {0}. Reject Code: {1}", baxi.MethodRejectInfo, baxi.MethodRejectCode));
            }
            return result;
        }

        /// <summary>
        /// Same contract as SendAdministrationRequest: 0 means rejected, the reason and code are
        /// logged, and the raw result is returned.
        /// </summary>
        internal int SendTransferAmountRequest(TransferAmountArgs transferAmountArgs)
        {
            var result = baxi.TransferAmount(transferAmountArgs);

            if (result == 0)
            {
                PluginLogger.Log(LoggingLevel.Error, "BaxiCtrl.TransferAmount() rejected. Reject Reason: " + baxi.MethodRejectInfo + ". Reject Code: " + baxi.MethodRejectCode);
            }

            return result;
        }

        /// <summary>
        /// Builds an unopened control from current settings and compares seven connection-related
        /// fields. Any difference returns true; for example, a ComPort setting changed from 3 to 4
        /// gives true.
        /// </summary>
        internal bool BaxiReloadRequired()
        {
            var newBaxi = GetNewBaxiCtrl();
            
            return baxi.LogFilePath != newBaxi.LogFilePath ||
                   baxi.ComPort != newBaxi.ComPort ||
                   baxi.HostIpAddress != newBaxi.HostIpAddress ||
                   baxi.HostPort != newBaxi.HostPort ||
                   baxi.BaudRate != newBaxi.BaudRate ||
                   baxi.VendorInfoExtended != newBaxi.VendorInfoExtended ||
                   baxi.SocketListener != newBaxi.SocketListener;
         }
          /// <summary>
          /// Returns four entries. The TLD byte array is shown as hyphen-separated hex by
          /// BitConverter.ToString, so bytes 0x1A, 0x02 become "1A-02".
          /// </summary>
          internal Dictionary<EAMProperties, string> GetProperties()
         {
            string baxiVersion = $"BAXI = [{baxi.Version}]; ITU SW = [{baxi.TerminalSwVersion}]";
            string tldData = $"TerminalDeviceData_TLD = [{BitConverter.ToString(baxi.TerminalDeviceData_TLD)}]";

            Dictionary<EAMProperties, string> properties = new Dictionary<EAMProperties, string>()
            {
                { EAMProperties.Version, baxiVersion },
                { EAMProperties.EftTerminalModel, baxi.TermType },
                { EAMProperties.EftTerminalSerialNumber, baxi.TerminalID },
                { EAMProperties.EftTerminalData, tldData }
            };

            return properties;
        }

        /// <summary>
        /// Fixed device, driver, log-prefix and total-amount values are combined with values read
        /// from settings at call time. Every call therefore reflects the current settings, which
        /// BaxiReloadRequired depends on.
        /// </summary>
        private BaxiCtrl GetNewBaxiCtrl()
        {
            return new BaxiCtrl()
            {
                DeviceString = "Sybeno Telium",
                SerialDriver = "Nets",
                LogFilePrefix = "lspaylog",
                AlwaysUseTotalAmountInExtendedLM = 1,
                SocketListener = GetSocketListenerValue(),
                LogFilePath = settingsService.GetValueString(SettingType.DebugLogPath), 
                ComPort = settingsService.GetValueInt(SettingType.ComPort),   
                HostIpAddress = settingsService.GetValueString(SettingType.IpAddress),
                HostPort = settingsService.GetValueInt(SettingType.Port),
                BaudRate = settingsService.GetValueInt(SettingType.BaudRate),
                VendorInfoExtended = GetVendorInfoString()
            };
        }

        /// <summary>
        /// Does nothing when no control exists. Otherwise it attaches one EventHandler method to
        /// each of the eight control events.
        /// </summary>
        private void SubscribeToAllBaxiEvents()
        {
            if (baxi == null)
            {
                return;
            }
            PluginLogger.Log(LoggingLevel.Trace, "SubscribeToAllBaxiEvents()");
            baxi.OnDisplayText += new DisplayTextEventHandler(eventHandler.HandleDisplayTextEvent);
            baxi.OnPrintText += new PrintTextEventHandler(eventHandler.HandlePrinterTextEvent);
            baxi.OnLocalMode += new LocalModeEventHandler(eventHandler.HandleLocalModeEvent);
            baxi.OnError += new BaxiErrorEventHandler(eventHandler.HandleErrorEvent);
            baxi.OnJsonReceived += new JsonReceivedHandler(eventHandler.HandleJsonReceivedEvent);
            baxi.OnStdRsp += new StdRspReceivedHandler(eventHandler.HandleStdRspEvent);
            baxi.OnTerminalReady += new TerminalReadyEventHandler(eventHandler.HandleTerminalReadyEvent);
            baxi.OnLastFinancialResult += new LastFinancialResultEventHandler(eventHandler.HandleLastFinancialResultEvent);
        }

        /// <summary>
        /// Removing with newly created delegates works because delegate equality compares target
        /// and method, so each one matches the delegate that SubscribeToAllBaxiEvents added.
        /// </summary>
        private void UnsubscribeFromAllBaxiEvents()
        {
            if (baxi == null)
            {
                return;
            }
            PluginLogger.Log(LoggingLevel.Trace, "UnsubscribeFromAllBaxiEvents()");
            baxi.OnDisplayText -= new DisplayTextEventHandler(eventHandler.HandleDisplayTextEvent);
            baxi.OnPrintText -= new PrintTextEventHandler(eventHandler.HandlePrinterTextEvent);
            baxi.OnLocalMode -= new LocalModeEventHandler(eventHandler.HandleLocalModeEvent);
            baxi.OnError -= new BaxiErrorEventHandler(eventHandler.HandleErrorEvent);
            baxi.OnJsonReceived -= new JsonReceivedHandler(eventHandler.HandleJsonReceivedEvent);
            baxi.OnStdRsp -= new StdRspReceivedHandler(eventHandler.HandleStdRspEvent);
            baxi.OnTerminalReady -= new TerminalReadyEventHandler(eventHandler.HandleTerminalReadyEvent);
            baxi.OnLastFinancialResult -= new LastFinancialResultEventHandler(eventHandler.HandleLastFinancialResultEvent);
        }

        /// <summary>
        /// Reads three settings on every call, so the vendor info in a freshly built control
        /// follows setting changes.
        /// </summary>
        private string GetVendorInfoString()
        {
            string vendorName = "NORVIDOR";
            string userApllicationVersion = settingsService.GetValueString(SettingType.VendorSoftwareVersion);
            string merchantReference = settingsService.GetValueString(SettingType.MerchantReference);
            string storeID = settingsService.GetValueString(SettingType.StoreID);
            // Fields are joined with ';' and the string ends with one, so "v1", "m", "s" give
            // "NORVIDOR;v1;m;s;".
            return String.Format("{0};{1};{2};{3};", vendorName, userApllicationVersion, merchantReference, storeID);
        }

        /// <summary>
        /// Reads the control's last reject code. Codes 7100 to 7106 other than 7105 throw an
        /// EAException; 7105 and every code outside that range return without effect. For example,
        /// 7102 and 7103 both map to EA_NoCommunication.
        /// </summary>
        internal void HandleMethodRejected()
        {
            int code = baxi.MethodRejectCode;

            //Clear text messages in the local mode state can cause error 7101, 7105 should only be given if it occured in the task request 
            //for a logged event like print report, ignore this error. It is safe to ignore.
            if (code >= 7100 && code <= 7106)
            {
                switch (code)
                {
                    case 7105:
                        break;
                    case 7100:
                        throw new EAException(EAException.EAErrorCode.EA_RequestRejected, "Processing previous command");
                    case 7101:
                        throw new EAException(EAException.EAErrorCode.EA_RequestRejected, "Unable to process command");
                    case 7102:
                    case 7103:
                        throw new EAException(EAException.EAErrorCode.EA_NoCommunication, "Could not communicate with the terminal");
                    case 7104:
                        throw new EAException(EAException.EAErrorCode.EA_RequestRejected, "Terminal busy");
                    case 7106:
                        throw new EAException(EAException.EAErrorCode.EA_RequestRejected, "Terminal has rebooted");
                }
            }
        }

        /// <summary>
        /// The comparison ignores case through ToUpper, so "eth" and "Eth" give 1, and any other
        /// value gives 0.
        /// </summary>
        private int GetSocketListenerValue()
        {
            string connectionType = settingsService.GetValueString(SettingType.ConnectionType);
            if (connectionType.ToUpper() == "ETH")
                return 1;
            else
                return 0;
        }
    }
}
