/*
 * Adds the plugin's descriptive entries, the terminal's address and port, and the unique-id flag
 * to a settings service supplied by the caller, and returns that same instance.
 */
using MelveDex.Core;
using MelveDex.Domain;
using MelveDex.Domain.ExternalAccessoryManagement;
using System;

namespace MelveDex.Plugin.LanleNia.Standard
{
    internal static class Settings
    {
        internal static ISettingsService CreateSettings(ISettingsService settingsService)
        {
            // The validator lambda for this entry returns false for any value.
            settingsService.AddSetting(new Setting(SettingType.Description, "Plugin Description",
                "LanleNia is connected with a TCP/IP connection that uses IP and port of the device." +
                "The Terminal is the server and MelveDex is the client in the TCP/IP communication", DataType.String, (value) => { return false; }, true, false, true));

            settingsService.AddSetting(new Setting(SettingType.ReleaseDate, "Release date", new DateTime(2019, 05, 28), DataType.DateTime, SettingsService.ValidateDate, true, false, true));

            // The address defaults to loopback and the port to 8080, checked by
            // SettingsService.ValidateIP and ValidatePort.
            settingsService.AddSetting(new Setting(SettingType.Address, "IP address of the terminal", "127.0.0.1", DataType.String, SettingsService.ValidateIP, true, false, false));

            settingsService.AddSetting(new Setting(SettingType.MainPort, "Main port for communication", 8080, DataType.Int, SettingsService.ValidatePort, true, false, false));

            // EFT copies this flag into RequestHandler.UseUniquePOSId before most transaction
            // requests; it defaults to false and its validator accepts any value.
            settingsService.AddSetting(new Setting(SettingType.TransactionIdUsePosUniqueId, "Use Unique Id for transaction requests", false, DataType.Bool, (value) => { return true; }, false));

            return settingsService;
        }

    }
}
