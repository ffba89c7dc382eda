/*
 * Registers the plugin's seven settings on the given settings service, each with a label, default,
 * data type and validator, and returns that same service. The print-on-terminal flag is the value
 * that EFT.IsReceiptInResponse inverts. The merchant number uses the local ValidateMerchantID rule
 * instead of a shared SettingsService validator.
 */
using MelveDex.Core;
using MelveDex.Domain;
using MelveDex.Domain.ExternalAccessoryManagement;
using System;

namespace MelveDex.Plugin.EFTPosNZ
{
    internal static class Settings
    {
        internal static ISettingsService CreateSettings(ISettingsService settingsService)
        {
            // The description's validator returns false for any value.
            settingsService.AddSetting(new Setting(SettingType.PluginDescription, "Plugin Description","EFT Pos NZ stationary can connect through a TCP/IP connection.", DataType.String, (value) => false, true, false, true));
            settingsService.AddSetting(new Setting(SettingType.PluginReleaseDate,"Release date", new DateTime(2021, 8, 23), DataType.DateTime, SettingsService.ValidateDate, true, false, true));
            settingsService.AddSetting(new Setting(SettingType.EFTPOSNZ_IP_ADDRESS, "IP Address", "10.160.244.144", DataType.String, SettingsService.ValidateIP, true, false, false));
            settingsService.AddSetting(new Setting(SettingType.PORT_NUMBER, "Port Number", 4444, DataType.Int, SettingsService.ValidatePort, true, false, false));
            settingsService.AddSetting(new Setting(SettingType.TIMEOUT, "Timeout in seconds", 90, DataType.Int, SettingsService.ValidateTimeout, true, false, false));
            settingsService.AddSetting(new Setting(SettingType.MerchantId, "Merchant Number (1-8)", 1, DataType.Int, ValidateMerchantID, true, false, false));
            settingsService.AddSetting(new Setting(SettingType.EFTPOSNZ_PRINT_ON_TERMINAL, "Print on terminal", true, DataType.Bool, SettingsService.ValidateBool, true, false, false));
            return settingsService;
        }

        /// <summary>
        /// Accepts anything whose text parses as an int from 1 to 8 inclusive: 1 and "8" pass,
        /// while 0, 9 and "abc" fail.
        /// </summary>
        private static bool ValidateMerchantID(object id)
        {
            int testID;
            var res = int.TryParse(id.ToString(), out testID);
            if(res && (testID >= 1 && testID <= 8))
            {
                return true;
            }
            return false;
        }
    }
}
