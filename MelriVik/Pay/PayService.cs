/*
 * Wraps a payment plugin chosen by a numeric provider id and exposes its events and settings to
 * callers. The constructor asks PluginFactory for the accessory manager, then takes the EFT device
 * and settings service from it. It then attaches handlers that forward plugin events to this
 * class's own events, and logs the plugin version. Settings reads and writes all go through the
 * shared settings service. Dispose shuts the plugin down synchronously, so it should be called
 * once the caller is finished with the payment device.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Nito.AsyncEx;
using MelveDex.Domain;
using MelveDex.Domain.EFT;
using MelveDex.Factory.Standard2;
using MelveDex.Domain.ExternalAccessoryManagement;
using MelriVik.NAV.Opos;
using NLog;

namespace MelriVik.Pay
{
    /// <summary>
    /// Owns the plugin instance created in the constructor; callers reach the device directly
    /// through the public EAM and EFT fields.
    /// </summary>
    class PayService : IDisposable
    {
        //Delegates
        public delegate void ConnectionStatusChanged(string connectionStatus);
        public delegate void PairingCodeCreated(string message);
        public delegate void ProgressUpdate(string message);

        //Events
        public event PairingCodeCreated PairingCodeCreatedEvent;
        public event ConnectionStatusChanged ConnectionStatusChangedEvent;
        public event ProgressUpdate ProgressUpdateEvent;

        //Publics
        public readonly IEAManagement EAM;
        public readonly IPED EFT;

        //Privates
        private readonly ExternalAccessoryType _paymentProvider;
        private readonly ISettingsService _settingsService;
        private readonly Logger _logger;

        //Constructors + Dispose
        public PayService(int paymentProvider, Logger logger,string deviceID)
        {
            try
            {
                _logger = logger;
                _logger.Debug($"paymentProvider: {paymentProvider}");
                _logger.Debug($"deviceID: {deviceID}");

                // The int is cast without a range check, so any value becomes an
                // ExternalAccessoryType, and the factory decides what to do with it.
                _paymentProvider = (ExternalAccessoryType)paymentProvider;

                var pluginFactory = new PluginFactory();
                // Order matters: EFT and the settings service are both obtained from EAM, so EAM
                // must exist and have its log service set first.
                EAM = pluginFactory.GetEAM(_paymentProvider, deviceID);
                EAM.SetLogService(new EFTLogService(logger));
                EFT = (IPED) EAM.GetEFT();
                _settingsService = EAM.GetSettingsService();
                // Pairing-code forwarding is wired only for plugins that implement
                // IPairOnTerminal; for other plugins, PairingCodeCreatedEvent is never raised.
                if (EAM is IPairOnTerminal)
                {
                    var eam = (IPairOnTerminal) EAM;
                    eam.PairingCodeCreated += message =>
                    {
                        // A plugin event that fires before anyone subscribes here is logged as a
                        // warning and dropped, not queued.
                        if (PairingCodeCreatedEvent == null)
                        {
                            _logger.Warn("PairingCodeCreatedEvent is null. The event can not be invoked, subscription may have failed");
                            return;
                        }
                        PairingCodeCreatedEvent(message);
                    };
                }
                EAM.ConnectionStatusChanged += connectionStatus =>
                {
                    if (ConnectionStatusChangedEvent == null)
                    {
                        _logger.Warn("ConnectionStatusChangedEvent is null. The event can not be invoked, subscription may have failed");
                        return;
                    }
                    // The status value is turned into its enum member name, so subscribers receive
                    // text; Enum.GetName returns null for a value not defined in ConnectionStatus.
                    ConnectionStatusChangedEvent(Enum.GetName(typeof(ConnectionStatus), connectionStatus));
                };
                EFT.ProgressUpdate += (message) =>
                {
                    if (ProgressUpdateEvent == null)
                    {
                        _logger.Warn("ProgressUpdateEvent is null. The event can not be invoked, subscription may have failed");
                        return;
                    }
                    ProgressUpdateEvent(message);
                };

                _logger.Debug("------------------------------");
                // Throws if the settings list has no MelveDexVersion entry, which makes
                // construction fail after the handlers are already attached.
                _logger.Debug("LS Pay version: " + GetMelveDexVersion().Value);
                _logger.Debug("LS Pay payment service provider: " + Enum.GetName(typeof(ExternalAccessoryType), paymentProvider));
                _logger.Debug("------------------------------");

            }
            catch (Exception ex)
            {
                _logger.Error(ex);
                throw;
            }
        }

        #region Public Methods
        
        public List<Setting> GetSettings()
        {
            _logger.Debug("");
            try
            {
                // A null result from the service becomes an empty list, so callers can use Find on
                // the result without a null check.
                return _settingsService.GetAllSettings() ?? Enumerable.Empty<Setting>().ToList();
            }
            catch (Exception e)
            {
                _logger.Error(e);
                throw;
            }
        }
        public void UpdateSettings(List<Setting> settings)
        {
            try
            {
                _logger.Debug("Settings:");
                // The current values are fetched once, so each incoming setting is compared
                // against the state from before this call.
                var current = GetSettings();
                foreach (var setting in settings)
                {
                    var s = current.Find(x => x.Key == setting.Key);
                    // Read-only settings are skipped with a warning and are not treated as errors.
                    if (s.IsReadOnly)
                    {
                        _logger.Warn($"\t{s.Key} is ReadOnly, it will not be updated.");
                        continue;
                    }
                    try
                    {
                        // The service is called only when the value differs, so unchanged settings
                        // cause no write but are still logged.
                        if (!setting.Value.Equals(s.Value))
                            _settingsService.UpdateValue(setting.Key, setting.Value);

                        _logger.Debug($"\t{setting.Key} : {(setting.SensitiveData ? "**********" : setting.Value)} - {setting.Description}");
                    }
                    catch (Exception ex)
                    {
                        // A failure on one setting is logged and swallowed, so the loop goes on
                        // with the rest; sensitive values are masked in both log lines.
                        _logger.Error($"Error when updating setting: {setting.Key} to {(setting.SensitiveData ? "**********" : setting.Value)}");
                        _logger.Error(" - " + ex.Message);
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Error(e);
                throw;
            }
        }
        public void UpdateSetting(SettingType key, object value)
        {
            try
            {
                // Unlike UpdateSettings, a failure here is rethrown to the caller after logging.
                _settingsService.UpdateValue(key, value);
                _logger.Debug($"\t{key} : {value}");
            }
            catch (Exception ex)
            {
                _logger.Error($"Error when updating setting: {key} to {value}");
                _logger.Error(" - " + ex.Message);
                throw;
            }
        }

        #endregion
        #region <Support Methods>
        
        private Setting GetMelveDexVersion()
        {
            try
            {
                // First throws InvalidOperationException when no MelveDexVersion entry exists; it
                // is logged and rethrown.
                return _settingsService.GetAllSettings().First(x => x.Key == SettingType.MelveDexVersion);
            }
            catch (Exception e)
            {
                _logger.Error(e);
                throw;
            }
        }

        #endregion

        #region Dispose

        public void Dispose()
        {
            // With provider None, no plugin termination is attempted.
            if (_paymentProvider == ExternalAccessoryType.None)
                return;

            // AsyncContext.Run blocks the caller until TerminateAsync completes, which lets the
            // synchronous Dispose wait for the async shutdown.
            AsyncContext.Run(async () => await EAM.TerminateAsync());
        }

        #endregion

    }
}
