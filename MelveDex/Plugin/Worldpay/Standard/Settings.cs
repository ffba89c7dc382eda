/*
 * Registers the Worldpay plugin's settings on a given settings service: a description, a release
 * date, three communication ports and a receipt-handling flag. It then returns that same service
 * to the caller.
 */
using System;
using MelveDex.Core;
using MelveDex.Domain;
using MelveDex.Domain.ExternalAccessoryManagement;

namespace MelveDex.Plugin.Worldpay.Standard
{
    internal static class Settings
    {
        #region Public methods

        internal static ISettingsService CreateSettings(ISettingsService settingsService)
        {
            // This validator returns false for every value, so no value passed through it is ever
            // accepted.
            settingsService.AddSetting(new Setting(SettingType.PluginDescription, "Plugin Description",
                "Worldpay uses a local setup that uses IP address and port to communicate to the payment terminal with an integrated payment client that is setup on the C drive in a folder under the name YESEFT.",
                                                   DataType.String, (value) => false, true, false, true));
            
            settingsService.AddSetting(new Setting(SettingType.ReleaseDate, "Release date", new DateTime(2019, 10, 16),
                                                    DataType.Date, SettingsService.ValidateDate, true, false, true));

            // The main, intra-message and receipt ports default to 10000, 9000 and 20000, and all
            // three share the same port validator.
            settingsService.AddSetting(new Setting(SettingType.DevicePort, "Main port for communication", 10000,
                                                    DataType.Int, SettingsService.ValidatePort, true, false, false));

            settingsService.AddSetting(new Setting(SettingType.IntraPortNumber, "IntraMessage port for communication",
                                                    9000, DataType.Int, SettingsService.ValidatePort, true, false, false));

            settingsService.AddSetting(new Setting(SettingType.ReceiptPort, "Receipt port for communication", 20000,
                                                    DataType.Int, SettingsService.ValidatePort, true, false, false));

            // Uses an object initializer instead of the positional constructor, naming each field.
            // The flag starts as false and is required, editable and not sensitive.
            settingsService.AddSetting(new Setting()
            {
                Key = SettingType.ReceiptsHandledOutsideMelveDex,
                Description = "Receipts handled outside LS Pay",
                DefaultValue = false,
                Type = DataType.Bool,
                VerifyValue = SettingsService.ValidateBool,
                Required = true,
                IsReadOnly = false,
                SensitiveData = false,
            });             
            return settingsService;
        }
        #endregion
    }
}
