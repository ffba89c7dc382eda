namespace MelriVik.NAV
{
    using System;
    using System.Linq;
    using System.Runtime.Serialization;
    using System.Text;
    using System.Xml;
    using System.IO;
    
    using Opos;
    using Opos.Objects;
    using Opos.Properties;

    /// <summary>
    /// A generic interface for the ToXml and LoadFromXml methods.
    /// Should Be implemented for all OPOS config classes
    /// </summary>
    [Serializable]
    public class Config
    {
        /// <summary>
        /// Writes a device config to a Xml string
        /// </summary>
        /// <returns>Xml string representation of device confi</returns>
        public string ToXml()
        {
            // The serializer is built from the runtime type, so a subclass writes its own fields
            // and its own root element.
            var SR = new DataContractSerializer(GetType());
            var stream = new MemoryStream();
            SR.WriteObject(stream, this);
            stream.Seek(0, SeekOrigin.Begin);
            // The result is the raw UTF-8 bytes of the buffer. Reading it back with LoadFromXml
            // needs the same encoding.
            return Encoding.UTF8.GetString(stream.ToArray());
        }
        /// <summary>
        /// Creates a device config from an xml string
        /// </summary>
        /// <param name="xml">The xml string</param>
        /// <param name="type">The type of the device config</param>
        /// <returns>The device config</returns>
        public static object LoadFromXml(string xml, Type type)
        {
            // DeviceConfig is abstract and its root element does not say which subclass to build,
            // so this returns null instead of trying to read it.
            if (type == typeof(DeviceConfig))
            {
                return null;
            }
            var SR = new DataContractSerializer(type);
            var xmlBytes = Encoding.UTF8.GetBytes(xml);
            object returnObj;
            using (var stream = new MemoryStream(xmlBytes))
            {
                // ReadObject throws if the root element does not match the contract of the given
                // type.
                returnObj = SR.ReadObject(stream);
            }

            // The object already has the requested type, so this conversion does not change the
            // value.
            return Convert.ChangeType(returnObj, type);
        }

        /// <summary>
        /// This method can load an xml config string genereated by an earlier version of OPOS.
        /// It does not support the LoadFromXml method on DeviceConfig, since there is no way of
        /// knowing what type of object to initialize. This method must be used instead.
        /// </summary>
        /// <param name="xml">The xml string</param>
        /// <param name="type">The class of the type wanted</param>
        /// <returns>The object</returns>
        public static object LoadFromXmlFallback(string xml, Type type)
        {
            var xmlDocument = new XmlDocument();
            // With no resolver, external entities and DTDs are never fetched while the XML is
            // parsed.
            xmlDocument.XmlResolver = null;
            xmlDocument.LoadXml(xml);
            // Fields are read from the children of the document's last node. An empty string makes
            // LoadXml throw before this point.
            var childs = xmlDocument.LastChild.ChildNodes;
            var ret = Activator.CreateInstance(type);

            foreach (XmlNode child in childs)
            {
                var val = ret as EFTConfig;
                // Only EFTConfig has a "Settings" element, and each of its children becomes a
                // Setting.
                if (val != null && child.Name == "Settings")
                {
                    foreach (XmlNode settingNode in child.ChildNodes)
                    {
                        val.AddSetting(new Setting(settingNode));
                    }
                }
                else
                {
                    // Element names must match public field names exactly. Properties, such as
                    // those on MSRConfig, are not found, and elements with unknown names are
                    // skipped.
                    var childField = type.GetField(child.Name);
                    if (childField != null)
                    {
                        // Enum text must name a member. Other text must convert to the field type,
                        // or the whole load throws.
                        childField.SetValue(ret, childField.FieldType.IsEnum ? Enum.Parse(childField.FieldType, child.InnerText) : Convert.ChangeType(child.InnerText, childField.FieldType));
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Gets the matching config type from a DeviceType
        /// </summary>
        /// <param name="type">Device type</param>
        /// <returns>Config type</returns>
        public static Type DeviceTypeToConfigType(DeviceTypes type)
        {
            switch (type)
            {
                case DeviceTypes.Drawer:
                    return typeof(DrawerConfig);
                case DeviceTypes.LineDisplay:
                    return typeof(DisplayConfig);
                case DeviceTypes.Printer:
                    return typeof(PrinterConfig);
                case DeviceTypes.Scanner:
                    return typeof(ScannerConfig);
                case DeviceTypes.EFT:
                    return  typeof(EFTConfig);
                case DeviceTypes.Forecourt:
                    return typeof(ForecourtConfig);
                case DeviceTypes.SerialDevice:
                    return typeof(SerialDeviceConfig);
                case DeviceTypes.MSR:
                    return typeof(MSRConfig);
                case DeviceTypes.DualDisplay:
                    return typeof(DualDisplayConfig);
                case DeviceTypes.Scale:
                    return typeof(ScaleConfig);
                case DeviceTypes.DallasKey:
                    return typeof(DallasKeyConfig);
                case DeviceTypes.KeyLock:
                case DeviceTypes.AuthenticationDevice:
                    return typeof(KeyLockConfig);
                default:
                    // Any unmapped kind, including None, falls back to the abstract DeviceConfig.
                    // LoadFromXml returns null for that type.
                    return typeof(DeviceConfig);
            }
        }

        public static Type DeviceTypeToConfigType(string type)
        {
            return DeviceTypeToConfigType(StringToDeviceType(type));
        }

        /// <summary>
        /// Matching is case-insensitive. The aliases are checked first, and any other text is tried
        /// as an enum name, so "Scale" maps to Scale.
        /// </summary>
        public static DeviceTypes StringToDeviceType(string deviceType)
        {
            //all code must a) be in lower case and b) separated
            var lowerCase = deviceType.ToLower();
            switch (lowerCase)
            {
                case "display":
                    return DeviceTypes.LineDisplay;
                case "cashdrawer":
                    return DeviceTypes.Drawer;
                case "posprinter":
                    return DeviceTypes.Printer;
                case "eft":
                    return DeviceTypes.EFT;
                case "forecourt":
                    return DeviceTypes.Forecourt;
                case "serialdevice":
                    return DeviceTypes.SerialDevice;
                case "msr":
                    return DeviceTypes.MSR;
                case "dallaskey":
                    return DeviceTypes.DallasKey;
                // All three aliases map to KeyLock.
                case "authentication":
                case "authenticationdevice":
                case "keylock":
                    return DeviceTypes.KeyLock;
                default:
                    DeviceTypes retVal;
                    try
                    {
                        retVal = (DeviceTypes)Enum.Parse(typeof(DeviceTypes), deviceType, true);
                    }
                    catch
                    {
                        // Text that fits no alias and no enum name yields None, which makes Empty
                        // report true.
                        retVal = DeviceTypes.None;
                    }
                    
                    return retVal;
            }
        }

        public override string ToString()
        {
            return Opos.Objects.Utils.Serialize(this);
        }
    }

}
