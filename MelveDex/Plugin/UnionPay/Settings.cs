/*
 * Adds the plugin's description and release date settings to the given service and returns that
 * same service instance.
 */
using MelveDex.Domain.ExternalAccessoryManagement;
using MelveDex.Domain;
using MelveDex.Core;
using System;

namespace MelveDex.Plugin.UnionPay
{
    internal static class Settings
    {
        internal static ISettingsService CreateSettings(ISettingsService settingsService)
        {
            settingsService.AddSetting(new Setting(SettingType.PluginDescription, "Plugin Description", "Union Pay",
                    DataType.Text, s => { return false; }, true, false, true));

            settingsService.AddSetting(new Setting(SettingType.ReleaseDate,
                    "Release date", new DateTime(2021, 04, 13), DataType.Date, SettingsService.ValidateDate, true, false, true));

            // The argument itself is returned, so callers can chain on the instance they passed
            // in.
            return settingsService;
        }

    }
}
