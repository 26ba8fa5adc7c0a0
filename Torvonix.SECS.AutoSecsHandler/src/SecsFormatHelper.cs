/*
 * Converts between SECS items and XML in both directions, and fills template item trees from XML.
 * MessageToXml renders a transaction's primary item tree, and its secondary one if present, into a
 * Message document through SetXMLNodeValueFromSECs, which recurses over lists and uses IsArray to
 * choose element names. XmlNodeToSecsItem builds items from elements that carry a Format
 * attribute. ParameterXmlToSecsItem walks a template tree and reads directives from item comments;
 * each handler replaces the template item in its parent with zero or more filled copies and moves
 * a shared position index past them. Value writes here go through SetValue or the SetSECsItemValue
 * overloads into PrepareSECsItemValue, and StringToSecsItemType turns type names into item types.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Torvonix.SECS.Driver;
using System.Xml;
using System.IO;
using Torvonix.Utilities;
using System.Xml.XPath;
using System.Globalization;
using System.Reflection;

namespace Torvonix.SECS.AutoSecsHandler
{
    /// <summary>
    /// Provides functionality used to format SECS messages to XML and vice-versa
    /// </summary>
    public static class SecsFormatHelper
    {
        #region Internal Methods

        /// <summary>
        /// Sets the XML node value from SECS.
        /// </summary>
        /// <param name="parentXMLDocument">The parent XML document.</param>
        /// <param name="xmlNodeToSet">The XML node to set.</param>
        /// <param name="referenceSECsItem">The reference secs item.</param>
        internal static void SetXMLNodeValueFromSECs(XmlDocument parentXMLDocument, XmlNode xmlNodeToSet, SecsItem referenceSECsItem)
        {
            // Each call has its own catch-all, so an exception ends only the item being rendered.
            // Whatever was written to the node before the exception stays, and when a list child
            // fails, the parent's loop moves on to the next child without reporting anything.
            try
            {
                // The element count decides the shape. Several values become one "Item" child
                // element each, and a single value becomes the node's own text. For example, U4
                // [1, 2] gives two Item children holding "1" and "2", while U4 [7] gives the text
                // "7".
                switch (referenceSECsItem.Type)
                {
                    case SecsItem.ItemType.Ascii:
                        {
                            // Setting InnerText replaces any existing children with one text node,
                            // and the text is escaped when the document is saved.
                            xmlNodeToSet.InnerText = referenceSECsItem.ASCII;
                            break;
                        }
                    case SecsItem.ItemType.Binary:
                        {
                            byte[] bytes = referenceSECsItem.Binary;
                            // An empty array takes the else branch, where bytes[0] throws. The
                            // catch at the bottom absorbs that, so the node stays empty. The other
                            // numeric and boolean cases below behave the same way.
                            if (bytes.Length > 1)
                            {
                                for (int i = 0; i < bytes.Length; i++)
                                {
                                    XmlElement itemElement = parentXMLDocument.CreateElement(@"Item");
                                    itemElement.InnerText = bytes[i].ToString();
                                    xmlNodeToSet.AppendChild(itemElement);
                                }
                            }
                            else
                            {
                                // Bytes are written as decimal numbers, so 0xFF appears as "255".
                                xmlNodeToSet.InnerText = bytes[0].ToString();
                            }
                            break;
                        }
                    case SecsItem.ItemType.Boolean:
                        {
                            bool[] values = referenceSECsItem.Bool;
                            if (values.Length > 1)
                            {
                                for (int i = 0; i < values.Length; i++)
                                {
                                    XmlElement itemElement = parentXMLDocument.CreateElement(@"Item");
                                    // bool.TrueString and bool.FalseString are "True" and "False",
                                    // which bool.Parse and Convert.ChangeType read back in
                                    // SetValue.
                                    if (values[i])
                                    {
                                        itemElement.InnerText = bool.TrueString;
                                    }
                                    else
                                    {
                                        itemElement.InnerText = bool.FalseString;
                                    }

                                    xmlNodeToSet.AppendChild(itemElement);
                                }
                            }
                            else
                            {
                                if (values[0])
                                {
                                    xmlNodeToSet.InnerText = bool.TrueString;
                                }
                                else
                                {
                                    xmlNodeToSet.InnerText = bool.FalseString;
                                }
                            }
                            break;
                        }
                    case SecsItem.ItemType.F4:
                        {
                            float[] values = referenceSECsItem.F4;
                            if (values.Length > 1)
                            {
                                for (int i = 0; i < values.Length; i++)
                                {
                                    XmlElement itemElement = parentXMLDocument.CreateElement(@"Item");
                                    // Values are rendered with the invariant culture, as SetValue
                                    // reads them back, so 1.5 is "1.5" on every machine.
                                    itemElement.InnerText = values[i].ToString(CultureInfo.InvariantCulture);
                                    xmlNodeToSet.AppendChild(itemElement);
                                }
                            }
                            else
                            {
                                xmlNodeToSet.InnerText = values[0].ToString(CultureInfo.InvariantCulture);
                            }
                            break;
                        }
                    case SecsItem.ItemType.F8:
                        {
                            double[] values = referenceSECsItem.F8;
                            if (values.Length > 1)
                            {
                                for (int i = 0; i < values.Length; i++)
                                {
                                    XmlElement itemElement = parentXMLDocument.CreateElement(@"Item");
                                    // Doubles follow the same invariant-culture rule as F4, so
                                    // 0.25 is always "0.25".
                                    itemElement.InnerText = values[i].ToString(CultureInfo.InvariantCulture);
                                    xmlNodeToSet.AppendChild(itemElement);
                                }
                            }
                            else
                            {
                                xmlNodeToSet.InnerText = values[0].ToString(CultureInfo.InvariantCulture);
                            }
                            break;
                        }
                    case SecsItem.ItemType.I1:
                        {
                            sbyte[] values = referenceSECsItem.I1;
                            if (values.Length > 1)
                            {
                                for (int i = 0; i < values.Length; i++)
                                {
                                    XmlElement itemElement = parentXMLDocument.CreateElement(@"Item");
                                    // Integer types use ToString() with no culture argument. Only
                                    // the sign symbol of a negative value can depend on the
                                    // machine culture.
                                    itemElement.InnerText = values[i].ToString();
                                    xmlNodeToSet.AppendChild(itemElement);
                                }
                            }
                            else
                            {
                                xmlNodeToSet.InnerText = values[0].ToString();
                            }
                            break;
                        }
                    case SecsItem.ItemType.I2:
                        {
                            short[] values = referenceSECsItem.I2;
                            if (values.Length > 1)
                            {
                                for (int i = 0; i < values.Length; i++)
                                {
                                    XmlElement itemElement = parentXMLDocument.CreateElement(@"Item");
                                    itemElement.InnerText = values[i].ToString();
                                    xmlNodeToSet.AppendChild(itemElement);
                                }
                            }
                            else
                            {
                                xmlNodeToSet.InnerText = values[0].ToString();
                            }
                            break;
                        }
                    case SecsItem.ItemType.I4:
                        {
                            int[] values = referenceSECsItem.I4;
                            if (values.Length > 1)
                            {
                                for (int i = 0; i < values.Length; i++)
                                {
                                    XmlElement itemElement = parentXMLDocument.CreateElement(@"Item");
                                    itemElement.InnerText = values[i].ToString();
                                    xmlNodeToSet.AppendChild(itemElement);
                                }
                            }
                            else
                            {
                                xmlNodeToSet.InnerText = values[0].ToString();
                            }
                            break;
                        }
                    case SecsItem.ItemType.I8:
                        {
                            long[] values = referenceSECsItem.I8;
                            if (values.Length > 1)
                            {
                                for (int i = 0; i < values.Length; i++)
                                {
                                    XmlElement itemElement = parentXMLDocument.CreateElement(@"Item");
                                    itemElement.InnerText = values[i].ToString();
                                    xmlNodeToSet.AppendChild(itemElement);
                                }
                            }
                            else
                            {
                                xmlNodeToSet.InnerText = values[0].ToString();
                            }
                            break;
                        }
                    case SecsItem.ItemType.JIS8:
                        {
                            byte[] bStrJIS8 = referenceSECsItem.JIS8;
                            // JIS8 bytes always become a single decoded string with code page 932,
                            // never Item children. A failure while decoding leaves empty text
                            // instead of raising an error.
                            Encoding jisEncoding = Encoding.GetEncoding(932);
                            try
                            {
                                xmlNodeToSet.InnerText = jisEncoding.GetString(bStrJIS8);
                            }
                            catch
                            {
                                xmlNodeToSet.InnerText = "";
                            }
                            break;
                        }
                    case SecsItem.ItemType.U1:
                        {
                            byte[] values = referenceSECsItem.U1;
                            if (values.Length > 1)
                            {
                                for (int i = 0; i < values.Length; i++)
                                {
                                    XmlElement itemElement = parentXMLDocument.CreateElement(@"Item");
                                    itemElement.InnerText = values[i].ToString();
                                    xmlNodeToSet.AppendChild(itemElement);
                                }
                            }
                            else
                            {
                                xmlNodeToSet.InnerText = values[0].ToString();
                            }
                            break;
                        }
                    case SecsItem.ItemType.U2:
                        {
                            ushort[] values = referenceSECsItem.U2;
                            if (values.Length > 1)
                            {
                                for (int i = 0; i < values.Length; i++)
                                {
                                    XmlElement itemElement = parentXMLDocument.CreateElement(@"Item");
                                    itemElement.InnerText = values[i].ToString();
                                    xmlNodeToSet.AppendChild(itemElement);
                                }
                            }
                            else
                            {
                                xmlNodeToSet.InnerText = values[0].ToString();
                            }
                            break;
                        }
                    case SecsItem.ItemType.U4:
                        {
                            uint[] values = referenceSECsItem.U4;
                            if (values.Length > 1)
                            {
                                for (int i = 0; i < values.Length; i++)
                                {
                                    XmlElement itemElement = parentXMLDocument.CreateElement(@"Item");
                                    itemElement.InnerText = values[i].ToString();
                                    xmlNodeToSet.AppendChild(itemElement);
                                }
                            }
                            else
                            {
                                xmlNodeToSet.InnerText = values[0].ToString();
                            }
                            break;
                        }
                    case SecsItem.ItemType.U8:
                        {
                            ulong[] values = referenceSECsItem.U8;
                            if (values.Length > 1)
                            {
                                for (int i = 0; i < values.Length; i++)
                                {
                                    XmlElement itemElement = parentXMLDocument.CreateElement(@"Item");
                                    itemElement.InnerText = values[i].ToString();
                                    xmlNodeToSet.AppendChild(itemElement);
                                }
                            }
                            else
                            {
                                xmlNodeToSet.InnerText = values[0].ToString();
                            }
                            break;
                        }
                    case SecsItem.ItemType.Variant:
                        {
                            // Variant has no typed array to split. The node text is GetValue's
                            // ToString, or empty when GetValue returns null.
                            object value = referenceSECsItem.GetValue();
                            if (value != null)
                            {
                                xmlNodeToSet.InnerText = value.ToString();
                            }
                            else
                            {
                                xmlNodeToSet.InnerText = "";
                            }
                            break;
                        }
                    case SecsItem.ItemType.List:
                        {
                            // Lists recurse. Each child gets an element under this node, named by
                            // its kind, and the recursive call fills that element. No Format
                            // attribute is written, so the XML records the shape and values but
                            // not the SECS type.
                            for (int i = 0; i < referenceSECsItem.Count; i++)
                            {
                                XmlElement childElement;

                                // A nested list becomes "L", and its own children are rendered the
                                // same way one level down.
                                if (referenceSECsItem[i].Type == SecsItem.ItemType.List)
                                {
                                    childElement = parentXMLDocument.CreateElement(@"L");
                                    // AppendChild returns the element it appended, and that
                                    // element is passed on as the node to fill.
                                    SetXMLNodeValueFromSECs(parentXMLDocument, xmlNodeToSet.AppendChild(childElement), referenceSECsItem[i]);
                                }
                                else
                                {
                                    // A child with several values, or any JIS8 child, gets
                                    // "Array"; any other child gets "Item". For example,
                                    // L{U4[1,2], A "x"} renders as
                                    // <Array><Item>1</Item><Item>2</Item></Array><Item>x</Item>.
                                    if (referenceSECsItem[i].IsArray())
                                        childElement = parentXMLDocument.CreateElement(@"Array");
                                    else
                                        childElement = parentXMLDocument.CreateElement(@"Item");

                                    SetXMLNodeValueFromSECs(parentXMLDocument, xmlNodeToSet.AppendChild(childElement), referenceSECsItem[i]);
                                }
                            }
                            break;
                        }
                    // An item type with no case here leaves the node as it was.
                    default:
                        {
                            break;
                        }
                }
            }
            catch
            {
            }
        }
        /// <summary>
        /// Determines whether [is array] [the specified SecsItem].
        /// </summary>
        /// <param name="SecsItemToCheck">The SecsItem to check.</param>
        /// <returns>
        ///   <c>true</c> if [is array] [the specified SecsItem]; otherwise, <c>false</c>.
        /// </returns>
        public static bool IsArray(this SecsItem SecsItemToCheck)
        {
            // Reports whether an item holds more than one value, which decides between an "Array"
            // and an "Item" element. JIS8 always counts as an array even though it is rendered as
            // a single string. ASCII, List and Variant never do, and any exception returns false.
            try
            {
                bool value = false;

                switch (SecsItemToCheck.Type)
                {
                    case SecsItem.ItemType.Ascii:
                        break;
                    case SecsItem.ItemType.Binary:
                        byte[] bytes = SecsItemToCheck.Binary;
                        if (bytes.Length > 1)
                        {
                            value = true;
                        }
                        break;
                    case SecsItem.ItemType.Boolean:
                        bool[] boolValues = SecsItemToCheck.Bool;
                        if (boolValues.Length > 1)
                        {
                            value = true;
                        }
                        break;
                    case SecsItem.ItemType.F4:
                        float[] f4Values = SecsItemToCheck.F4;
                        if (f4Values.Length > 1)
                        {
                            value = true;
                        }
                        break;
                    case SecsItem.ItemType.F8:
                        double[] f8Values = SecsItemToCheck.F8;
                        if (f8Values.Length > 1)
                        {
                            value = true;
                        }
                        break;
                    case SecsItem.ItemType.I1:
                        sbyte[] i1Values = SecsItemToCheck.I1;
                        if (i1Values.Length > 1)
                        {
                            value = true;
                        }
                        break;
                    case SecsItem.ItemType.I2:
                        short[] i2Values = SecsItemToCheck.I2;
                        if (i2Values.Length > 1)
                        {
                            value = true;
                        }
                        break;
                    case SecsItem.ItemType.I4:
                        int[] i4Values = SecsItemToCheck.I4;
                        if (i4Values.Length > 1)
                        {
                            value = true;
                        }
                        break;
                    case SecsItem.ItemType.I8:
                        long[] i8Values = SecsItemToCheck.I8;
                        if (i8Values.Length > 1)
                        {
                            value = true;
                        }
                        break;
                    case SecsItem.ItemType.U1:
                        byte[] u1Values = SecsItemToCheck.U1;
                        if (u1Values.Length > 1)
                        {
                            value = true;
                        }
                        break;
                    case SecsItem.ItemType.U2:
                        ushort[] u2Values = SecsItemToCheck.U2;
                        if (u2Values.Length > 1)
                        {
                            value = true;
                        }
                        break;
                    case SecsItem.ItemType.U4:
                        uint[] u4Values = SecsItemToCheck.U4;
                        if (u4Values.Length > 1)
                        {
                            value = true;
                        }
                        break;
                    case SecsItem.ItemType.U8:
                        ulong[] u8Values = SecsItemToCheck.U8;
                        if (u8Values.Length > 1)
                        {
                            value = true;
                        }
                        break;
                    case SecsItem.ItemType.JIS8:
                        // JIS8 counts as an array without any length check, so even a
                        // one-character JIS8 string is rendered inside an "Array" element.
                        value = true;
                        break;
                    default:
                        break;
                }

                if (value) return true;

                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Transform parameter xml data into a secs item
        /// </summary>
        internal static void ParameterXmlToSecsItem(SecsDriver theDriver, SecsItem secsItem, XmlNode xmlNode, EquipmentParameterCollection eqpParameters, EquipmentVariableCollection variables)
        {
            // Walks a template item's children, expanding each directive comment in place against
            // xmlNode. The child list is snapshotted first, because handlers insert and remove
            // children of secsItem while the loop runs. The index i tracks the position in the
            // live parent that corresponds to the current snapshot child. Handlers advance it past
            // whatever they insert, and it is incremented here for children left untouched and
            // for expression items set in place.
            SecsItem[] childs = secsItem.GetChildList();
            // The count is fixed before the loop. Items that handlers insert are therefore never
            // visited by this call, which keeps the generated copies from being expanded a second
            // time.
            int childsCount = childs.Length;

            int i = 0;
            for (int j = 0; j < childsCount; j++)
            {
                SecsItem child = childs[j];
                bool handled = false;

                // A null comment is replaced with an empty string on the item itself. The
                // StartsWith tests below and the handlers can then read Comment without null
                // checks.
                child.Comment = child.Comment == null ? string.Empty : child.Comment;
                // Prefixes are tested in this order. Each handler checks its full syntax and
                // returns false on a mismatch, which sends the child to the untouched path below.
                // "$If" also catches "$IfEmpty", and the handler tells the two apart.
                if (child.Comment.StartsWith("$XPath"))
                {
                    handled = HandleXPathParameterXml(theDriver, child, ref i, secsItem, xmlNode, eqpParameters, variables);
                }
                else if (child.Comment.StartsWith("$If"))
                {
                    handled = HandleConditionParameterXml(theDriver, child, ref i, secsItem, xmlNode);
                }
                else if (child.Comment.StartsWith("$StringFormat"))
                {
                    handled = HandleStringFormatParameterXml(theDriver, child, ref i, secsItem, xmlNode);
                }
                else if (child.Comment.StartsWith("$Date"))
                {
                    handled = HandleDateParameterXml(theDriver, child, ref i, secsItem, xmlNode);
                }
                else if (child.Comment.StartsWith("$Driver"))
                {
                    // This prefix test also passes for comments such as "$DriverX". The handler
                    // accepts only the exact text "$Driver", so anything longer is treated as an
                    // untouched child.
                    handled = HandleDriverParameterXml(theDriver, child, ref i, secsItem, xmlNode);
                }
                else if (ExpressionAnalyzer.IsExpression(child.Comment))
                {
                    string result = ExpressionAnalyzer.ProcessExpression(child.Comment, xmlNode, eqpParameters, variables);

                    // This marker result deletes the child. i is not advanced, because the next
                    // item slides into the freed slot.
                    if ("«RemoveNode»".Equals(result, StringComparison.InvariantCultureIgnoreCase))
                    {
                        secsItem.Remove(child);
                    }
                    else
                    {
                        // The type name round-trips through StringToSecsItemType: U4 gives "U4",
                        // which Enum.Parse maps back to U4. For a List child the write is dropped,
                        // because SetValue catches NotSupportedException. A result that does not
                        // convert, such as "abc" for I4, throws FormatException out of this
                        // method.
                        SetSECsItemValue(child, child.Type.ToString(), result);
                        i++;
                    }

                    handled = true;
                }

                if (!handled)
                {
                    // A List child with no directive of its own is walked recursively with the
                    // same XML node as context, so directives nested deeper in the template still
                    // expand.
                    if (child.Type == SecsItem.ItemType.List)
                        ParameterXmlToSecsItem(theDriver, child, xmlNode, eqpParameters, variables);

                    i++;
                }
            }
        }

        /// <summary>
        /// Appends one new item to secsItem per child node of xmlNode, in document order. Every
        /// child must be an element with a Format attribute: a text or comment child has null
        /// Attributes, and a missing attribute leaves format null, so both throw
        /// NullReferenceException. For example, &lt;X&gt;&lt;a Format="U4"&gt;5&lt;/a&gt;&lt;b
        /// Format="L"&gt;&lt;c Format="A"&gt;ab&lt;/c&gt;&lt;/b&gt;&lt;/X&gt; yields U4 [5]
        /// followed by L{A "ab"}.
        /// </summary>
        internal static void XmlNodeToSecsItem(SecsItem secsItem, XmlNode xmlNode)
        {
            foreach (XmlNode child in xmlNode.ChildNodes)
            {
                XmlAttribute format = child.Attributes["Format"];

                SecsItem childItem = new SecsItem();

                // "L" in any letter case starts a nested list, filled recursively from the child's
                // own children. Any other Format value names a value type, such as "U4", "A" or
                // "double".
                if (format.Value.ToUpperInvariant() == "L")
                {
                    childItem.SetTypeToList();
                    XmlNodeToSecsItem(childItem, child);
                }
                else
                {
                    SetSECsItemValue(childItem, format.Value, child);
                }

                secsItem.Add(childItem);
            }
        }

        #region Parameter Handlers

        /// <summary>
        /// Handles "$XPath:expr" (one copy per match), "$XPathFirst:expr" (at most one copy, from
        /// the first matching node), "$XPathRepeat:expr" (for a List template, the children of each
        /// copy are spliced into the parent), and "$XPath.attr:expr" or "$XPathFirst.attr:expr"
        /// (the named attribute is read instead of the node value). It returns false when none of
        /// these fits, for example "$XPathRepeat.x:...". On success the template is gone and index
        /// sits just past the last item inserted.
        /// </summary>
        private static bool HandleXPathParameterXml(SecsDriver theDriver, SecsItem item, ref int index, SecsItem parentItem, XmlNode xmlNode, EquipmentParameterCollection eqpParameters, EquipmentVariableCollection variables)
        {
            string type = string.Empty;
            string attribute = null;

            item.Comment = item.Comment == null ? string.Empty : item.Comment;
            if (item.Comment.StartsWith("$XPath:"))
            {
                type = "$XPath:";
            }
            else if (item.Comment.StartsWith("$XPathFirst:"))
            {
                type = "$XPathFirst:";
            }
            else if (item.Comment.StartsWith("$XPathRepeat:"))
            {
                type = "$XPathRepeat:";
            }
            else if (item.Comment.StartsWith("$XPath."))
            {
                int idx = item.Comment.IndexOf(":");

                if (idx >= 0)
                {
                    type = "$XPath.";

                    attribute = item.Comment.Substring(type.Length, idx - type.Length);

                    type += attribute + ":";
                }
            }
            else if (item.Comment.StartsWith("$XPathFirst."))
            {
                int idx = item.Comment.IndexOf(":");

                if (idx >= 0)
                {
                    type = "$XPathFirst.";

                    attribute = item.Comment.Substring(type.Length, idx - type.Length);

                    type += attribute + ":";
                }
            }

            // No supported form matched. The template is left for the caller to treat as an
            // untouched child.
            if (string.IsNullOrEmpty(type))
            {
                return false;
            }

            string xpath = item.Comment.Substring(type.Length);
            // Comments may hold escaped comparison operators, which are restored before
            // evaluation. For example, "Count &gt; 1" becomes "Count > 1".
            xpath = xpath.Replace("&gt;", ">").Replace("&lt;", "<");
            IEnumerable objNodes = null;

            if (type.StartsWith("$XPathFirst"))
            {
                // The XPath is used as a composite format string, with the current node as
                // argument {0} and XPathFormatProvider formatting it. Literal braces in an XPath
                // must therefore be doubled. SelectSingleNode returns the first match in document
                // order, or null; null gives an empty match list, and the template is simply
                // removed.
                XmlNode selectedNode = xmlNode.SelectSingleNode(string.Format(new XPathFormatProvider(), xpath, xmlNode));
                if (selectedNode != null)
                {
                    objNodes = new List<XPathNavigator>() { selectedNode.CreateNavigator() };
                }
                else
                {
                    objNodes = new List<XPathNavigator>();
                }
            }
            else
            {
                // Evaluate returns either a node set, as an XPathNodeIterator, or a scalar double,
                // string or bool. A scalar is wrapped as a single match, so "count(Slot)" yields
                // exactly one copy built from that number.
                object nodes = xmlNode.CreateNavigator().Evaluate(string.Format(new XPathFormatProvider(), xpath, xmlNode));

                if (nodes is XPathNodeIterator)
                {
                    objNodes = (nodes as XPathNodeIterator);
                }
                else
                {
                    objNodes = new List<object>() { nodes };
                }
            }

            if (item.Type == SecsItem.ItemType.List)
            {
                // The template still sits at index, so moving one step puts each copy directly
                // after it.
                index++;

                foreach (object objNode in objNodes)
                {
                    SecsItem newItem = item.Duplicate();

                    if (objNode is XPathNavigator)
                    {
                        // UnderlyingObject gives the XmlNode behind the navigator. That node
                        // becomes the context for every directive inside the copy.
                        XmlNode node = (objNode as XPathNavigator).UnderlyingObject as XmlNode;

                        ParameterXmlToSecsItem(theDriver, newItem, node, eqpParameters, variables);

                        // The copy is named after the matched node, such as "Slot". A scalar match
                        // names it with its text instead.
                        newItem.Name = (objNode as XPathNavigator).Name;
                    }
                    else
                    {
                        ParameterXmlToSecsItem(theDriver, newItem, xmlNode, eqpParameters, variables);

                        newItem.Name = objNode == null ? "" : objNode.ToString();
                    }

                    // Repeat splices the copy's children into the parent instead of the copy
                    // itself. For example, a template L{A, U4} with two matches puts A, U4, A, U4
                    // directly into the parent.
                    if (type.StartsWith("$XPathRepeat"))
                    {
                        foreach (SecsItem childItem in newItem.GetChildList())
                        {
                            parentItem.Insert(index, childItem);
                            index++;
                        }
                    }
                    else
                    {
                        parentItem.Insert(index, newItem);
                        index++;
                    }
                }

                // Removing the template shifts the inserted items down by one, and index-- keeps
                // index just past the last of them. For example, with the template at 2 and three
                // matches, the copies go to 3, 4 and 5 and index reaches 6. After the removal they
                // sit at 2, 3 and 4, and index is 5.
                parentItem.Remove(item);
                index--;
            }
            else
            {
                // The same step past the template as in the List branch, so copies follow it.
                index++;

                // A Variant template takes its type per match. It comes from the node's "type"
                // attribute, defaulting to ASCII, or from the CLR type name of a scalar result.
                // Examples are "Double" for numbers and "Boolean" for booleans.
                SecsItem.ItemType thisType = item.Type;

                foreach (object objNode in objNodes)
                {
                    if (item.Type == SecsItem.ItemType.Variant)
                    {
                        string tStr = string.Empty;

                        if (objNode is XPathNavigator)
                        {
                            tStr = (objNode as XPathNavigator).GetAttribute("type", "");

                            if (string.IsNullOrEmpty(tStr))
                            {
                                tStr = "A";
                            }
                        }
                        else
                        {
                            tStr = objNode == null ? "A" : objNode.GetType().Name;
                        }

                        // Examples of the mapping: "A" gives Ascii, "U4" gives U4 through
                        // Enum.Parse, "Double" gives F8, "String" gives Ascii and "Boolean" gives
                        // Boolean. A name that matches no case and no enum member makes Enum.Parse
                        // throw ArgumentException, which leaves this handler.
                        thisType = StringToSecsItemType(tStr);
                    }

                    SecsItem newItem = item.Duplicate();

                    // Only a Variant template can reach this branch, because a List template took
                    // the branch above. It happens when a match's type attribute names a list,
                    // such as "L".
                    if (thisType == SecsItem.ItemType.List)
                    {
                        // A list-typed value is filled by adding a child that selects all element
                        // children. The child carries the directive in its comment, where the
                        // recursion below reads it.
                        SecsItem newItemSubItem = new SecsItem();

                        newItemSubItem.Comment = "$XPath:./*";
                        newItem.Add(newItemSubItem);

                        if (objNode is XPathNavigator)
                        {
                            XmlNode node = (objNode as XPathNavigator).UnderlyingObject as XmlNode;

                            ParameterXmlToSecsItem(theDriver, newItem, node, eqpParameters, variables);
                        }
                        else
                        {
                            ParameterXmlToSecsItem(theDriver, newItem, xmlNode, eqpParameters, variables);
                        }
                    }
                    else
                    {
                        if (objNode is XPathNavigator)
                        {
                            if (string.IsNullOrEmpty(attribute))
                            {
                                // The Value of an element navigator is its string value, the
                                // concatenated text of all its descendants. For
                                // <Lot><Id>7</Id></Lot> that is "7".
                                newItem.SetValue(thisType, (objNode as XPathNavigator).Value);
                            }
                            else
                            {
                                // GetAttribute returns an empty string for a missing attribute.
                                // SetValue turns that into a zero-length array for numeric types,
                                // or an empty string for ASCII.
                                newItem.SetValue(thisType, (objNode as XPathNavigator).GetAttribute(attribute, ""));
                            }
                        }
                        else
                        {
                            if (string.IsNullOrEmpty(attribute))
                            {
                                // A number is written with the invariant culture that SetValue
                                // reads it with.
                                newItem.SetValue(thisType, Convert.ToString(objNode, CultureInfo.InvariantCulture));
                            }
                            else
                            {
                                // With a scalar match, the attribute part names a public property
                                // of the result's CLR type, such as "Length" on a string result.
                                // An unknown property name writes an empty value.
                                PropertyInfo info = objNode.GetType().GetProperty(attribute);
                                if (info != null)
                                {
                                    newItem.SetValue(thisType, info.GetValue(objNode, null).ToString());
                                }
                                else
                                {
                                    newItem.SetValue(thisType, "");
                                }
                            }
                        }
                    }

                    if (objNode is XPathNavigator)
                    {
                        newItem.Name = (objNode as XPathNavigator).Name;
                    }
                    else
                    {
                        newItem.Name = objNode == null ? "" : objNode.ToString();
                    }

                    // Each copy goes in at index, which then advances, so matches keep their
                    // document order.
                    parentItem.Insert(index, newItem);
                    index++;
                }

                // The same removal arithmetic as in the List branch leaves index just past the
                // inserted copies.
                parentItem.Remove(item);
                index--;
            }

            return true;
        }

        /// <summary>
        /// "$IfEmpty:text" inserts a copy holding the literal text, but only when the template
        /// stands first in its parent. "$If:xpath" inserts an unchanged copy when the XPath
        /// evaluates true. Every recognized form ends by removing the template, so a false
        /// condition simply drops the item. Other "$If" prefixes return false.
        /// </summary>
        private static bool HandleConditionParameterXml(SecsDriver theDriver, SecsItem item, ref int index, SecsItem parentItem, XmlNode xmlNode)
        {
            string type = string.Empty;
            item.Comment = item.Comment == null ? string.Empty : item.Comment;
            if (item.Comment.StartsWith("$IfEmpty:"))
            {
                type = "$IfEmpty:";
            }
            else if (item.Comment.StartsWith("$If:"))
            {
                type = "$If:";
            }
            else
            {
                return false;
            }

            if (type == "$IfEmpty:")
            {
                // index 0 means nothing precedes this template in the parent, for example because
                // earlier $XPath templates matched nothing and removed themselves. So L{ U4
                // "$XPath:Slot", U4 "$IfEmpty:0" } sends U4 [0] when there is no Slot, and only
                // the matched values otherwise.
                if (index == 0)
                {
                    SecsItem newItem = item.Duplicate();
                    // The literal goes through SetValue with the template's type: "0" for U4 gives
                    // [0], and text that does not convert throws.
                    newItem.SetValue(item.Type, item.Comment.Substring(type.Length));
                    newItem.Name = "";
                    parentItem.Insert(index, newItem);
                    index++;
                }
            }
            else if (type == "$If:")
            {
                string xpath = item.Comment.Substring(type.Length);
                xpath = xpath.Replace("&gt;", ">").Replace("&lt;", "<");

                object objNode = xmlNode.CreateNavigator().Evaluate(string.Format(new XPathFormatProvider(), xpath, xmlNode));

                bool condition = false;

                // For a node set, the condition is true only when the first node's string value
                // parses with bool.TryParse. That accepts "true" in any letter case, with
                // surrounding whitespace, so a value of "1" counts as false.
                if (objNode is XPathNodeIterator)
                {
                    if ((objNode as XPathNodeIterator).Count > 0)
                    {
                        (objNode as XPathNodeIterator).MoveNext();

                        bool.TryParse((objNode as XPathNodeIterator).Current.Value, out condition);
                    }
                    else
                    {
                        condition = false;
                    }
                }
                else
                {
                    // A scalar bool from an XPath comparison is used as it is, and a number is
                    // true when it is nonzero. A string converts only when it reads true or false
                    // in any case; any other text throws, and the empty catch leaves the condition
                    // false.
                    if (objNode is IConvertible)
                    {
                        try
                        {
                            condition = (bool)Convert.ChangeType(objNode, typeof(bool), CultureInfo.InvariantCulture);
                        }
                        catch
                        {
                        }
                    }
                    else
                    {
                        bool.TryParse(objNode.ToString(), out condition);
                    }
                }

                if (condition)
                {
                    // The copy keeps the template's own value and type, and only its name changes.
                    // It is inserted after the loop's snapshot was taken, so directives inside a
                    // List copy are not expanded.
                    SecsItem newItem = item.Duplicate();

                    if (objNode is XPathNodeIterator && (objNode as XPathNodeIterator).Count > 0)
                    {
                        // Current still points at the first node, because MoveNext was called once
                        // above.
                        newItem.Name = (objNode as XPathNodeIterator).Current.Name;
                    }
                    else
                    {
                        newItem.Name = objNode == null ? "" : objNode.ToString();
                    }

                    parentItem.Insert(index, newItem);
                    index++;
                }
            }

            // The copy, if any, went in before the template, so removing the template leaves
            // index on the next item.
            parentItem.Remove(item);

            return true;
        }

        /// <summary>
        /// Handles $StringFormat:"fmt","xpath1","xpath2",... The text between the outer quotes is
        /// split on "," boundaries only. A format or XPath that itself contains "," would be cut
        /// apart. Each XPath takes the inner text of its first match, and a miss leaves its
        /// placeholder blank. For example, "{0}-{1}","a","b" with a missing gives "-" followed by
        /// the text of b.
        /// </summary>
        private static bool HandleStringFormatParameterXml(SecsDriver theDriver, SecsItem item, ref int index, SecsItem parentItem, XmlNode xmlNode)
        {
            item.Comment = item.Comment == null ? string.Empty : item.Comment;

            if (!item.Comment.StartsWith("$StringFormat:"))
            {
                return false;
            }

            string value = item.Comment.Substring("$StringFormat:".Length);

            if (!value.StartsWith("\"") || !value.EndsWith("\""))
            {
                return false;
            }

            // The outer quotes are stripped and the rest is split on the quote-comma-quote
            // boundary. So "{0}/{1}","Lot","Wafer" gives the format {0}/{1} followed by the XPaths
            // Lot and Wafer.
            string[] args = value.Substring(1, value.Length - 2).Split(new string[] { "\",\"" }, StringSplitOptions.None);

            if (args.Length < 1)
            {
                return false;
            }

            string format = args[0];

            List<string> values = new List<string>();

            for (int i = 1; i < args.Length; i++)
            {
                // Each XPath gets the same composite-format treatment as in the XPath handler,
                // with the current node as {0}. The format string itself is used with plain
                // string.Format.
                XmlNode selectedNode = xmlNode.SelectSingleNode(string.Format(new XPathFormatProvider(), args[i], xmlNode));

                if (selectedNode != null)
                {
                    values.Add(selectedNode.InnerText);
                }
                else
                {
                    values.Add(string.Empty);
                }
            }

            // More placeholders than XPaths makes string.Format throw FormatException, which is
            // not caught here.
            string result = string.Format(format, values.ToArray());

            SecsItem newItem = item.Duplicate();
            // The result is written with the template's type. It is text for ASCII, and numeric
            // types convert it, throwing on text that is not a number.
            newItem.SetValue(item.Type, result);
            newItem.Name = "";
            // Moving index first inserts the copy right after the template. Removing the template
            // then moves the copy into the template's slot, and index lands on the next item. For
            // example, with the template at 2, index becomes 3 and the copy goes in at 3; after
            // the removal the copy sits at 2 and index 3 is the next item.
            index++;
            parentItem.Insert(index, newItem);

            parentItem.Remove(item);

            return true;
        }

        /// <summary>
        /// Handles "$Date:\"format\"": a copy of the template holds the local current time,
        /// formatted with the quoted pattern. A comment without the surrounding quotes returns
        /// false and is left untouched.
        /// </summary>
        private static bool HandleDateParameterXml(SecsDriver theDriver, SecsItem item, ref int index, SecsItem parentItem, XmlNode xmlNode)
        {
            item.Comment = item.Comment == null ? string.Empty : item.Comment;

            if (!item.Comment.StartsWith("$Date:"))
            {
                return false;
            }

            string value = item.Comment.Substring("$Date:".Length);

            if (!value.StartsWith("\"") || !value.EndsWith("\""))
            {
                return false;
            }

            string dateFormat = value.Substring(1, value.Length - 2);

            // DateTime.ToString(format) uses the current culture, so ":" and "/" in the pattern
            // become that culture's separators. A pattern of yyyyMMddHHmmss gives 14 digits.
            string result = DateTime.Now.ToString(dateFormat);

            SecsItem newItem = item.Duplicate();
            newItem.SetValue(item.Type, result);
            newItem.Name = "";
            // The same index arithmetic as in the StringFormat handler.
            index++;
            parentItem.Insert(index, newItem);

            parentItem.Remove(item);

            return true;
        }

        /// <summary>
        /// Only the exact comment "$Driver" is handled. The copy holds the text of the driver's
        /// Tag, or an empty string when Tag is null.
        /// </summary>
        private static bool HandleDriverParameterXml(SecsDriver theDriver, SecsItem item, ref int index, SecsItem parentItem, XmlNode xmlNode)
        {
            item.Comment = item.Comment == null ? string.Empty : item.Comment;

            if (item.Comment != "$Driver")
            {
                return false;
            }

            string value = theDriver.Tag == null ? "" : theDriver.Tag.ToString();

            SecsItem newItem = item.Duplicate();
            newItem.SetValue(item.Type, value);
            newItem.Name = "";
            // The same index arithmetic as in the StringFormat handler, so the copy ends up in the
            // template's slot.
            index++;
            parentItem.Insert(index, newItem);

            parentItem.Remove(item);

            return true;
        }
        #endregion

        #region SetSECsItemValue

        /// <summary>
        /// A type-name error is swallowed, which leaves the item unchanged. A value that does not
        /// convert to the type throws to the caller, as in SetValue.
        /// </summary>
        private static void SetSECsItemValue(SecsItem secsItem2Set, string itemType, string valueToSet)
        {
            try
            {
                secsItem2Set.SetValue(StringToSecsItemType(itemType), valueToSet);
            }
            catch (ArgumentException)
            {
            }
        }
        /// <summary>
        /// The Format name is mapped to an item type first. An unknown name throws
        /// ArgumentException from Enum.Parse, which this overload does not catch.
        /// </summary>
        private static void SetSECsItemValue(SecsItem secsItem2Set, string itemType, XmlNode xmlNode)
        {
            SetSECsItemValue(secsItem2Set, StringToSecsItemType(itemType), xmlNode);
        }
        /// <summary>
        /// Fills the item from an element's content. A single text child gives a one-value array,
        /// and several child elements give one array entry each.
        /// </summary>
        private static void SetSECsItemValue(SecsItem secsItem2Set, SecsItem.ItemType itemType, XmlNode xmlNode)
        {
            Type valueType;

            int arrayLength = xmlNode.ChildNodes.Count;

            // A lone text child with empty content counts as no values, giving a zero-length
            // array.
            if (arrayLength == 1 && xmlNode.ChildNodes[0].NodeType == XmlNodeType.Text && string.IsNullOrEmpty(xmlNode.InnerXml))
            {
                arrayLength = 0;
            }

            // ASCII and JIS8 receive the node's InnerXml, which is its markup rather than its
            // decoded text, and store it directly.
            object obj = PrepareSECsItemValue(secsItem2Set, itemType, xmlNode.InnerXml, arrayLength, out valueType);

            if (valueType != null)
            {
                if (obj is Array && arrayLength > 0)
                {
                    Array arrObj = obj as Array;

                    if (arrayLength == 1 && xmlNode.ChildNodes[0].NodeType == XmlNodeType.Text)
                    {
                        // For a lone text child, its OuterXml is the text itself, so <a
                        // Format="U4">42</a> gives U4 [42].
                        arrObj.SetValue(Convert.ChangeType(xmlNode.ChildNodes[0].OuterXml, valueType), 0);
                    }
                    else
                    {
                        for (int i = 0; i < arrayLength; i++)
                        {
                            // Each child's InnerXml converts into one slot, so <V>1</V><V>2</V>
                            // with U4 gives [1, 2]. Convert.ChangeType is called here without a
                            // culture, so the machine culture applies, unlike SetValue.
                            arrObj.SetValue(Convert.ChangeType(xmlNode.ChildNodes[i].InnerXml, valueType), i);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Writes a string into the item as the given type. An empty or null string yields a
        /// zero-length array for numeric types. Otherwise the text is converted with the invariant
        /// culture into a one-element array, so "3.5" becomes F4 [3.5] whatever the machine
        /// culture. A value that does not convert throws to the caller, so that no zero is sent in
        /// its place. A type that holds no value, such as List, leaves the item unchanged.
        /// </summary>
        public static void SetValue(this SecsItem secsItem2Set, SecsItem.ItemType referenceItemType, string valueToSet)
        {
            try
            {
                Type valueType = null;

                // A single string never yields more than one element. Empty or null text gives a
                // zero-length array.
                int arrayLength = string.IsNullOrEmpty(valueToSet) ? 0 : 1;

                object obj = PrepareSECsItemValue(secsItem2Set, referenceItemType, valueToSet, arrayLength, out valueType);

                if (valueType != null)
                {
                    if (obj is Array && arrayLength > 0)
                    {
                        (obj as Array).SetValue(Convert.ChangeType(valueToSet, valueType, CultureInfo.InvariantCulture), 0);
                    }
                }
            }
            catch (NotSupportedException)
            {
            }
        }

        /// <summary>
        /// Resets the item to the requested type and returns its value storage. For numeric and
        /// boolean types it allocates an array of arrayLength zeros and reports the element type
        /// through valueType, so the caller can fill it. For ASCII and JIS8 it stores the string
        /// directly and reports a null valueType, meaning nothing is left to fill. Variant leaves
        /// the item unchanged, and List or any other type throws NotSupportedException.
        /// </summary>
        private static object PrepareSECsItemValue(SecsItem secsItem, SecsItem.ItemType itemType, string value, int arrayLength, out Type valueType)
        {
            switch (itemType)
            {
                // Variant writes nothing and returns the current ASCII view. The null valueType
                // tells callers to stop.
                case SecsItem.ItemType.Variant:
                    valueType = null;
                    return secsItem.ASCII;
                case SecsItem.ItemType.Ascii:
                    valueType = null;
                    secsItem.ASCII = value;
                    return secsItem.ASCII;
                case SecsItem.ItemType.JIS8:
                    valueType = null;

                    // JIS8 text from XML is encoded with code page 932, the Shift-JIS encoding
                    // it is decoded with when rendered, so Japanese text round-trips.
                    Encoding jisEncoding = Encoding.GetEncoding(932);
                    byte[] byteArrayValue = jisEncoding.GetBytes(value);

                    // An empty string encodes to zero bytes.
                    secsItem.JIS8 = byteArrayValue;
                    return secsItem.JIS8;
                case SecsItem.ItemType.Binary:
                    valueType = typeof(byte);
                    // The array holds arrayLength zeros, which the caller then overwrites. A
                    // length of 0 leaves an empty value.
                    secsItem.Binary = new byte[arrayLength];
                    return secsItem.Binary;
                case SecsItem.ItemType.Boolean:
                    valueType = typeof(bool);
                    secsItem.Bool = new bool[arrayLength];
                    return secsItem.Bool;
                case SecsItem.ItemType.F4:
                    valueType = typeof(float);
                    secsItem.F4 = new float[arrayLength];
                    return secsItem.F4;
                case SecsItem.ItemType.F8:
                    valueType = typeof(double);
                    secsItem.F8 = new double[arrayLength];
                    return secsItem.F8;
                case SecsItem.ItemType.I1:
                    valueType = typeof(sbyte);
                    secsItem.I1 = new sbyte[arrayLength];
                    return secsItem.I1;
                case SecsItem.ItemType.I2:
                    valueType = typeof(short);
                    secsItem.I2 = new short[arrayLength];
                    return secsItem.I2;
                case SecsItem.ItemType.I4:
                    valueType = typeof(int);
                    secsItem.I4 = new int[arrayLength];
                    return secsItem.I4;
                case SecsItem.ItemType.I8:
                    valueType = typeof(long);
                    secsItem.I8 = new long[arrayLength];
                    return secsItem.I8;
                case SecsItem.ItemType.U1:
                    valueType = typeof(byte);
                    secsItem.U1 = new byte[arrayLength];
                    return secsItem.U1;
                case SecsItem.ItemType.U2:
                    valueType = typeof(ushort);
                    secsItem.U2 = new ushort[arrayLength];
                    return secsItem.U2;
                case SecsItem.ItemType.U4:
                    valueType = typeof(uint);
                    secsItem.U4 = new uint[arrayLength];
                    return secsItem.U4;
                case SecsItem.ItemType.U8:
                    valueType = typeof(ulong);
                    secsItem.U8 = new ulong[arrayLength];
                    return secsItem.U8;
                default:
                    throw new NotSupportedException(itemType.ToString());
            }
        }

        /// <summary>
        /// Maps Format attribute names and CLR type names, in any letter case, to item types. A and
        /// STRING give Ascii, FLOAT gives F4, and INT[] gives I4.
        /// </summary>
        private static SecsItem.ItemType StringToSecsItemType(string format)
        {
            SecsItem.ItemType thisType;

            // ToUpper uses the current culture.
            switch (format.ToUpper())
            {
                case "A":
                case "STRING":
                    thisType = SecsItem.ItemType.Ascii;
                    break;
                case "BI":
                // BYTE[] maps to Binary, while a plain BYTE maps to U1.
                case "BYTE[]":
                    thisType = SecsItem.ItemType.Binary;
                    break;
                case "BO":
                case "BOOL":
                case "BOOLEAN":
                case "BOOL[]":
                case "BOOLEAN[]":
                    thisType = SecsItem.ItemType.Boolean;
                    break;
                case "L":
                case "ICOLLECTION":
                case "KEYVALUEPAIR":
                case "OBJECT":
                // An empty name maps to List.
                case "":
                case null:
                    thisType = SecsItem.ItemType.List;
                    break;
                case "SBYTE":
                case "SBYTE[]":
                    thisType = SecsItem.ItemType.I1;
                    break;
                case "SHORT":
                case "SHORT[]":
                    thisType = SecsItem.ItemType.I2;
                    break;
                case "INT":
                case "INT[]":
                    thisType = SecsItem.ItemType.I4;
                    break;
                case "LONG":
                case "LONG[]":
                    thisType = SecsItem.ItemType.I8;
                    break;
                case "BYTE":
                    thisType = SecsItem.ItemType.U1;
                    break;
                case "USHORT":
                case "USHORT[]":
                    thisType = SecsItem.ItemType.U2;
                    break;
                case "UINT":
                case "UINT[]":
                    thisType = SecsItem.ItemType.U4;
                    break;
                case "ULONG":
                case "ULONG[]":
                    thisType = SecsItem.ItemType.U8;
                    break;
                case "FLOAT":
                case "FLOAT[]":
                    thisType = SecsItem.ItemType.F4;
                    break;
                case "DOUBLE":
                case "DOUBLE[]":
                    thisType = SecsItem.ItemType.F8;
                    break;
                default:
                    // Any other text is parsed as an enum member name, ignoring case, so "u4"
                    // gives U4 and "Ascii" gives Ascii. Enum.Parse also accepts a numeric string
                    // as the underlying value, and throws ArgumentException for an unknown name.
                    thisType = (SecsItem.ItemType)Enum.Parse(typeof(SecsItem.ItemType), format, true);
                    break;
            }

            return thisType;
        }
        #endregion

        #endregion

        #region APUBLIC Methods

        public static string FormatSecsMessage(string sMsg)
        {
            // The message text comes back unchanged.
            return sMsg;
        }

        /// <summary>
        /// Builds &lt;Message&gt; with Driver, Stream, Function, Primary and Secondary children.
        /// Stream and Function both come from the primary message. Secondary stays empty when there
        /// is no reply.
        /// </summary>
        public static System.Xml.XmlDocument MessageToXml(SecsTransaction trans)
        {
            XmlDocument messageXml = new XmlDocument();
            messageXml.AppendChild(messageXml.CreateElement("Message"));
            // messageXml["Message"] returns the first child element with that name, which is the
            // root created just above.
            messageXml["Message"].AppendChild(new DynamicStringXmlElement(trans.Driver.Tag == null ? "" : trans.Driver.Tag.ToString(), "Driver", messageXml));
            messageXml["Message"].AppendChild(messageXml.CreateElement("Stream")).InnerText = trans.Primary.Stream.ToString();
            messageXml["Message"].AppendChild(messageXml.CreateElement("Function")).InnerText = trans.Primary.Function.ToString();
            messageXml["Message"].AppendChild(messageXml.CreateElement("Primary"));
            messageXml["Message"].AppendChild(messageXml.CreateElement("Secondary"));

            // The primary's root item fills Primary. A list root gives L, Array and Item children,
            // and a scalar root sets the text. Errors during rendering are absorbed, so the body
            // may be partial.
            SetXMLNodeValueFromSECs(messageXml, messageXml["Message"]["Primary"], trans.Primary.Item);

            if (trans.Secondary != null)
            {
                SetXMLNodeValueFromSECs(messageXml, messageXml["Message"]["Secondary"], trans.Secondary.Item);
            }

            return messageXml;
        }

        /// <summary>
        /// Maps an item type to the CLR type of one element. Binary, U1 and JIS8 all map to byte,
        /// and List maps to IList. Variant returns null.
        /// </summary>
        public static Type SecsItemTypeToSystemType(SecsItem.ItemType itemType)
        {
            switch (itemType)
            {
                case SecsItem.ItemType.Ascii:
                    return typeof(string);
                case SecsItem.ItemType.Binary:
                    return typeof(byte);
                case SecsItem.ItemType.Boolean:
                    return typeof(bool);
                case SecsItem.ItemType.I1:
                    return typeof(sbyte);
                case SecsItem.ItemType.I2:
                    return typeof(short);
                case SecsItem.ItemType.I4:
                    return typeof(int);
                case SecsItem.ItemType.I8:
                    return typeof(long);
                case SecsItem.ItemType.U1:
                    return typeof(byte);
                case SecsItem.ItemType.U2:
                    return typeof(ushort);
                case SecsItem.ItemType.U4:
                    return typeof(uint);
                case SecsItem.ItemType.U8:
                    return typeof(ulong);
                case SecsItem.ItemType.F4:
                    return typeof(float);
                case SecsItem.ItemType.F8:
                    return typeof(double);
                case SecsItem.ItemType.JIS8:
                    return typeof(byte);
                case SecsItem.ItemType.List:
                    return typeof(System.Collections.IList);
                // Variant and any type without a case above fall through to null.
                default:
                    return null;
            }
        }
        #endregion
    }
}
