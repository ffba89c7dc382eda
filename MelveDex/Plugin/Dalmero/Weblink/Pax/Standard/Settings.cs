/*
 * Registers the Dalmero Weblink plugin's settings on the settings service it is given and returns
 * that same service. Each setting carries a type key, a label, a default value, a data type, a
 * validator and three boolean flags. Validators range from shared SettingsService checks to inline
 * lambdas. The description rejects every value, while the printing switch accepts any value.
 */
using MelveDex.Core;
using MelveDex.Domain.ExternalAccessoryManagement;
using MelveDex.Domain;
using System;

namespace MelveDex.Plugin.Dalmero.Weblink.Pax.Standard
{
    /// <summary>
    /// Creates the settings for adjustment in settings.xml.
    /// </summary>
    static class Settings
    {
        /// <summary>
        /// Settings are added one after another to the passed service, in the order written here.
        /// </summary>
        internal static ISettingsService CreateSettings(ISettingsService settingsService)
        {
            // The validator returns false for any input, so this description cannot be changed to
            // a new value. This setting and the release date are the only two whose last flag is
            // true.
            settingsService.AddSetting(new Setting(SettingType.Description,
                                                   "Plugin Description",
                                                   "The Dalmero Weblink plugin uses the POSitiveWebLink rest API to communicate with the PAX terminal.",
                                                   DataType.String,
                                                   value => false,
                                                   true,
                                                   false,
                                                   true));

            // The release date is fixed in code and stored as DataType.Date. It is checked by the
            // shared ValidateDate validator.
            settingsService.AddSetting(new Setting(SettingType.Releasedate,
                                                   "Release date",
                                                   new DateTime(2021, 04, 21),
                                                   DataType.Date,
                                                   SettingsService.ValidateDate,
                                                   true,
                                                   false,
                                                   true));

            //-------------------------------------
            // URI
            //-------------------------------------

            settingsService.AddSetting(new Setting(SettingType.DalmeroUrl,
                                                   "Endpoint",
                                                   "POSitiveWebLink/1.0.0/rest/",
                                                   DataType.String,
                                                   SettingsService.ValidateString,
                                                   true,
                                                   false,
                                                   false));

            settingsService.AddSetting(new Setting(SettingType.IPAdress,
                                                  "IP address of device",
                                                  "127.0.0.1",
                                                  DataType.String,
                                                  SettingsService.ValidateIP,
                                                  true,
                                                  false,
                                                  false));

            // The port default 8080 is stored as an Int rather than a string, and any new value
            // must pass ValidatePort.
            settingsService.AddSetting(new Setting(SettingType.MainPort,
                                                   "Main port for communication",
                                                   8080,
                                                   DataType.Int,
                                                   SettingsService.ValidatePort,
                                                   true,
                                                   false,
                                                   false));
            //-------------------------------------
            // Special numbers..
            //-------------------------------------

            settingsService.AddSetting(new Setting(SettingType.TerminalId,
                                                   "Terminal Id",
                                                   "0000000000",
                                                   DataType.String,
                                                   SettingsService.ValidateTerminalId,
                                                   true,
                                                   false,
                                                   false));

            //-------------------------------------
            // Misc.
            //-------------------------------------

            settingsService.AddSetting(new Setting(SettingType.DisablePrinting,
                                                   "Disable printing",
                                                    true,
                                                    DataType.Bool,
                                                    value => true,
                                                    true,
                                                    false,
                                                    false));

            // Language is the only setting here whose first flag is false; all the others pass
            // true in that position. Its default "is" is checked by ValidateLanguage.
            settingsService.AddSetting(new Setting(SettingType.Language,
                                                   "Language",
                                                    "is",
                                                    DataType.String,
                                                    SettingsService.ValidateLanguage,
                                                    false,
                                                    false,
                                                    false));

            // The returned object is the argument itself, so callers may keep using either
            // reference.
            return settingsService;
        }
    }
}
