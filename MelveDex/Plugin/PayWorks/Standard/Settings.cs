/*
 * Registers five settings, each with a label, default value, data type and validator, on the given
 * settings service. It then returns that same service so the call can be chained.
 */
using MelveDex.Core;
using MelveDex.Domain;
using MelveDex.Domain.ExternalAccessoryManagement;

namespace MelveDex.Plugin.PayWorks.Standard
{
    /// <summary>
    /// Declares the settings EAManagement reads. (Missing from the plug-in's folder; written from EAManagement's calls,
    /// with only the keys it reads.)
    /// </summary>
    internal static class Settings
    {
        internal static ISettingsService CreateSettings(ISettingsService settingsService)
        {
            settingsService.AddSetting(new Setting(SettingType.TERMINALIP, "Terminal IP address", "127.0.0.1", DataType.String, SettingsService.ValidateIP, true));
            settingsService.AddSetting(new Setting(SettingType.TERMINALELOGINNAME, "Terminal login name", "", DataType.String, SettingsService.ValidateString, true));
            // The label lists the environment names, but the value is checked only by the generic
            // string validator. The default is MOCK.
            settingsService.AddSetting(new Setting(SettingType.ENVIRONMENT, "Environment (MOCK, TEST, TEST_FIXED, LIVE, LIVE_FIXED, JUNGLE)", "MOCK", DataType.String, SettingsService.ValidateString, true));
            // Only the merchant token passes a seventh argument to Setting.
            settingsService.AddSetting(new Setting(SettingType.MERCHANTTOKEN, "Merchant token", "", DataType.String, SettingsService.ValidateString, true, true));
            // The merchant id is stored as an integer, defaults to 0 and is checked by
            // ValidateInt.
            settingsService.AddSetting(new Setting(SettingType.MERCHANTID, "Merchant id", 0, DataType.Int, SettingsService.ValidateInt, true));
            return settingsService;
        }
    }
}
