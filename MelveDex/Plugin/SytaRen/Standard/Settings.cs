/*
 * Registers the SytaRen standard plugin's six settings on the given settings service and returns
 * that same instance. Two entries describe the plugin, and four configure the link: connection
 * type, IP address, port and socket timeout, with defaults of TCP, the loopback address, port
 * 40001 and 90 seconds. Validation is handed to shared SettingsService validators, except for
 * connection type, which has its own.
 */
using System;
using MelveDex.Core;
using MelveDex.Domain;
using MelveDex.Domain.ExternalAccessoryManagement;

namespace MelveDex.Plugin.SytaRen.Standard
{
    internal static class Settings
    {
        internal static ISettingsService CreateSettings(ISettingsService settingsService)
        {
            settingsService.AddSetting(
                new Setting(SettingType.PluginDescriptionSettingType, "Plugin Description",
                    "SytaRen stationary can connect through TCP connection or with USB. Both connections require the PC it is setup on to install drivers.",
                    DataType.String,
                    value => false,
                    true, false, true));

            settingsService.AddSetting(
                new Setting(SettingType.ReleaseDateSettingType, "Release date", new DateTime(2019, 01, 22),
                    DataType.Date,
                    SettingsService.ValidateDate, true, false,
                    true));

            //Standard specific settings
            settingsService.AddSetting(
                new Setting(SettingType.ConnectionType, "Connection type", ConnectionType.TCP, DataType.ConnectionType,
                    ValidateConnectionType, true, false, false));

            settingsService.AddSetting(
                new Setting(SettingType.IP, "IP Address", "127.0.0.1", DataType.String,
                    SettingsService.ValidateIP, true, false, false));

            settingsService.AddSetting(
                new Setting(SettingType.Port, "Port", 40001, DataType.Int,
                    SettingsService.ValidatePort, true, false, false));

            settingsService.AddSetting(
                new Setting(SettingType.Timeout, "Socket timeout in seconds", 90, DataType.Int,
                    SettingsService.ValidateTimeout, false, false, false));
            
            return settingsService;
        }

        /// <summary>
        /// Accepts an enum name or a numeric string, since Enum.TryParse takes both, but a value
        /// that parses yet is not TCP or USB is still refused. Failure is signalled by throwing
        /// EAException with UnknownConnectionType, never by returning false.
        /// </summary>
        private static bool ValidateConnectionType(object type)
        {
            if (!Enum.TryParse(type.ToString(), out ConnectionType actualType))
            {
                PluginLogger.Log(LoggingLevel.Error, $"Could not parse type to ConnectionType, type: {type}");
                throw new EAException(EAException.EAErrorCode.UnknownConnectionType,
                    "Could not parse ConnectionType");
            }

            if (actualType != ConnectionType.TCP && actualType != ConnectionType.USB)
            {
                PluginLogger.Log(LoggingLevel.Error,
                    $"SytaRen standard only supports USB or TCP connection, type: {type}");
                throw new EAException(EAException.EAErrorCode.UnknownConnectionType,
                    $"SytaRen standard only supports USB or TCP connection. Received: {type}");
            }

            return true;
        }
    }
}
