/*
 * Base element for an XML tree whose text is computed rather than stored. Only nodes derived from
 * this class or from DynamicXmlNodesTextBase may be appended. OuterXml writes the start tag and
 * attributes through an XmlTextWriter, then inserts InnerXml raw; InnerXml concatenates each
 * child's OuterXml, so derived nodes can report current values. WriteTo and WriteContentTo write
 * nothing, so output comes only from these string properties.
 */
using System;
using System.IO;
using System.Xml;

namespace Torvonix.SECS.AutoSecsHandler
{
    /// <summary>
    /// SmARTXmlNodesElement base class
    /// </summary>
    public class DynamicXmlNodesElementBase : XmlElement
    {
        /// <summary>
        /// Empty prefix and namespace URI make the element unqualified, so Name is exactly the
        /// given name.
        /// </summary>
        protected DynamicXmlNodesElementBase(string name, XmlDocument doc)
            : base("", name, "", doc)
        {
        }
        /// <summary>
        /// 重写父类方法
        /// 添加节点的时候只支持DynamicXmlNodesElementBase 和 DynamicXmlNodesTextBase的派生类
        /// </summary>
        /// <param name="newChild">要添加的节点</param>
        /// <returns>添加的节点</returns>
        public override XmlNode AppendChild(XmlNode newChild)
        {
            // Any other node type, a plain XmlElement or XmlText included, is rejected with
            // NotSupportedException; a null newChild fails with NullReferenceException while the
            // message is built.
            if (newChild is DynamicXmlNodesElementBase || newChild is DynamicXmlNodesTextBase)
            {
                return base.AppendChild(newChild);
            }
            else
            {
                throw new NotSupportedException(newChild.GetType().Name + " is not Supported.");
            }
        }
        /// <summary>
        /// 重写父类属性
        /// </summary>
        public override string InnerXml
        {
            get
            {
                string innerXml = string.Empty;
                foreach (XmlNode child in this.ChildNodes)
                {
                    innerXml += child.OuterXml;
                }
                return innerXml;
            }
            // Assignments are ignored; content comes only from appended children.
            set
            {
            }
        }
        /// <summary>
        /// 重写父类属性
        /// </summary>
        public override string OuterXml
        {
            get
            {
                using (StringWriter sw = new StringWriter())
                {
                    using (XmlTextWriter xmlWriter = new XmlTextWriter(sw))
                    {
                        xmlWriter.WriteStartElement(this.Name);
                        foreach (XmlAttribute att in this.Attributes)
                        {
                            // Attribute values are read at this moment, so overridden Value
                            // getters such as DynamicParametersXmlAttribute report current data.
                            xmlWriter.WriteAttributeString(att.Name, "", att.Value);
                        }
                        // WriteRaw inserts the children's text unescaped, so each child's OuterXml
                        // must already be escaped, as DynamicXmlNodesTextBase.OuterXml does.
                        xmlWriter.WriteRaw(this.InnerXml);
                        xmlWriter.WriteEndElement();
                        return sw.ToString();
                    }
                }
            }
        }
        /// <summary>
        /// 不输出内容
        /// </summary>
        /// <param name="w">XmlWriter</param>
        public override void WriteContentTo(XmlWriter w)
        {
        }

        /// <summary>
        /// 不输出内容
        /// </summary>
        /// <param name="w">XmlWriter</param>
        public override void WriteTo(XmlWriter w)
        {
        }
    }
}
