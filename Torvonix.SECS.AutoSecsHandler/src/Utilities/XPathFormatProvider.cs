using System;
using System.Globalization;
using System.Xml;
using System.Xml.XPath;

namespace Torvonix.Utilities
{
    /// <summary>
    /// Formats an XmlNode or XPathNavigator argument: "{0:expr}" gives the result of the XPath
    /// expr evaluated against it (a node set gives its first node's value), "{0}" its value.
    /// </summary>
    public class XPathFormatProvider : IFormatProvider, ICustomFormatter
    {
        public object GetFormat(Type formatType)
        {
            return formatType == typeof(ICustomFormatter) ? this : null;
        }

        public string Format(string format, object arg, IFormatProvider formatProvider)
        {
            XPathNavigator navigator = arg is IXPathNavigable ? ((IXPathNavigable)arg).CreateNavigator() : arg as XPathNavigator;
            if (navigator == null)
            {
                return Convert.ToString(arg, CultureInfo.InvariantCulture);
            }
            if (string.IsNullOrEmpty(format))
            {
                return navigator.Value;
            }
            object result = navigator.Evaluate(format);
            if (result is XPathNodeIterator)
            {
                XPathNodeIterator nodes = (XPathNodeIterator)result;
                return nodes.MoveNext() ? nodes.Current.Value : string.Empty;
            }
            return Convert.ToString(result, CultureInfo.InvariantCulture);
        }
    }
}
