/*
 * Registers the plugin's settings with the given service and returns that same service. Two
 * entries are read-only information. The COM port, the two integer limits and the purchase setup
 * are editable, each with a verifier delegate. The integer verifier throws on bad input, while the
 * setup verifier returns false.
 */
using MelveDex.Core;
using MelveDex.Domain;
using MelveDex.Domain.ExternalAccessoryManagement;

using System;

namespace MelveDex.Plugin.Nets.Standard
{
    internal static class Settings
    {
        internal static ISettingsService CreateSettings(ISettingsService settingsService)
        {
            // Its verifier returns false for every value, so no value passes verification.
            settingsService.AddSetting(new Setting()
            {
                Key = SettingType.ReadOnlySettingDescription,
                Description = "Plugin Description",
                DefaultValue = "Nets uses local setup and communicates through a library in a folder named \'deploy\'. Update to latest Sybeno USB drivers. No settings are needed for communication.",
                Type = DataType.String,
                VerifyValue = (value) => { return false; },
                Required = true,
                SensitiveData = false,
                IsReadOnly = true
            });

            // Stored as text in the current culture's short date format and checked with the
            // service's date validator.
            settingsService.AddSetting(new Setting()
            {
                Key = SettingType.ReleaseDate,
                Description = "Release date",
                DefaultValue = new DateTime(2019, 12, 12).ToShortDateString(),
                Type = DataType.Date,
                VerifyValue = SettingsService.ValidateDate,
                Required = true,
                SensitiveData = false,
                IsReadOnly = true
            });

            // The COM port the DAL opens the terminal on.
            settingsService.AddSetting(new Setting()
            {
                Key = SettingType.ComPort,
                Description = "Terminal COM port",
                DefaultValue = 1,
                Type = DataType.Integer,
                VerifyValue = SettingsService.ValidateInt,
                Required = true,
                SensitiveData = false,
                IsReadOnly = false
            });

            // The load limit reuses the timeout verifier, so it accepts any integer of zero or
            // more, such as 10000, and throws otherwise.
            settingsService.AddSetting(new Setting()
            {
                Key = SettingType.Limit,
                Description = "Initial load limit",
                DefaultValue = 10000,
                Type = DataType.Integer,
                VerifyValue = ValidateTimeoutValue,
                Required = true,
                SensitiveData = false,
                IsReadOnly = false
            });

            // Zero passes the verifier, since only values below zero are rejected.
            settingsService.AddSetting(new Setting()
            {
                Key = SettingType.Timeout,
                Description = "Timeout in milliseconds for wait status",
                DefaultValue = 3000,
                Type = DataType.Integer,
                VerifyValue = ValidateTimeoutValue,
                Required = true,
                SensitiveData = false,
                IsReadOnly = false
            });

            // Matched case-insensitively by ValidateIntegrationMethod, so "dual" or "SINGLE" also
            // pass.
            settingsService.AddSetting(new Setting()
            {
                Key = SettingType.IntegrationMethod,
                Description = "Purchase setup (Dual or Single)",
                DefaultValue = "Dual",
                Type = DataType.String,
                VerifyValue = ValidateIntegrationMethod,
                Required = true,
                SensitiveData = false,
                IsReadOnly = false
            });
            return settingsService;
        }

        /// <summary>
        /// Text that does not parse as an integer throws, as does a parsed negative number. A null
        /// value throws on ToString before any check.
        /// </summary>
        private static bool ValidateTimeoutValue(object value)
        {
            // Zero passes, since only a parsed value below zero fails: "0" returns true.
            int timeout;
            // Text that does not parse as an integer, such as "abc", is rejected.
            if (!int.TryParse(value.ToString(), out timeout) || timeout < 0)
            {
                throw new ArgumentException("Timeout value must be a positive integer");
            }
            return true;
        }
        /// <summary>
        /// Accepts exactly "DUAL" or "SINGLE" after upper-casing, so "Dual " with a trailing space
        /// returns false. Unlike the timeout check, it reports a mismatch by returning false, and a
        /// null value throws on ToString.
        /// </summary>
        private static bool ValidateIntegrationMethod(object value)
        {
            var str = value.ToString().ToUpper();
            if (str.Equals("DUAL") || str.Equals("SINGLE")) { return true; }
            return false;
        }
    }
}
