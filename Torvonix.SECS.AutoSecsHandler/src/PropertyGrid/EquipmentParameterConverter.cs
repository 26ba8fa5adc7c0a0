/*
 * Lets a property grid show an EquipmentParameter as one line of text taken from its XmlValue
 * node, while still expanding into sub-properties. The text depends on how deeply the node's
 * elements nest: no element children gives the node's text, one child with no element children
 * gives that child's text, and anything else gives the raw inner XML. A null node shows as an
 * empty string.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;

namespace Torvonix.SECS.AutoSecsHandler.PropertyGrid
{
    internal class EquipmentParameterConverter : ExpandableObjectConverter
    {
        public override bool CanConvertTo(ITypeDescriptorContext context, System.Type destinationType)
        {
            if (destinationType == typeof(EquipmentParameter))
                return true;

            return base.CanConvertTo(context, destinationType);
        }

        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            if (destinationType == typeof(string) && value is EquipmentParameter)
            {
                EquipmentParameter equipmentParameter = (EquipmentParameter)value;
                System.Xml.XmlNode node = equipmentParameter.XmlValue;

                if (node != null)
                {
                    // Only element children are counted; text, comment and whitespace nodes are
                    // filtered out. So <v>5</v> has zero here and shows as "5".
                    List<System.Xml.XmlElement> lstChildrenNodes = node.ChildNodes.OfType<System.Xml.XmlElement>().ToList();

                    if (lstChildrenNodes != null && (lstChildrenNodes.Count == 0 || (lstChildrenNodes.Count == 1 && lstChildrenNodes[0].NodeType == System.Xml.XmlNodeType.Text)))
                    {
                        return node.InnerText;
                    }
                    
                    // Example: <p><x>5</x></p> has one element child with no element children of
                    // its own, so "5" is returned instead of "<x>5</x>".
                    if (lstChildrenNodes != null && lstChildrenNodes.Count == 1)
                    {
                        List<System.Xml.XmlElement> lstsubChildrenNodes = lstChildrenNodes[0].ChildNodes.OfType<System.Xml.XmlElement>().ToList();

                        if (lstsubChildrenNodes != null && (lstsubChildrenNodes.Count == 0 || (lstsubChildrenNodes.Count == 1 && lstsubChildrenNodes[0].NodeType == System.Xml.XmlNodeType.Text)))
                        {
                            return lstChildrenNodes[0].InnerText;
                        }
                    }

                    // Two or more element children, or one child with nested elements, fall back
                    // to the markup, e.g. "<a>1</a><b>2</b>".
                    return node.InnerXml;
                }
                else
                {
                    return "";
                }
            }

            return base.ConvertTo(context, culture, value, destinationType);
        }
    }
}
