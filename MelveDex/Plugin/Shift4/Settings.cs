/*
 * Registers the Shift4 plugin's configuration entries on the given settings service and returns
 * that same service. Each entry has a label, a default value, a data type and a validator. Most
 * validators come from SettingsService; the clerk id uses the local ValidatePosId, which rejects
 * bad input by throwing rather than by returning false. RequestHandler later reads these values
 * back by SettingType, and turns the timeout from seconds into milliseconds.
 */
using MelveDex.Core;
using MelveDex.Domain;
using MelveDex.Domain.ExternalAccessoryManagement;
using System;

namespace MelveDex.Plugin.Shift4
{
    internal static class Settings
    {
        internal static ISettingsService CreateSettings(ISettingsService settingsService)
        {
            // The header entry only carries the description text; its validator returns false for
            // every value.
            settingsService.AddSetting(new Setting(SettingType.DescriptionHeader, "Plugin Description", "Shift4", DataType.Text, value => false, true, false, true));
            settingsService.AddSetting(new Setting(SettingType.ReleaseDate, "Release date", new DateTime(2021, 6, 8), DataType.Date, SettingsService.ValidateDate, true, false, true));
            settingsService.AddSetting(new Setting(SettingType.PosId, "Clerk ID (Not empty, no longar than 5 digits)", 12345, DataType.Integer, ValidatePosId, true, false, false));
            settingsService.AddSetting(new Setting(SettingType.IPAddress, "IP of the UTG service host", "127.0.0.1", DataType.Text, SettingsService.ValidateString, true, false, false));
            settingsService.AddSetting(new Setting(SettingType.Port, "Port of the UTG service", 277, DataType.Integer, SettingsService.ValidatePort, true, false, false));
            settingsService.AddSetting(new Setting(SettingType.Token, "Authentication Token", "YOUR-ACCESS-TOKEN", DataType.Text, SettingsService.ValidateString, true, false, false));
            settingsService.AddSetting(new Setting(SettingType.TerminalId, "Terminal ID", "MelveDex1", DataType.Text, SettingsService.ValidateTerminalId, true, false, false));
            settingsService.AddSetting(new Setting(SettingType.MerchantPostalCode, "Merchant postal code", "94719", DataType.Text, SettingsService.ValidateString, true, false, false));
            settingsService.AddSetting(new Setting(SettingType.CurrencyCode, "Currency Code (ISO 4217 Standard)", "USD", DataType.Text, SettingsService.ValidateCurrencyCode, true, false, false));
            settingsService.AddSetting(new Setting(SettingType.ReceiptLineWidth, "Receipt Line Width", 38, DataType.Integer, SettingsService.ValidateInt, true, false, false));
            // Stored in seconds; RequestHandler multiplies it by 1000, so the default 120 becomes
            // a limit of 120000 ms on each call.
            settingsService.AddSetting(new Setting(SettingType.Timeout, "Timeout in sec", 120, DataType.Integer, SettingsService.ValidateInt, true, false, false));

            return settingsService;
        }

        /// <summary>
        /// Accepts any nonzero integer up to 99999, negatives included: 12345 passes, while 0 and
        /// 100000 throw. "abc" also throws, because value.ToString() does not parse as an int. It
        /// never returns false.
        /// </summary>
        private static bool ValidatePosId(object value)
        {
            if (!int.TryParse(value.ToString(), out int intValue))
            {
                throw new ArgumentException("Value is not an integer");
            }
            if (intValue == 0)
            {
                throw new ArgumentException("Clerk id can't be 0");
            }
            if (intValue > 99999)
            {
                throw new ArgumentException("Clerk id can't be more than 99999");
            }
            return true;
        }
    }
}
