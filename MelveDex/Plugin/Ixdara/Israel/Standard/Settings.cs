using MelveDex.Core;
using MelveDex.Domain;
using MelveDex.Domain.ExternalAccessoryManagement;
using System;

namespace MelveDex.Plugin.Ixdara.Israel.Standard
{
    internal static class Settings
    {
        /// <summary>
        /// Registers the plugin's settings on the given service and returns the same instance for
        /// chaining.
        /// </summary>
        internal static ISettingsService CreateSettings(ISettingsService settingsService)
        {
            settingsService.AddSetting(new Setting(SettingType.Description, "Plugin Description",
                "Ixdara Israel reaches its SHVA terminal through the vendor's MX library, whose working directory is set below", DataType.String, (value) => { return false; }, true, false, true));

            // Read by DAL.Connect as the gateway's working path; InitAsync stops when the directory is missing.
            settingsService.AddSetting(new Setting(SettingType.FilePath, "Working directory of the MX gateway", @"C:\MX", DataType.String, SettingsService.ValidatePath, true));

            // Set on the ping and authorize requests.
            settingsService.AddSetting(new Setting(SettingType.TerminalTimeOut, "Time to wait for the terminal, in seconds", 60, DataType.Int, SettingsService.ValidateTimeout, true));

            // Passed to the end-of-day transaction as the width of its report.
            settingsService.AddSetting(new Setting(SettingType.EcrTerminalInterfaceWhickPos, "Width of the end-of-day report", 40, DataType.Int, SettingsService.ValidateReceiptLineWidth, false));

            return settingsService;
        }
    }
}
