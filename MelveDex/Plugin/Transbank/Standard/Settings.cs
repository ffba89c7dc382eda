/*
 * Registers the plugin's seven configuration settings with a supplied settings service and returns
 * that same service, and supplies the short-range check several of them use. Each setting carries
 * a default, a data type and a validator the service can run; ValidateIDShort signals a bad value
 * by throwing rather than by returning false.
 */
using System;
using MelveDex.Core;
using MelveDex.Domain;
using MelveDex.Domain.ExternalAccessoryManagement;
using ExternalAccessoryManagement = MelveDex.Domain.ExternalAccessoryManagement;

#pragma warning disable CS1591 // Disable warnings for missing XML comments on this internal class

namespace MelveDex.Plugin.Transbank.Standard
{
    internal static class Settings
    {
        /// <summary>
        /// Method used to create the Setting parameters for a plugin.
        /// </summary>
        /// <param name="settingsService"></param>
        internal static ISettingsService CreateSettings(ISettingsService settingsService)
        {
            settingsService.AddSetting(new Setting() { Key = ExternalAccessoryManagement.SettingType.PLUGIN_DESCRIPTION, Description = "Plugin Description", DefaultValue = "[DESCRIPTION OF PLUGIN]", Type = ExternalAccessoryManagement.DataType.STRING, VerifyValue = (value) => { return false; }, Required = true, SensitiveData = false, IsReadOnly = true });
            settingsService.AddSetting(new Setting() { Key = ExternalAccessoryManagement.SettingType.RELEASE_DATE, Description = "Release date", DefaultValue = DateTime.MinValue, Type = ExternalAccessoryManagement.DataType.SHORT_DATE, VerifyValue = SettingsService.ValidateDate, Required = true, SensitiveData = false, IsReadOnly = true });
            // Store, POS number, COM port and baud rate are all SHORTINTEGER settings checked by
            // ValidateIDShort, so each must parse as a whole number from 0 to 32767.
            settingsService.AddSetting(new Setting() { Key = ExternalAccessoryManagement.SettingType.SHOP_ID, Description = "Store", DefaultValue = 123, Type = ExternalAccessoryManagement.DataType.SHORTINTEGER, VerifyValue = ValidateIDShort, Required = true, SensitiveData = false, IsReadOnly = false });
            settingsService.AddSetting(new Setting() { Key = ExternalAccessoryManagement.SettingType.POS_NUMBER, Description = "POS Number", DefaultValue = 123, Type = ExternalAccessoryManagement.DataType.SHORTINTEGER, VerifyValue = ValidateIDShort, Required = true, SensitiveData = false, IsReadOnly = false });
            settingsService.AddSetting(new Setting() { Key = ExternalAccessoryManagement.SettingType.ExtAccessoryPINPadPort, Description = "PIN pad COM port number", DefaultValue = 1, Type = ExternalAccessoryManagement.DataType.SHORTINTEGER, VerifyValue = ValidateIDShort, Required = true, SensitiveData = false, IsReadOnly = false });
            // The 9600 default passes that check, while a rate such as 38400 exceeds 32767, fails
            // the parse and is rejected.
            settingsService.AddSetting(new Setting() { Key = ExternalAccessoryManagement.SettingType.ExtAccessoryBaudRate, Description = "PIN pad baud rate", DefaultValue = 9600, Type = ExternalAccessoryManagement.DataType.SHORTINTEGER, VerifyValue = ValidateIDShort, Required = true, SensitiveData = false, IsReadOnly = false });
            // This boolean toggle is checked by the shared SettingsService.ValidateBool rather
            // than by a local method.
            settingsService.AddSetting(new Setting() { Key = ExternalAccessoryManagement.SettingType.ExtAccessoryBoletaNumber, Description = "Use Transaction ID as receipt number (numero boleta)", DefaultValue = false, Type = ExternalAccessoryManagement.DataType.BOOLEAN, VerifyValue = SettingsService.ValidateBool, Required = true, SensitiveData = false, IsReadOnly = false });
            // Returns the same instance that was passed in, so the caller keeps using the
            // populated service.
            return settingsService;
        }
        
        #region Validation Methods

        /// <summary>
        /// Validates  a short value 
        /// </summary>
        /// <param name="value">The value to be validated</param>
        internal static bool ValidateIDShort(object value)
        {
            short n;
            // Parses the value's string form, so an int 123 and a string "123" both pass, while
            // "abc" or 40000 fail; a null value throws from ToString before any parsing happens.
            if(!short.TryParse(value.ToString(), out n))
            {
                throw new ArgumentException(string.Format("Value needs to be a number from 0 to {0}", short.MaxValue));
            }
            // Parsing accepts negatives such as -5, so the lower bound is checked separately, with
            // the same message.
            if (n < 0)
            {
                 throw new ArgumentException(string.Format("Value needs to be a number from 0 to {0}", short.MaxValue));
            }
            // Reached only for values from 0 to 32767, so the method never returns false.
            return true;
        }
        #endregion
    }
}
