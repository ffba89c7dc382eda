/*
 * Describes one keyed setting with a value, default, data type, options and flags. It can fill
 * itself from a Setting XML element, and the fallback loader in Config builds EFT settings this
 * way from each child of a Settings node.
 */
namespace MelriVik.NAV
{
    using System.Collections.Generic;
    using System;
    using System.Linq;
    using System.Reflection;
    using System.Xml;
    using Opos;
    using Opos.Properties;
    using Opos.Objects;

    /// <summary>
    /// Generic configuration setting class.
    /// </summary>
    public class Setting
    {
        public enum DataType
        {
            /// <summary>
            /// Option is -1 and Date is pinned to 5, so the underlying numbers are String 0, Int 1,
            /// Bool 2, Decimal 3 and Date 5, with 4 unused.
            /// </summary>
            Option = -1,
            String,
            Int,
            Bool,
            Decimal,
            Date = 5
        }

        public string Key;
        public object Value;
        public object DefaultValue;
        public DataType Type;
        public bool Required;
        public string Description;
        public bool SensitiveData;

        /// <summary>
        /// This setting will be displayed as read only in the config wizard.
        /// However, it can still be set when using the config utility
        /// with an xml input
        /// </summary>
        public bool IsReadOnly;
        public List<string> Options;

        public Setting()
        {
            Options = new List<string>();
        }

        public Setting(XmlNode xmlNode) : this()
        {
            ToClass(xmlNode);
        }

        public override string ToString()
        {
            return string.Format("{0}: {1}", Key, Value);
        }

        public void ToClass(XmlNode settingNode)
        {
            if (settingNode == null || settingNode.Name != "Setting")
            {
                return;
            }

            var settingChildren = settingNode.ChildNodes;
            var t = typeof (Setting);
            foreach (XmlNode child in settingChildren)
            {
                if (child.Name == "Options")
                {
                    // An empty Options element is skipped. Options are appended, so calling
                    // ToClass twice on the same instance duplicates them.
                    if (!child.HasChildNodes || child.ChildNodes.Count <= 0)
                    {
                        continue;
                    }
                    foreach (XmlNode option in child.ChildNodes)
                    {
                        Options.Add(option.InnerText);
                    }
                }
                else
                {
                    var objField = t.GetField(child.Name);
                    if (objField != null)
                    {
                        // Child elements map to public fields by exact name, and unknown names are
                        // ignored. Enums are parsed by member name and throw on unknown text.
                        // Other fields go through Convert.ChangeType, so Value and DefaultValue,
                        // being typed as object, keep the raw string.
                        objField.SetValue(this, objField.FieldType.IsEnum ? Enum.Parse(objField.FieldType, child.InnerText) : Convert.ChangeType(child.InnerText, objField.FieldType));
                    }
                }
            }
        }
    }

}
