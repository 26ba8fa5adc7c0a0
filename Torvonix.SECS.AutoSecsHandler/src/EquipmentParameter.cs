/*
 * Holds a named equipment parameter, optionally indexed, whose value is stored as XML under the
 * Value child of its configuration node. A non-empty value is parsed as XML inside a single Item
 * element, and XmlValue exposes the Value element directly, creating it when missing. DisplayName
 * and ToString combine the name, index and value for display.
 */
using System;
using System.ComponentModel;
using System.Xml;
using Torvonix.SECS.AutoSecsHandler.PropertyGrid;
using Torvonix.Utilities;

namespace Torvonix.SECS.AutoSecsHandler
{
    [TypeConverter(typeof(EquipmentParameterConverter))]
    public class EquipmentParameter : XmlConfigObject
    {
        [Browsable(false)]
        public String DisplayName
        {
            get
            {
                // With Name "Temp" and Index "2" the result is "Temp[2]"; with an empty Index it
                // is just "Temp".
                String index = String.Empty;
                if (!String.IsNullOrEmpty(Index))
                {
                    index = "[" + Index + "]";
                }
                return String.Format("{0}{1}", Name, index);
            }
        }

        public String Index
        {
            get { return GetPropertyValue<String>("Index", ""); }
            set { SetPropertyValue("Index", value); }
        }

        public String Value
        {
            get { return GetPropertyValue<String>("Value", ""); }
            set
            {
                // A non-empty value is parsed as XML inside a fresh Item element. Existing
                // content is cleared first so only one Item remains.
                if (!String.IsNullOrEmpty(value))
                {
                    if (XmlValue.HasChildNodes)
                    {
                        XmlValue.InnerXml = "";
                    }

                    XmlValue.AppendChild(Torvonix.Utilities.Utilities.GetOwnerDocument(XmlValue).CreateElement("Item"));
                    // The text is parsed as XML, so "<A>1</A>" gives
                    // <Value><Item><A>1</A></Item></Value>; text that isn't well-formed makes the
                    // InnerXml assignment throw.
                    XmlValue["Item"].InnerXml = value;
                }
                else
                {
                    SetPropertyValue("Value", "");
                }
                RaisePropertyChanged("XmlValue");
            }
        }

        [Browsable(false)]
        public XmlNode XmlValue
        {
            get
            {
                if (ConfigNode == null)
                {
                    return null;
                }
                XmlNode nodeValue = ConfigNode["Value"];
                if (nodeValue != null)
                {
                    return nodeValue;
                }
                else
                {
                    // A missing Value element is created empty before it is returned.
                    SetPropertyValue("Value", "");
                    return ConfigNode["Value"];
                }
            }
            set
            {
                if (value != null)
                {
                    // The whole given node, including its own element, becomes the content of
                    // Value and replaces what was there.
                    XmlValue.InnerXml = value.OuterXml;
                }
                else
                {
                    // Null clears the value through the Value setter.
                    Value = "";
                }
                RaisePropertyChanged("Value");
                RaisePropertyChanged("XmlValue");
            }
        }

        public EquipmentParameter()
        { }

        public EquipmentParameter(XmlNode node) : base(node)
        { }

        public override string GetEmptyXml()
        {
            return "<Name/><Index/><Value/>";
        }

        public override string ToString()
        {
            return string.Format("{0}={1}", DisplayName, Value);
        }
    }
}
