/*
 * Fills the given settings service with the Ixdara UK plugin's entries. Each entry is built from a
 * setting type, a display text, a default value, a data type, a validator and one to three flags.
 * CreateSettings adds all the entries to the service it is passed and returns that same service,
 * so the caller gets a full store from one call. The defaults are a local terminal address, main
 * port 8000, message port 8001, a 60000 ms wait and 40-column receipts.
 */
using MelveDex.Core;
using MelveDex.Domain;
using MelveDex.Domain.ExternalAccessoryManagement;
using System;

namespace MelveDex.Plugin.Ixdara.UK.Standard
{
    internal static class Settings
    {
        /// <summary>
        /// Registers the plugin's settings on the given service and returns the same instance for
        /// chaining.
        /// </summary>
        internal static ISettingsService CreateSettings(ISettingsService settingsService)
        {
            // The validator lambda for the description returns false for every value.
            settingsService.AddSetting(new Setting(SettingType.Description, "Plugin Description",
                "Ixdara UK is connected with two TCP/IP connections to the IP address of the terminal: the main port " +
                "carries commands and results, the message port the terminal's status, receipts and reports", DataType.String, (value) => { return false; }, true, false, true));

            // The release date is a fixed DateTime, checked by ValidateDate.
            settingsService.AddSetting(new Setting(SettingType.ReleaseDate, "Release date", new DateTime(2021, 03, 01), DataType.DateTime, SettingsService.ValidateDate, true, false, true));

            // The terminal is the TCP server on both ports; the address is a local placeholder to be
            // replaced per site.
            settingsService.AddSetting(new Setting(SettingType.IPAddress, "IP address of the terminal", "127.0.0.1", DataType.String, SettingsService.ValidateIP, true, false, false));

            // The main and message ports are separate settings, each checked by ValidatePort, so
            // either one can be moved on its own. By default they use the adjacent numbers 8000
            // and 8001.
            settingsService.AddSetting(new Setting(SettingType.MainPort, "Main port for commands and results", 8000, DataType.Int, SettingsService.ValidatePort, true, false, false));

            settingsService.AddSetting(new Setting(SettingType.MessagePort, "Message port for the terminal status", 8001, DataType.Int, SettingsService.ValidatePort, true, false, false));

            // This pause is 100 ms by default and is checked only by the general integer
            // validator.
            settingsService.AddSetting(new Setting(SettingType.DelayInMilliseconds, "Pause before every command, in milliseconds", 100, DataType.Int, SettingsService.ValidateInt, false));

            // Read in milliseconds; the connections take whole seconds.
            settingsService.AddSetting(new Setting(SettingType.Timeout, "Time to wait for the terminal, in milliseconds", 60000, DataType.Int, SettingsService.ValidateTimeout, true));

            settingsService.AddSetting(new Setting(SettingType.IxdaraUk_UserInput, "User name of the account that the terminal logs in with", string.Empty, DataType.String, SettingsService.ValidateString, true));

            // This entry and the manager PIN below are the only two that pass true as the flag
            // right after the validator. Both default to an empty string.
            settingsService.AddSetting(new Setting(SettingType.IxdaraUk_TranRef, "Password of the account that the terminal logs in with", string.Empty, DataType.String, SettingsService.ValidateString, true, true));

            settingsService.AddSetting(new Setting(SettingType.IxdaraUk_AdminPass, "Manager PIN that confirms replacing the account on the terminal", string.Empty, DataType.String, SettingsService.ValidateString, false, true));

            // The receipt width and the reprint width use the same default of 40 and the same
            // validator, but they are stored apart so each can be changed alone.
            settingsService.AddSetting(new Setting(SettingType.LineWidth, "Width of transaction receipts and reports", 40, DataType.Int, SettingsService.ValidateReceiptLineWidth, false));

            settingsService.AddSetting(new Setting(SettingType.ReceiptWidth, "Width of reprinted receipts", 40, DataType.Int, SettingsService.ValidateReceiptLineWidth, false));

            settingsService.AddSetting(new Setting(SettingType.HostWillHandleReceipts, "The host prints the receipts; the terminal reports Ready without them", false, DataType.Bool, SettingsService.ValidateBool, false));

            settingsService.AddSetting(new Setting(SettingType.PrintingReceiptOnly, "A reprint ends at Ready even without a receipt", false, DataType.Bool, SettingsService.ValidateBool, false));

            // The pause between fetches is 500 ms by default, five times the pause before each
            // command.
            settingsService.AddSetting(new Setting(SettingType.ReceiptWaitingTimeMs, "Pause between fetching receipts and reports, in milliseconds", 500, DataType.Int, SettingsService.ValidateInt, false));

            // Sent as the account-on-file indicator: 2 store and use the card, 1 store but not use, 0 none.
            settingsService.AddSetting(new Setting(SettingType.CustomerReceiptLimit, "Account on file indicator (0 none, 1 store, 2 store and use)", 0, DataType.Int, SettingsService.ValidateInt, false));

            // The same instance that was passed in is returned, with every entry above already
            // added to it.
            return settingsService;
        }

    }
}
