/*
 * Holds a simple execution parameter (data text, property type, options) and defines converters
 * that set how collections and an enum appear as one line of text in a property grid. The
 * collection converters show the first string or a count. The enum converter maps each value to
 * and from its Description attribute and falls back to the member name. Every other conversion
 * goes to the base converter.
 */
using System;
using System.Linq;
using System.Xml.Serialization;
using System.ComponentModel;
using System.Globalization;
using System.Windows.Forms;
using System.Collections.ObjectModel;
using Torvonix.Utilities;

#pragma warning disable 0612, 1591

namespace Torvonix.SECS.AutoSecsHandler.PropertyGrid
{
    /// <summary>
    /// The parameterless constructor leaves Data and Options null and Type at the enum's zero
    /// value.
    /// </summary>
    public class ExecutionParameter
    {
        public string Data
        { get; set; }
        public PropertyTypeEnum Type
        { get; set; }
        public string Options
        { get; set; }

        public ExecutionParameter()
            : base()
        { }
        public ExecutionParameter(string staticValue, PropertyTypeEnum type, string options)
            : base()
        {
            Data = staticValue;
            Type = type;
            Options = options;
        }
    }

    #region WinFormProperty converters

    /// <summary>
    /// Shows only the first entry, or an empty string when the list is empty; later entries are not
    /// shown in the collapsed row.
    /// </summary>
    internal class StringListOnXmlConverter : CollectionConverter
    {
        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destType)
        {
            if (destType == typeof(string) && value is StringListOnXml)
                return (((StringListOnXml)value).Count == 0) ? string.Empty : ((StringListOnXml)value).First();
            else
                return base.ConvertTo(context, culture, value, destType);
        }
    }

    /// <summary>
    /// Shows the collection by its size, e.g. three items display as "Properties: 3".
    /// </summary>
    internal class AutoMessageHandlerParameterCollectionConverter : CollectionConverter
    {
        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destType)
        {
            if (destType == typeof(string) && value is AutoMessageHandlerParameterCollection)
                return string.Format("Properties: {0}", ((AutoMessageHandlerParameterCollection)value).Count);
            else
                return base.ConvertTo(context, culture, value, destType);
        }
    }

    internal class GenericCollectionStringConverter : CollectionConverter
    {
        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destType)
        {
            // Same first-item rule as for StringListOnXml, applied to any Collection<string>;
            // subclasses also pass the is test.
            if (destType == typeof(string) && value is Collection<string>)
                return (((Collection<string>)value).Count > 0) ? ((Collection<string>)value).First() : string.Empty;
            else
                return base.ConvertTo(context, culture, value, destType);
        }
    }

    internal class PropertyTypeEnumConverter : System.ComponentModel.EnumConverter
    {
        private Type m_EnumType;

        public PropertyTypeEnumConverter(Type type)
            : base(type)
        {
            m_EnumType = type;
        }

        /// <summary>
        /// Only string is accepted as a target type, whatever the context.
        /// </summary>
        public override bool CanConvertTo(ITypeDescriptorContext context, Type destType)
        {
            return destType == typeof(string);
        }

        public override object ConvertTo(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value, Type destType)
        {
            // Enum.GetName gives the member name for the value, and that field is looked up to
            // read its Description attribute. A member without one shows its ToString name.
            System.Reflection.FieldInfo fi = m_EnumType.GetField(Enum.GetName(m_EnumType, value));
            DescriptionAttribute dna = (DescriptionAttribute)Attribute.GetCustomAttribute(fi, typeof(DescriptionAttribute));

            if (dna != null)
                return dna.Description;
            else
                return value.ToString();
        }

        public override bool CanConvertFrom(ITypeDescriptorContext context, Type srcType)
        {
            return (srcType == typeof(string));
        }
        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            // Each field is checked for a Description equal to the text. The first match wins, so
            // two members with the same description both parse to the earlier one.
            foreach (System.Reflection.FieldInfo fi in m_EnumType.GetFields())
            {
                DescriptionAttribute dna = (DescriptionAttribute)Attribute.GetCustomAttribute(fi, typeof(DescriptionAttribute));

                if ((dna != null) && ((string)value == dna.Description))
                    return Enum.Parse(m_EnumType, fi.Name);
            }
            // With no description match, the text is parsed as a member name; Enum.Parse throws
            // ArgumentException if it is neither.
            return Enum.Parse(m_EnumType, (string)value);
        }
    }

    #endregion
}
