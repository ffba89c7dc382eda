using MelveDex.Core;
using MelveDex.Domain;
using MelveDex.Domain.ExternalAccessoryManagement;

namespace MelveDex.Plugin.NetworkInternational
{
    internal static class Settings
    {
        /// <summary>
        /// Registers the plugin's settings on the given service and returns the same instance for
        /// chaining.
        /// </summary>
        internal static ISettingsService CreateSettings(ISettingsService settingsService)
        {
            // NGPAS is the TCP server and the plugin the client; the defaults are local
            // placeholders to be replaced per site.
            settingsService.AddSetting(new Setting(SettingType.IP, "IP address of the NGPAS server", "127.0.0.1", DataType.String, SettingsService.ValidateIP, true, false, false));

            settingsService.AddSetting(new Setting(SettingType.Port, "Port of the NGPAS server", 8080, DataType.Int, SettingsService.ValidatePort, true, false, false));

            // EFT and ResponseHandler pass this value as the receipt width.
            settingsService.AddSetting(new Setting(SettingType.APIVersion, "Receipt width in characters", 40, DataType.Int, SettingsService.ValidateInt, true, false, false));

            // Alipay: when true the PED scans the customer's code, otherwise the POS sends the QR code.
            settingsService.AddSetting(new Setting(SettingType.ScanChargeCard, "Scan the Alipay code on the PED", false, DataType.Bool, SettingsService.ValidateBool, false, false, false));

            return settingsService;
        }
    }
}
