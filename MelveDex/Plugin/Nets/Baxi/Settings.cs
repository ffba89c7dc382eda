/*
 * Registers the terminal plugin's settings on the given service, each with a label, a default
 * value, a data type and a validator. It hands the same service back, so the call can be chained.
 * Connection, timeout, operator, logging and identification values are all declared here in one
 * pass.
 */
using MelveDex.Core;
using MelveDex.Domain;
using MelveDex.Domain.ExternalAccessoryManagement;

namespace MelveDex.Plugin.Nets.Baxi
{
    /// <summary>
    /// The settings BaxiDataAccess and EFT read, under the names they read them.
    /// </summary>
    internal static class Settings
    {
        internal static ISettingsService CreateSettings(ISettingsService settingsService)
        {
            // "ETH" reaches the terminal over TCP at IpAddress:Port; anything else over ComPort at BaudRate.
            settingsService.AddSetting(new Setting(SettingType.ConnectionType, "Connection type (ETH or COM)", "ETH",
                                                    DataType.String, SettingsService.ValidateString, true));
            // The loopback default means an unconfigured install looks for the terminal on the
            // local machine. ValidateIP checks the address.
            settingsService.AddSetting(new Setting(SettingType.IpAddress, "Terminal IP address", "127.0.0.1",
                                                    DataType.String, SettingsService.ValidateIP, true));
            // ValidatePort applies here, rather than the plain integer check used for the COM port
            // and baud rate.
            settingsService.AddSetting(new Setting(SettingType.Port, "Terminal port", 6000,
                                                    DataType.Int, SettingsService.ValidatePort, true));
            // The port is stored as a number, so it is 1 rather than "COM1".
            settingsService.AddSetting(new Setting(SettingType.ComPort, "Terminal COM port", 1,
                                                    DataType.Int, SettingsService.ValidateInt, true));
            settingsService.AddSetting(new Setting(SettingType.BaudRate, "Baud rate", 9600,
                                                    DataType.Int, SettingsService.ValidateInt, true));
            // The value is in seconds, as the label tells the user, and ValidateTimeout checks it.
            settingsService.AddSetting(new Setting(SettingType.EAConnectionTimeout, "Connection timeout (seconds)", 30,
                                                    DataType.Int, SettingsService.ValidateTimeout, true));
            // The operator ID is kept as a string, so the leading zeros of "0000" are preserved.
            settingsService.AddSetting(new Setting(SettingType.OperID, "Operator ID", "0000",
                                                    DataType.String, SettingsService.ValidateString, true));
            // This setting, the merchant reference and the store ID default to empty, and they are
            // the only three registered with false as the final argument.
            settingsService.AddSetting(new Setting(SettingType.DebugLogPath, "BAXI log folder", "",
                                                    DataType.String, SettingsService.ValidateString, false));
            settingsService.AddSetting(new Setting(SettingType.VendorSoftwareVersion, "Vendor software version", "1.0",
                                                    DataType.String, SettingsService.ValidateString, true));
            settingsService.AddSetting(new Setting(SettingType.MerchantReference, "Merchant reference", "",
                                                    DataType.String, SettingsService.ValidateString, false));
            settingsService.AddSetting(new Setting(SettingType.StoreID, "Store ID", "",
                                                    DataType.String, SettingsService.ValidateString, false));
            // Returns the same instance that was passed in, now holding all eleven settings.
            return settingsService;
        }
    }
}
