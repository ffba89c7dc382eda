/*
 * Registers the plugin's settings, with their defaults and validators, on the settings service
 * passed in, and returns that same service. EFT reads the merchant id, secret key and unique-id
 * flag from it on each transaction. The address, port and timeout entries are not read there.
 */
using System;
using MelveDex.Domain;
using MelveDex.Domain.ExternalAccessoryManagement;
using MelveDex.Core;

namespace MelveDex.Plugin.LanleNia.PAX.Standard
{
    internal static class Settings
    {
        /// <summary>
        /// Adds eight settings in a fixed order and returns the service it was given. The
        /// description's validator rejects every value and the unique-id flag's accepts every
        /// value. Timeout defaults to 60 seconds and the port to 3008.
        /// </summary>
        internal static ISettingsService CreateSettings(ISettingsService settingsService)
        {
            // Plugin description
            settingsService.AddSetting(new Setting(SettingType.PluginDescription,
                "Plugin Description",
                "LanleNia PAX is a service that communicates with the LanleNia android app with TCP/IP and uses the IP address and port of the android device",
                DataType.String,
                (object value) => { return false; },
                true, false, true));

            // Plugin Release Date for version control
            settingsService.AddSetting(new Setting(SettingType.PluginReleaseDate,
                "Release date",
                new DateTime(2020, 04, 07),
                DataType.DateTime,
                SettingsService.ValidateDate,
                true, false, true));

            // IP Address
            settingsService.AddSetting(new Setting(SettingType.IpAddress,
                "IP Adress",
                "192.168.1.108",
                DataType.String,
                SettingsService.ValidateIP));

            // Port Number
            settingsService.AddSetting(new Setting(SettingType.PortNumber,
                "Port Number",
                3008,
                DataType.Int,
                SettingsService.ValidatePort));

            // Timeout
            settingsService.AddSetting(new Setting(SettingType.Timeout,
                "Timeout in seconds",
                60,
                DataType.Int,
                SettingsService.ValidateTimeout));
            
            // Merchant Id
            settingsService.AddSetting(new Setting(SettingType.LanleNiaPAXMerchantId,
                "Merchant ID",
                "YOUR_MERCHANT_ID",
                DataType.String,
                ValidateMerchant));

            // Merchant Secret Key
            settingsService.AddSetting(new Setting(SettingType.LanleNiaPAXMerchantSecretKey,
                "Merchant Secret Key",
                "YOUR_MERCHANT_SECRET_KEY",
                DataType.String,
                ValidateSecretKey,
                true, true));

            // Use unique id for transaction requests
            settingsService.AddSetting(new Setting(SettingType.LanleNiaPAXUseUniqueIdForTransactions,
                "Use Unique Id for transaction requests",
                false,
                DataType.Bool,
                (value) => { return true; },
                false));

            return settingsService;
        }

        /// <summary>
        /// Rejects an empty merchant id by throwing EAException with InvalidSetting rather than
        /// returning false, so the caller gets the message. A null value throws
        /// NullReferenceException from ToString before the check. A single space has length 1 and
        /// passes.
        /// </summary>
        private static bool ValidateMerchant(object value)
        {
            if (value.ToString().Length == 0)
            {
                PluginLogger.Log(LoggingLevel.Error, "Value must be set");
                throw new EAException(EAException.EAErrorCode.InvalidSetting, "Merchant ID must be set.");
            }
            return true;
        }

        /// <summary>
        /// Same rule for the secret key: an empty value fails with InvalidSetting, and anything of
        /// length one or more, whitespace included, is accepted.
        /// </summary>
        private static bool ValidateSecretKey(object value)
        {
            if (value.ToString().Length == 0)
            {
                PluginLogger.Log(LoggingLevel.Error, "Value must be set");
                throw new EAException(EAException.EAErrorCode.InvalidSetting, "Merchant secret key must be set.");
            }
            return true;
        }
    }
}
