/*
 * Registers seven terminal settings on the given settings service and returns that same service.
 * Each entry gets a description, a default value, a data type and a validator from
 * SettingsService.
 */
using MelveDex.Core;
using MelveDex.Domain;
using MelveDex.Domain.ExternalAccessoryManagement;

namespace MelveDex.Plugin.Velletix.Standard
{
    internal static class Settings
    {
        /// <summary>
        /// Adds to the service passed in rather than creating a new one. The caller gets back the
        /// same instance, now holding these entries.
        /// </summary>
        internal static ISettingsService CreateSettings(ISettingsService settingsService)
        {
            // Defaults point at the local machine on port 8000. The IP and port validators from
            // SettingsService check these two values.
            settingsService.AddSetting(new Setting(SettingType.IPAddress, "IP address of the terminal service", "127.0.0.1",
                                                   DataType.String, SettingsService.ValidateIP, true));
            settingsService.AddSetting(new Setting(SettingType.PortNumber, "Port of the terminal service", 8000,
                                                   DataType.Int, SettingsService.ValidatePort, true));
            settingsService.AddSetting(new Setting(SettingType.EdqUserName, "Log on id", string.Empty,
                                                   DataType.String, SettingsService.ValidateString, true));
            // Unlike the other entries, this one passes four more boolean flags to the Setting
            // constructor after the validator. Setting decides what they mean.
            settingsService.AddSetting(new Setting(SettingType.TranQMerchantNumber, "Log on password", string.Empty,
                                                   DataType.String, SettingsService.ValidateString, true, true, false, true, true));
            settingsService.AddSetting(new Setting(SettingType.MerchantDepartmentId, "Merchant department id", 1,
                                                   DataType.Int, SettingsService.ValidateInt, true));
            // The default receipt width is 40 characters. It is checked by the receipt-line-width
            // validator, not by the general integer one used for the department id.
            settingsService.AddSetting(new Setting(SettingType.ResponseMaxCharacterCountPer, "Receipt width", 40,
                                                   DataType.Int, SettingsService.ValidateReceiptLineWidth, true));
            settingsService.AddSetting(new Setting(SettingType.PEDVoiceAuthorisationTransFlag, "Voice authorisation", true,
                                                   DataType.Bool, SettingsService.ValidateBool, true));
            return settingsService;
        }
    }
}
