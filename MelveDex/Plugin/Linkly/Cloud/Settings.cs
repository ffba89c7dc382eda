/*
 * Registers the plugin's configuration settings on the supplied settings service and returns the
 * same instance. Each entry pairs a type, a label, a default value and a validator. Fixed entries
 * are read-only, and user-editable ones are validated by the private methods here. Every private
 * validator returns true on success and, on failure, logs an error and throws an EAException with
 * ResourceInvalidNotSpecific.
 */
using MelveDex.Core;
using MelveDex.Domain;
using MelveDex.Domain.ExternalAccessoryManagement;
using System;

namespace MelveDex.Plugin.Linkly.Cloud
{
    internal static class Settings
    {
        /// <summary>
        /// Creates the and set up the list of Settings
        /// </summary>
        /// <param name="settingsService">The settings service.</param>
        /// <returns>List of Settings</returns>
        internal static ISettingsService CreateSettings(ISettingsService settingsService)
        {
            // The read-only entries use a validator that returns false for any value.
            settingsService.AddSetting(new Setting(SettingType.PluginDescription, "Plugin Description", "Linkly is a cloud solution that connects to a terminal using pairing code.", DataType.String, value => false, isVisible: true, isPassword: false, isReadOnly: true));
            // Each setting is added in turn, so the service receives them in this order.
            settingsService.AddSetting(new Setting(SettingType.ReleaseDate, "Release date", new DateTime(2021, 1, 25), DataType.Date, SettingsService.ValidateDate, isVisible: true, isPassword: false, isReadOnly: true));
            settingsService.AddSetting(new Setting(SettingType.PosVendorId, "POS Vendor ID", "00000000-0000-0000-0000-000000000000", DataType.String, value => false, isVisible: true, isPassword: false, isReadOnly: true));
            settingsService.AddSetting(new Setting(SettingType.PosName, "POS Name", "Northwind POS", DataType.String, value => false, isVisible: true, isPassword: false, isReadOnly: true));
            settingsService.AddSetting(new Setting(SettingType.PosVersion, "POS Version", "17.2", DataType.String, value => false, isVisible: true, isPassword: false, isReadOnly: true));
            // POS ID is validated by ValidatePOSID, which requires a value that parses as a GUID.
            settingsService.AddSetting(new Setting(SettingType.PosId, "POS ID", "", DataType.String, ValidatePOSID, isVisible: true, isPassword: false, isReadOnly: false));
            settingsService.AddSetting(new Setting(SettingType.Username, "Username", "", DataType.String, ValidateUsername, isVisible: true, isPassword: false, isReadOnly: false));
            settingsService.AddSetting(new Setting(SettingType.Password, "Password", "", DataType.String, ValidatePassword, isVisible: true, isPassword: true, isReadOnly: false));
            settingsService.AddSetting(new Setting(SettingType.AuthenticationUrl, "Authentication endpoint", "https://auth.sandbox.cloud.pceftpos.com/v1/", DataType.String, SettingsService.ValidatePath, isVisible: true, isPassword: false, isReadOnly: false));
            settingsService.AddSetting(new Setting(SettingType.ApiUrl, "Transaction endpoint", "https://rest.pos.sandbox.cloud.pceftpos.com/v1/", DataType.String, SettingsService.ValidatePath, isVisible: true, isPassword: false, isReadOnly: false));
            // Merchant only has to be non-empty, so its default "00" passes.
            settingsService.AddSetting(new Setting(SettingType.Merchant, "Merchant", "00", DataType.String, ValidateMerchant, isVisible: true, isPassword: false, isReadOnly: false));
            settingsService.AddSetting(new Setting(SettingType.ApplicationName, "Application", "00", DataType.String, ValidateApplication, isVisible: true, isPassword: false, isReadOnly: false));
            // This hidden boolean accepts any value.
            settingsService.AddSetting(new Setting(SettingType.EnableTip, "Enable Tip", false, DataType.Bool, value => true, isVisible: false, isPassword: false, isReadOnly: false));
            // The setting labelled "Receipt Auto Print" is stored under
            // SettingType.PrintMerchantReceipt; its default "9" passes ValidateReceiptAutoPrint.
            settingsService.AddSetting(new Setting(SettingType.PrintMerchantReceipt, "Receipt Auto Print", "9", DataType.String, ValidateReceiptAutoPrint, isVisible: true, isPassword: false, isReadOnly: false));
            settingsService.AddSetting(new Setting(SettingType.ReprintType, "Reprint Type", "2", DataType.String, ValidateReprintType, isVisible: true, isPassword: false, isReadOnly: false));
            // The setting labelled "Cut Receipt" is stored under
            // SettingType.PrintToCustomerReceipt, is hidden and accepts any value.
            settingsService.AddSetting(new Setting(SettingType.PrintToCustomerReceipt, "Cut Receipt", false, DataType.Bool, value => true, isVisible: false, isPassword: false, isReadOnly: false));

            return settingsService;
        }

        private static bool ValidateUsername(object value)
        {
            return ValidateNotEmpty(value, "Username");
        }

        private static bool ValidatePassword(object value)
        {
            return ValidateNotEmpty(value, "Password");
        }

        /// <summary>
        /// The emptiness check runs first, so an empty value reports "must be set" rather than
        /// "must be a GUID". A value such as "abc" passes the first check and then fails
        /// Guid.TryParse.
        /// </summary>
        private static bool ValidatePOSID(object value)
        {
            if (value.ToString().Length == 0)
            {
                PluginLogger.Log(LoggingLevel.Error, "POS ID must be set");
                throw new EAException(EAException.EAErrorCode.ResourceInvalidNotSpecific, "POS ID must be set.");
            }

            if (!Guid.TryParse(value.ToString(), out _))
            {
                PluginLogger.Log(LoggingLevel.Error, "POS ID must be a GUID");
                throw new EAException(EAException.EAErrorCode.ResourceInvalidNotSpecific, "POS ID must be a GUID.");
            }

            return true;
        }

        private static bool ValidateMerchant(object value)
        {
            return ValidateNotEmpty(value, "Merchant");
        }

        private static bool ValidateApplication(object value)
        {
            // The comparison is on the string form, so only "00" and "02" pass; for example, "2"
            // is rejected.
            if (value.ToString() != "00" && value.ToString() != "02")
            {
                PluginLogger.Log(LoggingLevel.Error, "Application must be 1 or 2. Please refer to http://linkly.com.au/apidoc/REST/#application for details.");
                throw new EAException(EAException.EAErrorCode.ResourceInvalidNotSpecific, "Application must be 1 or 2. Please refer to http://linkly.com.au/apidoc/REST/#application for details.");
            }

            return true;
        }

        private static bool ValidateReceiptAutoPrint(object value)
        {
            // Only the exact strings "0", "1" and "9" are accepted.
            if (value.ToString() != "0" && value.ToString() != "1" && value.ToString() != "9")
            {
                PluginLogger.Log(LoggingLevel.Error, "Receipt Auto Print must be 0, 1 or 9. Please refer to http://linkly.com.au/apidoc/REST/?csharp#receiptautoprint for details.");
                throw new EAException(EAException.EAErrorCode.ResourceInvalidNotSpecific, "Receipt Auto Print must be 0, 1 or 9. Please refer to http://linkly.com.au/apidoc/REST/?csharp#receiptautoprint for details.");
            }

            return true;
        }

        private static bool ValidateReprintType(object value)
        {
            // Only "1" or "2" are accepted, which includes the default "2".
            if (value.ToString() != "1" && value.ToString() != "2")
            {
                PluginLogger.Log(LoggingLevel.Error, "Reprint Type must be 1 or 2.");
                throw new EAException(EAException.EAErrorCode.ResourceInvalidNotSpecific, "Reprint Type must be 1 or 2.");
            }

            return true;
        }

        /// <summary>
        /// Returns true for a non-empty value and throws for an empty one. A
        /// null value throws NullReferenceException from ToString().
        /// </summary>
        private static bool ValidateNotEmpty(object value, string message)
        {
            if (value.ToString().Length == 0)
            {
                PluginLogger.Log(LoggingLevel.Error, message + " must be set");
                throw new EAException(EAException.EAErrorCode.ResourceInvalidNotSpecific, message + " must be set.");
            }

            return true;
        }
    }
}
