/*
 * Registers the plugin's nine settings on the service passed in, each with a setting type, a
 * description, a default value, a data type and a validator. It then returns that same service,
 * which EAManagement keeps and passes to the DAL and to request building; EFT also reads the
 * receipt width from it.
 */
using MelveDex.Core;
using MelveDex.Domain;
using MelveDex.Domain.ExternalAccessoryManagement;
using System;

namespace MelveDex.Plugin.Sybeno.Turkey.IDP
{
    static class Settings
    {
        internal static ISettingsService CreateSettings(ISettingsService settingsService)
        {
            // The description's validator returns false for every value it is given.
            settingsService.AddSetting(new Setting(SettingType.Device_PluginDescription, "Plugin Description", "Sybeno for Turkey without fiscalization", DataType.String, (value) => { return false; }, true, false, true));
            // The release date defaults to DateTime.MinValue.
            settingsService.AddSetting(new Setting(SettingType.Misc_PluginReleaseDate, "Release date", DateTime.MinValue, DataType.Date, SettingsService.ValidateDate, true, false, true));
            settingsService.AddSetting(new Setting(SettingType.CapitaCom_USB, "Use USB connection. If set to true, the IP and MainPort settings are ignored", false, DataType.Bool, SettingsService.ValidateBool, true, false, false));
            settingsService.AddSetting(new Setting(SettingType.CapitaCom_COMPort, "COM port of terminal (ex. 'COM5'), used when USB Connection is set to true", "COM5", DataType.String, SettingsService.ValidateCOMPort, true, false, false));
            settingsService.AddSetting(new Setting(SettingType.CapitaCom_IpAdress, "IP address of device", "192.168.3.21", DataType.String, SettingsService.ValidateIP, true, false, false));
            settingsService.AddSetting(new Setting(SettingType.CapitaCom_MainPort, "Network Port number on the terminal", 7500, DataType.Int, SettingsService.ValidatePort, true, false, false));
            settingsService.AddSetting(new Setting(SettingType.CapitaCom_TerminalId, "Terminal ID", "00B14110", DataType.String, SettingsService.ValidateTerminalId, true, false, false));
            // The company hash is checked with the same validator as the terminal id.
            settingsService.AddSetting(new Setting(SettingType.CapitaCom_CompanyHash, "Company Hash", "<COMPANY_HASH>", DataType.String, SettingsService.ValidateTerminalId, true, false, false));
            // EFT reads this width to draw the Z report's dashed line and to build receipts for
            // banks that failed.
            settingsService.AddSetting(new Setting(SettingType.Misc_ReceiptLineWidth, "Number of characters in the receipt line", 44, DataType.Int, SettingsService.ValidateReceiptLineWidth, true, false, false));

            // The same instance is returned, so the caller's reference now holds all nine
            // settings.
            return settingsService;
        }
    }
}
