/*
 * Connects the plugin to a Payworks terminal through a PosClient built from stored settings, and
 * tracks the resulting connection status. InitAsync reads the terminal address, login name,
 * environment and merchant credentials from the settings service. It then blocks a pool thread
 * until the ConnectAndLogin callback reports devices or an error. Every status change goes through
 * OnConnectionStatusChanged, which updates the cached status that GetConnectionStatusAsync returns
 * and raises ConnectionStatusChanged only on real changes. GetEFT hands this instance to EFT, so
 * the PosClient and CurrentDevice set here are shared with it.
 */
using MelveDex.Core;
using MelveDex.Domain;
using MelveDex.Domain.EFT;
using MelveDex.Domain.ExternalAccessoryManagement;
using Payworks.PayClient;
using Payworks.PayClient.Devices;
using Device = Payworks.PayClient.Devices.Device; // the framework also holds a Device (MelveDex.Domain.EFT)
using Payworks.PayClient.FrameworkBridge;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MelveDex.Plugin.PayWorks.Standard
{
    // This class in responsible for managing the pairing/connection with external accessories
    public class EAManagement : IEAManagement
    {
        /// <summary>
        /// Null until InitAsync creates it; TerminateAsync uses a null-conditional call, so it can
        /// run before any client exists.
        /// </summary>
        public PosClient PosClient;
        public event ConnectionStatusChanged ConnectionStatusChanged;
        private readonly ISettingsService settingsService;
        /// <summary>
        /// Holds the last status passed to OnConnectionStatusChanged and is what
        /// GetConnectionStatusAsync returns.
        /// </summary>
        private ConnectionStatus connectionStatus;
        /// <summary>
        /// Carries the SDK error message out of the ConnectAndLogin callback to the code in
        /// InitAsync that waits on the callback.
        /// </summary>
        private string errorInEvent;
        public Device CurrentDevice { get; set; }

        public EAManagement(string id)
        {
            // The id is appended to the settings name, so instances created with different ids
            // read separate stored settings.
            settingsService = Settings.CreateSettings(new SettingsService("MelveDex.Plugin.Payworks.Windows-"+id));
        }

        public async Task InitAsync()
        {
            PluginLogger.Log(LoggingLevel.VERBOSE, "InitAsync()");
            PluginLogger.Log(LoggingLevel.VERBOSE, "Plugin: Payworks");

            try
            {
                await Task.Run(() =>
                {
                    // Cleared first so an error left from an earlier InitAsync call does not make
                    // this attempt fail.
                    errorInEvent = null;
                    OnConnectionStatusChanged(ConnectionStatus.DISCONNECTED);

                    var terminalIp = settingsService.GetValueString(SettingType.TERMINALIP);
                    var terminalName = settingsService.GetValueString(SettingType.TERMINALELOGINNAME);
                    // An unsupported environment name throws EAException here, before any
                    // PosClient is created; the catch at the end of InitAsync only logs it.
                    var terminalEnvironment = StringToEnvironemnet(settingsService.GetValueString(SettingType.ENVIRONMENT));
                    PosClient = new PosClient(settingsService.GetValueString(SettingType.MERCHANTTOKEN), settingsService.GetValueInt(SettingType.MERCHANTID));
                    var terminalTask = new TaskCompletionSource<Device>();

                    // Method to connect to a terminal.
                    PosClient.ConnectAndLogin(terminalIp, terminalName, terminalEnvironment,
                        (devices, error) =>
                        {
                            if (error != null)
                            {
                                OnConnectionStatusChanged(ConnectionStatus.DISCONNECTED);
                                PluginLogger.Log(LoggingLevel.INFORMATION, "Failed to connect, Check if the PayServer is On: " + error?.DeveloperMessage);
                                errorInEvent = error.Message;
                                // Completing with null releases the blocked wait below; because
                                // errorInEvent is already set, the check after the wait throws
                                // instead of reading the null device.
                                terminalTask.SetResult(null);
                            }
                            else
                            {
                                OnConnectionStatusChanged(ConnectionStatus.CONNECTED);
                                terminalTask.SetResult(devices[2]);
                            }
                        });

                    // We must wait at least until the callback of ConnectAndLogin in order to proceed.
                    // Best way to do this in a structured and safe way is by using TaskCompletionSource
                    CurrentDevice = terminalTask.Task.Result;
                    // A non-null message means the callback took the error branch, so
                    // CurrentDevice is null at this point.
                    if(errorInEvent != null)
                    {
                        PluginLogger.Log(LoggingLevel.EXCEPTION, "Error in InitAsync: " + errorInEvent);
                        OnConnectionStatusChanged(ConnectionStatus.DISCONNECTED);
                        throw new EAException(EAException.EAErrorCode.EA_SDK_ERROR, "Could not establish connection with the terminal");    
                    }
                    PluginLogger.Log(LoggingLevel.INFORMATION, "connected to server. Device: " + CurrentDevice.Name);
                });
            }
            catch (Exception e)
            {
               // Any exception from the task, including the EAException thrown above or a settings
               // error, is logged here and not rethrown. InitAsync therefore completes normally,
               // and callers learn of a failure only through the connection status.
               PluginLogger.Log(LoggingLevel.EXCEPTION, "Exception in InitAsync() e: " + e?.ToString());
            }
        }

        public Task TerminateAsync()
        {
            PluginLogger.Log(LoggingLevel.VERBOSE, "TerminateAsync()");
            return Task.Run(() =>
            {
                // The status changes before Disconnect is called, so listeners see DISCONNECTED
                // even if Disconnect then reports an error.
                OnConnectionStatusChanged(ConnectionStatus.DISCONNECTED);
                CurrentDevice = null;
                PosClient?.Disconnect((error) =>
                {
                    PluginLogger.Log(LoggingLevel.INFORMATION, "Failed to disconnect from PosClient: " + error?.Message);
                });
            });
        }

        public Task<ConnectionStatus> GetConnectionStatusAsync()
        {
            PluginLogger.Log(LoggingLevel.VERBOSE, "GetConnectionStatusAsync()");
            return Task.Run(() => connectionStatus);
        }

        public IEFT GetEFT()
        {
            PluginLogger.Log(LoggingLevel.VERBOSE, "GetEFT()");
            // Each call builds a new EFT around this instance, so it uses whatever PosClient and
            // CurrentDevice are current at the time.
            return new EFT(this);
        }

        public async Task<List<InterfaceTypes>> GetPluginFeaturesAsync()
        {
            PluginLogger.Log(LoggingLevel.VERBOSE, "GetPluginFeaturesAsync()");
            return await InterfaceService.GetTypesAsync(this);
        }

        public ISettingsService GetSettingsService()
        {
            PluginLogger.Log(LoggingLevel.VERBOSE, "GetSettings()");
            return settingsService;
        }

        // Add LogService to logger
        public void SetLogService(ILogService logService)
        {
            PluginLogger.SetLogService(logService);
        }

        private Payworks.PayClient.Environment StringToEnvironemnet(string env)
        {
            // Matching is case-insensitive through ToUpper. For example, "live" becomes LIVE, and
            // "UNKNOWN" maps to MOCK just as "MOCK" does.
            switch (env.ToUpper())
            {
                case "UNKNOWN": return Payworks.PayClient.Environment.MOCK;
                case "TEST": return Payworks.PayClient.Environment.TEST;
                case "TEST_FIXED": return Payworks.PayClient.Environment.TEST_FIXED;
                case "LIVE": return Payworks.PayClient.Environment.LIVE;
                case "LIVE_FIXED": return Payworks.PayClient.Environment.LIVE_FIXED;
                case "JUNGLE": return Payworks.PayClient.Environment.JUNGLE;
                case "MOCK": return Payworks.PayClient.Environment.MOCK;
                default:
                    PluginLogger.Log(LoggingLevel.EXCEPTION, "Wrong Environment sent in settings");
                    throw new EAException(EAException.EAErrorCode.SETTINGS_ERROR, "Environment " + env + " is not supported");

            }
        }

        public void OnConnectionStatusChanged(ConnectionStatus status)
        {
            // Identical statuses are dropped, so the repeated DISCONNECTED calls in InitAsync
            // raise the event at most once.
            if (status != connectionStatus)
            {
                PluginLogger.Log(LoggingLevel.DEBUG, "Connection status changed to: " + status);
                connectionStatus = status;
                ConnectionStatusChanged?.Invoke(status);
            }
        }
    }
}
