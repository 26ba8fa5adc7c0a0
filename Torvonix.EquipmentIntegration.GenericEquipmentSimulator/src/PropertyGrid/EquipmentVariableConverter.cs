using Torvonix.SECS.AutoSecsHandler;
using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Xml;

namespace Torvonix.EquipmentIntegration.GenericEquipmentSimulator.PropertyGrid
{
    /// <summary>
    /// Expands a variable row of the Parameters tab and shows its CurrentValue as text. An XmlNode
    /// value is flattened as the rule engine's EquipmentParameterConverter does: plain text, the
    /// text of a single wrapper element, or else the inner XML.
    /// </summary>
    internal class EquipmentVariableConverter : ExpandableObjectConverter
    {
        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            if (destinationType == typeof(string) && value is EquipmentVariable)
            {
                object current = ((EquipmentVariable)value).CurrentValue;
                XmlNode node = current as XmlNode;
                if (node == null)
                {
                    return current == null ? "" : current.ToString();
                }

                XmlElement[] children = node.ChildNodes.OfType<XmlElement>().ToArray();
                if (children.Length == 0)
                {
                    return node.InnerText;
                }
                if (children.Length == 1 && !children[0].ChildNodes.OfType<XmlElement>().Any())
                {
                    return children[0].InnerText;
                }
                return node.InnerXml;
            }

            return base.ConvertTo(context, culture, value, destinationType);
        }
    }
}
