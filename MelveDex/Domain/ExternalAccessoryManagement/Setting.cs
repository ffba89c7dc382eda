/*
 * Holds the declaration of one plug-in setting, with its current value, plus the request and
 * answer types of a reader. VerifyValue is the check a candidate value is given to.
 */
using System;

namespace MelveDex.Domain.ExternalAccessoryManagement
{
    /// <summary>A setting of a plug-in: its key, what it is, its default and how a value is checked.</summary>
    public class Setting
    {
        /// <summary>
        /// With this constructor IsVisible still starts true from its initializer, while Value and
        /// DefaultValue stay null.
        /// </summary>
        public Setting() { }

        /// <summary>
        /// Value starts equal to the default. isPassword has no property of its own: it only forces
        /// SensitiveData to true, so a password setting is always sensitive.
        /// </summary>
        public Setting(SettingType key, string description, object defaultValue, DataType type, Func<object, bool> verifyValue,
            bool required = false, bool sensitiveData = false, bool isReadOnly = false, bool isVisible = true, bool isPassword = false)
        {
            Key = key;
            Description = description;
            DefaultValue = defaultValue;
            Value = defaultValue;
            Type = type;
            VerifyValue = verifyValue;
            Required = required;
            SensitiveData = sensitiveData || isPassword;
            IsReadOnly = isReadOnly;
            IsVisible = isVisible;
        }

        public SettingType Key { get; set; }
        public string Description { get; set; }
        public object DefaultValue { get; set; }
        public DataType Type { get; set; }
        public Func<object, bool> VerifyValue { get; set; }
        public bool Required { get; set; }
        public bool SensitiveData { get; set; }
        public bool IsReadOnly { get; set; }
        public bool IsVisible { get; set; } = true;
        public object Value { get; set; }
    }

    public class ReaderRequest
    {
        public string DisplayText { get; set; }
        public ReadType ReadType { get; set; }

        /// <summary>
        /// DisplayText, then the read type's name in brackets; a null DisplayText concatenates as
        /// empty, leaving just the bracketed type.
        /// </summary>
        public override string ToString() => DisplayText + " (" + ReadType + ")";
    }

    public class ReaderResponse
    {
        public string Data { get; set; }
        public ReadType ReadType { get; set; }
    }
}
