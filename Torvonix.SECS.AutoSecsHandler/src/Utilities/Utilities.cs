using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using Torvonix.SECS.AutoSecsHandler;

namespace Torvonix.Utilities
{
    /// <summary>
    /// XML and list helpers shared by the rule engine and the simulator.
    /// </summary>
    public static class Utilities
    {
        /// <summary>
        /// Gets the direct child element with the given name, creating it when it is missing.
        /// </summary>
        public static XmlNode GetXmlNodeByName(this XmlNode parent, string name)
        {
            XmlNode node = parent[name];
            if (node == null)
            {
                node = parent.AppendChild(parent.GetOwnerDocument().CreateElement(name));
            }
            return node;
        }

        public static XmlDocument GetOwnerDocument(this XmlNode node)
        {
            return node as XmlDocument ?? node.OwnerDocument;
        }

        /// <summary>
        /// Indented XML of the whole document, dynamic nodes included.
        /// </summary>
        public static string GetDocumentXml(this XmlDocument doc)
        {
            lock (doc)
            {
                return GetFormatedXml(doc, true, "  ");
            }
        }

        public static string GetFormatedXml(XmlNode node, bool indent, string indentChars)
        {
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Indent = indent;
            settings.IndentChars = indentChars;
            settings.OmitXmlDeclaration = true;
            settings.ConformanceLevel = ConformanceLevel.Fragment;
            using (StringWriter sw = new StringWriter())
            {
                using (XmlWriter writer = XmlWriter.Create(sw, settings))
                {
                    WriteNode(writer, node);
                }
                return sw.ToString();
            }
        }

        /// <summary>
        /// The dynamic elements write nothing through WriteTo, so they are written through their
        /// OuterXml; the elements above them are walked one by one.
        /// </summary>
        private static void WriteNode(XmlWriter writer, XmlNode node)
        {
            if (node is DynamicXmlNodesElementBase)
            {
                XmlDocument copy = new XmlDocument();
                copy.LoadXml(node.OuterXml);
                copy.DocumentElement.WriteTo(writer);
            }
            else if (node is XmlDocument || node is XmlElement)
            {
                if (node is XmlElement)
                {
                    writer.WriteStartElement(node.Prefix, node.LocalName, node.NamespaceURI);
                    foreach (XmlAttribute attr in node.Attributes)
                    {
                        attr.WriteTo(writer);
                    }
                }
                foreach (XmlNode child in node.ChildNodes)
                {
                    WriteNode(writer, child);
                }
                if (node is XmlElement)
                {
                    writer.WriteEndElement();
                }
            }
            else if (!(node is XmlDeclaration))
            {
                node.WriteTo(writer);
            }
        }

        /// <summary>
        /// Moves the item to newIndex by removing and inserting it, so that collections that
        /// override Remove and Insert keep their XML and events in step.
        /// </summary>
        public static void Move<T>(IList<T> list, T item, int newIndex)
        {
            list.Remove(item);
            list.Insert(newIndex, item);
        }

        /// <summary>
        /// Puts a copy of the parameters' XML under the root element of the node's document,
        /// replacing an earlier copy, so that XPath can read the parameters. Nothing changes when
        /// the parameters already belong to that document.
        /// </summary>
        public static void AddEquipmentParameters(this XmlNode node, EquipmentParameterCollection parameters)
        {
            XmlDocument doc = node.GetOwnerDocument();
            if (parameters == null || parameters.Node.GetOwnerDocument() == doc)
            {
                return;
            }
            SetRootChild(doc, doc.ImportNode(parameters.Node, true));
        }

        /// <summary>
        /// Sets &lt;name Value="value"/&gt; under the root element of the node's document,
        /// replacing an existing one.
        /// </summary>
        public static void AddDynamicStringNode(this XmlNode node, string name, string value)
        {
            XmlDocument doc = node.GetOwnerDocument();
            SetRootChild(doc, new DynamicStringXmlElement(value, name, doc));
        }

        /// <summary>
        /// Puts the child under the document's root element in place of the one with its name.
        /// A handler's follow-up messages run on another thread with the same message document
        /// while its reply is filled, so the change is made under the document's lock.
        /// </summary>
        private static void SetRootChild(XmlDocument doc, XmlNode child)
        {
            lock (doc)
            {
                XmlNode old = doc.DocumentElement[child.Name];
                if (old != null)
                {
                    doc.DocumentElement.ReplaceChild(child, old);
                }
                else
                {
                    doc.DocumentElement.AppendChild(child);
                }
            }
        }

        /// <summary>
        /// True for the integer and floating-point number types; false for null.
        /// </summary>
        public static bool IsNumber(this Type type)
        {
            return type.IsIntegerNumber() || type == typeof(float) || type == typeof(double) || type == typeof(decimal);
        }

        /// <summary>
        /// True for the signed and unsigned integer types; false for null.
        /// </summary>
        public static bool IsIntegerNumber(this Type type)
        {
            return type == typeof(sbyte) || type == typeof(byte) || type == typeof(short) || type == typeof(ushort)
                || type == typeof(int) || type == typeof(uint) || type == typeof(long) || type == typeof(ulong);
        }
    }
}
