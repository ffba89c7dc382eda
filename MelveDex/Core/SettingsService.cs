/*
 * AddSetting lays a stored value over the declared one, and UpdateValue checks a new value,
 * converts it to the type of the default and writes it to the store. The typed getters convert
 * Value on each call. The static Validate methods are rules to hand to a Setting as VerifyValue.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using MelveDex.Domain;
using MelveDex.Domain.ExternalAccessoryManagement;

namespace MelveDex.Core
{
    /// <summary>
    /// The settings of a plug-in. The plug-in declares them with their defaults; a value that is changed is checked by
    /// the setting's own rule and kept in the plug-in's store, so it is the value after a restart. The framework adds
    /// its own version as a read-only setting.
    /// </summary>
    public class SettingsService : ISettingsService
    {
        public const string Version = "1.0.0";
        private readonly Store _store;
        private readonly List<Setting> _settings = new List<Setting>();

        public SettingsService(string storeName)
        {
            _store = new Store(storeName, "settings");
            // Registered in the constructor, before any plug-in setting.
            AddSetting(new Setting(SettingType.MelveDexVersion, "Version of the payment framework", Version, DataType.String, ValidateString, false, false, true));
        }

        public void AddSetting(Setting setting)
        {
            // Declaring a key again replaces the earlier declaration.
            _settings.RemoveAll(s => s.Key == setting.Key);
            // Stored text wins over the declared Value, which wins over DefaultValue; stored text
            // that can't be converted makes AddSetting throw.
            setting.Value = _store.Read().TryGetValue(setting.Key.ToString(), out string stored)
                ? FromText(stored, setting.DefaultValue)
                : setting.Value ?? setting.DefaultValue;
            _settings.Add(setting);
        }

        /// <summary>
        /// The list is a copy, but the Setting objects in it are the same ones.
        /// </summary>
        public List<Setting> GetAllSettings() => _settings.ToList();

        public string GetValueString(SettingType key) => Get(key).Value?.ToString();

        /// <summary>
        /// Convert.ToInt32 of a null Value gives 0, and Convert.ToBoolean gives false.
        /// </summary>
        public int GetValueInt(SettingType key) => Convert.ToInt32(Get(key).Value, CultureInfo.InvariantCulture);

        public bool GetValueBool(SettingType key) => Convert.ToBoolean(Get(key).Value, CultureInfo.InvariantCulture);

        /// <summary>
        /// Enum.Parse matches names case-sensitively and throws on an unknown name.
        /// </summary>
        public ConnectionType GetValueConnectionType(SettingType key) => (ConnectionType)Enum.Parse(typeof(ConnectionType), GetValueString(key));

        /// <summary>Changes a setting that may be changed, to a value that its rule accepts, and keeps it.</summary>
        public void UpdateValue(SettingType key, object value)
        {
            Setting setting = Get(key);
            if (setting.IsReadOnly)
                throw new EAException(EAException.EAErrorCode.InvalidSetting, $"The setting {key} can't be changed.");
            // A setting without VerifyValue accepts any value.
            if (setting.VerifyValue != null && !setting.VerifyValue(value))
                throw new EAException(EAException.EAErrorCode.InvalidSetting, $"The value '{value}' is not valid for the setting {key}.");
            // E.g. the string "8080" for a setting with an int default becomes the int 8080, and
            // "8080" is what gets stored.
            setting.Value = FromText(Convert.ToString(value, CultureInfo.InvariantCulture), setting.DefaultValue);
            _store.Write(key.ToString(), Convert.ToString(setting.Value, CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Throws for a key that was never declared.
        /// </summary>
        private Setting Get(SettingType key) =>
            _settings.FirstOrDefault(s => s.Key == key)
            ?? throw new EAException(EAException.EAErrorCode.InvalidSetting, $"The setting {key} is not declared.");

        /// <summary>A stored value as the type of the setting's default.</summary>
        private static object FromText(string text, object defaultValue)
        {
            // A null or string default keeps the text; an enum default takes a name or a number;
            // any other default is converted with the invariant culture, e.g. "1.5" to a double.
            if (defaultValue == null || defaultValue is string) return text;
            if (defaultValue is Enum) return Enum.Parse(defaultValue.GetType(), text);
            return Convert.ChangeType(text, defaultValue.GetType(), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Only an actual string passes; an int given to a string setting is rejected.
        /// </summary>
        public static bool ValidateString(object value) => value is string;

        /// <summary>
        /// bool.TryParse ignores case, so "False" passes.
        /// </summary>
        public static bool ValidateBool(object value) => bool.TryParse(Convert.ToString(value), out _);

        public static bool ValidateInt(object value) => int.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), out _);

        /// <summary>
        /// The range is 1 to 65535 inclusive.
        /// </summary>
        public static bool ValidatePort(object value) =>
            int.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), out int port) && port > 0 && port <= 65535;

        public static bool ValidateTimeout(object value) =>
            int.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), out int timeout) && timeout > 0;

        public static bool ValidateIP(object value) => IPAddress.TryParse(Convert.ToString(value), out _);

        public static bool ValidateDate(object value) =>
            value is DateTime || DateTime.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture, DateTimeStyles.None, out _);

        /// <summary>
        /// "COM3" and "com3" pass; "COM" fails because nothing follows the prefix, and null becomes
        /// "" and fails.
        /// </summary>
        public static bool ValidateCOMPort(object value) =>
            Convert.ToString(value).StartsWith("COM", StringComparison.OrdinalIgnoreCase) && int.TryParse(Convert.ToString(value).Substring(3), out _);

        /// <summary>
        /// Alphabetic or numeric ISO 4217 codes pass; one that maps to Unknown fails.
        /// </summary>
        public static bool ValidateCurrencyCode(object value) =>
            CurrencyCodeService.Instance.GetCurrencyCode(Convert.ToString(value)) != CurrencyCode.Unknown;

        public static bool ValidateLanguage(object value)
        {
            // An unknown culture name throws CultureNotFoundException, which is turned into false.
            try { return CultureInfo.GetCultureInfo(Convert.ToString(value)) != null; }
            catch (CultureNotFoundException) { return false; }
        }

        /// <summary>
        /// Empty text and text with characters that Path.GetInvalidPathChars lists fail.
        /// </summary>
        public static bool ValidatePath(object value) =>
            !string.IsNullOrEmpty(Convert.ToString(value)) && Convert.ToString(value).IndexOfAny(Path.GetInvalidPathChars()) < 0;

        /// <summary>
        /// E.g. 20 and 80 pass, 19 and 81 fail.
        /// </summary>
        public static bool ValidateReceiptLineWidth(object value) =>
            int.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), out int width) && width >= 20 && width <= 80;

        /// <summary>
        /// E.g. "T01" passes and "T-01" fails; char.IsLetterOrDigit accepts letters outside ASCII
        /// too.
        /// </summary>
        public static bool ValidateTerminalId(object value) =>
            !string.IsNullOrWhiteSpace(Convert.ToString(value)) && Convert.ToString(value).All(char.IsLetterOrDigit);
    }
}
