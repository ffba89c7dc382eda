/*
 * Registers the plugin's configuration settings on a settings service and supplies the validators
 * that check their values. CreateSettings adds each Setting with a label, a default and a
 * validator delegate, then hands the same service back. The named validators in this class either
 * return true or log an Error through PluginLogger and throw EAException with
 * ConfigurationSettingsError, so a rejected value shows up as an exception, not as false. The
 * integration method and postback URL validators share two static fields holding the last accepted
 * values. Each checks the other's stored value, so whichever of the pair is validated later
 * catches a blank URL combined with Postback or Both.
 */
using System;
using System.Linq;
using MelveDex.Domain;
using MelveDex.Domain.ExternalAccessoryManagement;
using MelveDex.Plugin.Moneris.Standard.Model.Enum;

namespace MelveDex.Plugin.Moneris.Standard
{
    /// <summary>
    /// Static class, so the two fields below are shared process-wide and every validator call reads
    /// and writes the same state.
    /// </summary>
    internal static class Settings
    {
        /// <summary>
        /// The last integration method accepted by ValidateIntegrationMethod, which
        /// ValidatePostbackUrl reads to decide whether a blank URL is allowed. Until a method is
        /// first accepted it holds the enum's default value.
        /// </summary>
        private static IntegrationMethod integrationMethod;
        /// <summary>
        /// The last URL accepted by ValidatePostbackUrl, including a blank one. Null means no URL
        /// has been validated yet, and ValidateIntegrationMethod then skips its URL check.
        /// </summary>
        private static string postbackUrl;

        /// <summary>
        /// Takes an empty settings service object and assigns a list of server specific settings to it.
        /// Method not intended to be used outside of the plug in
        /// </summary>
        /// <param name="settingsService">Empty settings service object</param>
        /// <returns>Populated settings service object</returns>
        internal static ISettingsService CreateSettings(ISettingsService settingsService)
        {
            // This is a "dummy" setting that we use to show more detailed description of the plugin. Most
            // Non-servers ignore the setting.
            settingsService.
                AddSetting(
                    new Setting(
                        SettingType.PluginDescription,
                        "Plugin Description",
                        "Moneris is a cloud solution that connects to a terminal using pairing code. A " +
                        "previus setup in a portal is needed before communications can be established. " +
                        "Please readup on the methods available before selection is done.",
                        DataType.String,
                        value => { return false; },
                        true,
                        false,
                        true));

            // All other settings

            settingsService.AddSetting(
                new Setting(
                    SettingType.ReleaseDate,
                    "Release date",
                    new DateTime(2019, 12, 9),
                    DataType.Date,
                    MelveDex.Core.SettingsService.ValidateDate,
                    true,
                    false,
                    true));

            // Defaults to 10, and ValidateTimeout rejects only non-integers and negatives, so 0 is
            // accepted.
            settingsService.AddSetting(
             new Setting(
                    SettingType.MonerisTimeout,
                    "Connection timeout in milliseconds",
                    10,
                    DataType.Integer,
                    ValidateTimeout,
                    false,
                    false,
                    false));

            // The default of 40 satisfies ValidateReceiptLineWidth, which needs an integer above
            // 10.
            settingsService.AddSetting(
                new Setting(
                    SettingType.MaxCharactersPerReceiptLine,
                    "Number of characters in the receipt line",
                    40,
                        DataType.Integer,
                        ValidateReceiptLineWidth,
                        true,
                        false,
                        false));                    

            // Defaults to an empty string, the one value ValidateMerchant rejects, so a store ID
            // must be entered before a value passes.
            settingsService.AddSetting(
                new Setting(
                    SettingType.MonerisStoreId,
                    "Store ID",
                    "",
                    DataType.String,
                    ValidateMerchant,
                    true,
                    false,
                    false));

            // Same empty default and non-empty rule as the store ID, checked by
            // ValidateTerminalId.
            settingsService.AddSetting(
                new Setting(
                    SettingType.MonerisTerminalId,
                    "Terminal No.",
                    "",
                    DataType.String,
                    ValidateTerminalId,
                    true,
                    false,
                    false));

            // ValidateAPIKey checks only that the text is not empty; no format is tested.
            settingsService.AddSetting(
                new Setting(
                    SettingType.MonerisApiToken,
                    "API Token for cloud connection",
                    "<API_TOKEN>",
                    DataType.String,
                    ValidateAPIKey,
                    false,
                    true,
                    false));

            // ValidateHostAddress rejects only blank text; the address is not parsed as a URI, so
            // any non-blank string passes.
            settingsService.AddSetting(
                new Setting(
                    SettingType.MonerisHostIpPort,
                    "Moneris Host Address",
                    "https://ippostest.moneris.com/Terminal/",
                    DataType.String,
                    ValidateHostAddress,
                    true,
                    false,
                    false));

            // The default is stored as the enum member's name because ValidateTipOption compares
            // against Enum.GetNames; an empty string also passes.
            settingsService.AddSetting(
                new Setting(
                    SettingType.MonerisTipOption,
                    "Tip Options",
                    TipOption.ByAmountOrPercentage.ToString(),
                    DataType.String,
                    ValidateTipOption,
                    false,
                    false,
                    false));

            // The default uses the same member-name form; ValidateIntegrationMethod records the
            // parsed value for the postback URL cross-check.
            settingsService.AddSetting(
                new Setting(
                    SettingType.MonerisIntegrationMethod,
                    "Integration Method",
                    MelveDex.Plugin.Moneris.Standard.Model.Enum.IntegrationMethod.Polling.ToString(),
                    DataType.String,
                    ValidateIntegrationMethod,
                    false,
                    false,
                    false));

            // ValidatePostbackUrl accepts a blank value unless the last accepted integration
            // method is Postback or Both.
            settingsService.AddSetting(
                new Setting(
                    SettingType.MonerisPostbackUrl,
                    "Postback Url",
                    "http://localdev.example/melvedex//paymentresponse.aspx",
                    DataType.String,
                    ValidatePostbackUrl,
                    true,
                    false,
                    false));

            // Only an empty string or one of the eight single letters listed in
            // ValidateEntryMethod passes.
            settingsService.AddSetting(
                new Setting(
                    SettingType.MonerisEntryMethod,
                    "Entry Method (Leave this field empty to allow all card entry methods)",
                    "",
                    DataType.String,
                    ValidateEntryMethod,
                    true,
                    false,
                    false));

            // The instance passed in is returned, now holding the added settings.
            return settingsService;
        }

        /// <summary>
        /// Accepts text that parses as an int greater than 10. Example: "11" passes, "10" fails the
        /// lower bound, and "abc" or "3000000000" fail the parse because neither is Int32 text.
        /// </summary>
        private static bool ValidateReceiptLineWidth(object value)
        {
            if (!int.TryParse(value.ToString(), out int w))
            {
                // Each rejection in these validators is logged at Error level before the throw, so
                // the reason reaches the plugin log as well as the caller.
                PluginLogger.Log(LoggingLevel.Error, "Line width must be an interger value");
                throw new EAException(EAException.EAErrorCode.ConfigurationSettingsError, "Line width must be an interger value.");
            }
            else if (w <= 10)
            {
                PluginLogger.Log(LoggingLevel.Error, "Line width must be larger than 10");
                throw new EAException(EAException.EAErrorCode.ConfigurationSettingsError, "Line width must be larger than 10");
            }
            else if (w > 2147483647)
            {
                PluginLogger.Log(LoggingLevel.Error, "Line width can't be bigger than " + 2147483647.ToString());
                throw new EAException(EAException.EAErrorCode.ConfigurationSettingsError, "Line width can't be bigger than " + 2147483647.ToString() + ".");
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// Passes any non-empty text, so a single space (length 1) is accepted; only "" is
        /// rejected.
        /// </summary>
        private static bool ValidateMerchant(object value)
        {
            if (value.ToString().Length != 0)
            {
                return true;
            }
            else
            {
                PluginLogger.Log(LoggingLevel.Error, "Store ID must be set");
                throw new EAException(EAException.EAErrorCode.ConfigurationSettingsError, "Store ID must be set.");
            }
        }

        /// <summary>
        /// Same non-empty check as ValidateMerchant, applied to the terminal number.
        /// </summary>
        private static bool ValidateTerminalId(object value)
        {
            if (value.ToString().Length != 0)
            {
                return true;
            }
            else
            {
                PluginLogger.Log(LoggingLevel.Error, "Pin Pad No. must be set");
                throw new EAException(EAException.EAErrorCode.ConfigurationSettingsError, "Pin Pad No. must be set.");
            }
        }

        private static bool ValidateAPIKey(object value)
        {
            if (value.ToString().Length != 0)
            {
                return true;
            }
            else
            {
                PluginLogger.Log(LoggingLevel.Error, "API Token must be set");
                throw new EAException(EAException.EAErrorCode.ConfigurationSettingsError, "API Token must be set.");
            }
        }

        /// <summary>
        /// Empty text is allowed; any other text must equal a TipOption member name exactly. The
        /// string match is ordinal and case-sensitive, so "ByAmountOrPercentage" passes while
        /// "byamountorpercentage" fails.
        /// </summary>
        private static bool ValidateTipOption(object tipOption)
        {
            if (!string.IsNullOrEmpty(tipOption.ToString()) && !Enum.GetNames(typeof(TipOption)).Contains(tipOption.ToString()))
            {
                PluginLogger.Log(LoggingLevel.Error, "Could not parse value to TipOption, type: " + tipOption.ToString());
                throw new EAException(EAException.EAErrorCode.ConfigurationSettingsError, "Could not parse value to TipOption");
            }
            return true;
        }

        private static bool ValidateIntegrationMethod(object method)
        {
            // The GetNames check runs first because Enum.TryParse on its own also accepts numeric
            // text such as "1" and comma-separated names. Requiring an exact member name rejects
            // those, so TryParse here only supplies the typed value.
            if (!Enum.GetNames(typeof(IntegrationMethod)).Contains(method.ToString()) ||
                !Enum.TryParse(method.ToString(), out IntegrationMethod meth))
            {
                PluginLogger.Log(LoggingLevel.Error, "Could not parse value to IntegrationMethod, type: " + method.ToString());
                throw new EAException(EAException.EAErrorCode.ConfigurationSettingsError, "Could not parse value to IntegrationMethod");
            }
            // The cross-check with postbackUrl applies only to Postback and Both; any other method
            // is recorded without looking at the URL.
            if (meth == IntegrationMethod.Postback || meth == IntegrationMethod.Both)
            {
                // Null means ValidatePostbackUrl has not run yet, so the check is left to it. A
                // recorded blank URL means the pair conflicts. Example: "" was accepted while the
                // method was Polling, then Both is entered, and the exception fires here.
                if (postbackUrl != null && string.IsNullOrWhiteSpace(postbackUrl))
                {
                    PluginLogger.Log(LoggingLevel.Error, "Postback Url can't be empty when Integration Method is Postback or Both");
                    throw new EAException(EAException.EAErrorCode.ConfigurationSettingsError, "Postback Url can't be empty when Integration Method is Postback or Both.");
                }
            }
            // Stored only after every check passes, so a rejected value leaves the previous method
            // in place for ValidatePostbackUrl.
            integrationMethod = meth;
            return true;
        }

        /// <summary>
        /// Requires an exact, case-sensitive match, so "b" or "BC" fail while "" and "B" pass.
        /// </summary>
        private static bool ValidateEntryMethod(object value)
        {
            var entryString = value.ToString();
            if (entryString.Equals(String.Empty) ||
                entryString.Equals("B") ||
                entryString.Equals("C") ||
                entryString.Equals("D") ||
                entryString.Equals("E") ||
                entryString.Equals("H") ||
                entryString.Equals("M") ||
                entryString.Equals("U") ||
                entryString.Equals("T"))
            {
                return true;
            }
            PluginLogger.Log(LoggingLevel.Error, "Please enter a valid entry method, see moneris documentation for further info on entry methods");
            throw new EAException(EAException.EAErrorCode.ConfigurationSettingsError, "Please enter a valid entry method, see moneris documentation for further info on entry methods");
        }

        /// <summary>
        /// Mirrors the cross-check in ValidateIntegrationMethod: a blank URL is rejected only when
        /// the recorded method is Postback or Both. A non-blank URL is accepted without any format
        /// check.
        /// </summary>
        private static bool ValidatePostbackUrl(object value)
        {
            PluginLogger.Log(LoggingLevel.Detail, "Validating Postback URL");
            var url = value.ToString();
            if (string.IsNullOrWhiteSpace(url))
            {
                if (integrationMethod == IntegrationMethod.Postback || integrationMethod == IntegrationMethod.Both)
                {
                    PluginLogger.Log(LoggingLevel.Error, "Postback Url can't be empty when Integration Method is Postback or Both");
                    throw new EAException(EAException.EAErrorCode.ConfigurationSettingsError, "Postback Url can't be empty when Integration Method is Postback or Both.");
                }
            }

            // Stored even when blank, so a later change of integration method to Postback or Both
            // can still be rejected by ValidateIntegrationMethod.
            postbackUrl = url;
            return true;
        }

        private static bool ValidateHostAddress(object value)
        {
            PluginLogger.Log(LoggingLevel.Detail, "Validating IP address");

            if (string.IsNullOrWhiteSpace(value.ToString()))
            {
                PluginLogger.Log(LoggingLevel.Error, "Host address can't be empty");
                throw new EAException(EAException.EAErrorCode.ConfigurationSettingsError, "Host address can't be empty.");
            }
            return true;
        }

        /// <summary>
        /// Accepts int text of zero or more. Example: "-1" fails with the negative message, and
        /// "1.5" fails the integer parse.
        /// </summary>
        private static bool ValidateTimeout(object value)
        {
            if (!int.TryParse(value.ToString(), out int t))
            {
                PluginLogger.Log(LoggingLevel.Error, "Timeout has to be an integer value");
                throw new EAException(EAException.EAErrorCode.ConfigurationSettingsError, "Timeout has to be an integer value.");
            }
            else if (t < 0)
            {
                PluginLogger.Log(LoggingLevel.Error, "Timeout can't be a negative number");
                throw new EAException(EAException.EAErrorCode.ConfigurationSettingsError, "Timeout can't be a negative number.");
            }
            else
            {
                return true;
            }
        }
    }
}
