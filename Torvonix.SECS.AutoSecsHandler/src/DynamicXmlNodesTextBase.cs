/*
 * Provides XmlText nodes that are read-only and whose text is produced on demand.
 * DynamicXmlNodesTextBase ignores setters and edit operations, refuses SplitText, and derives
 * InnerText, Value, Length and OuterXml from Data. DynamicXmlNodesObjectPropertyBase overrides
 * Data to call GetObjectPropertyValue on every read, so the text tracks a live object.
 * DynamicXmlNodesObjectProperty supplies that value by reading a PropertyInfo on a given object.
 * WriteTo and WriteContentTo write nothing, so output comes only through the string properties
 * that DynamicXmlNodesElementBase.OuterXml concatenates.
 */
using System;
using System.Reflection;
using System.IO;
using System.Xml;

namespace Torvonix.SECS.AutoSecsHandler
{
    /// <summary>
    /// SmARTXmlNodesText base calss
    /// </summary>
    public abstract class DynamicXmlNodesTextBase : XmlText
    {
        /// <summary>
        /// 重写父类属性
        /// </summary>
        public override string InnerText
        {
            // Returns Data unescaped; assignments are ignored.
            get { return this.Data; }
            set { }
        }
        /// <summary>
        /// 重写父类属性
        /// </summary>
        public override string InnerXml
        {
            get
            {
                // Text nodes have no inner markup; the escaped form is available from OuterXml
                // instead.
                return string.Empty;
            }
            set { }
        }
        /// <summary>
        /// 重写父类属性
        /// </summary>
        public override bool IsReadOnly
        {
            get
            {
                // Reported as read-only to match the ignored edit operations below.
                return true;
            }
        }
        /// <summary>
        /// 设置长度
        /// </summary>
        public override int Length
        {
            get
            {
                // Computed from Data on each call, so in derived classes the length can change
                // between calls as the underlying value changes.
                return this.Data.Length;
            }
        }
        /// <summary>
        /// 获得字符串
        /// </summary>
        public override string OuterXml
        {
            get
            {
                // Only the escaped text is written, with no enclosing tag.
                using (StringWriter sw = new StringWriter())
                {
                    using (XmlTextWriter xmlWriter = new XmlTextWriter(sw))
                    {
                        // Escapes the text, for example "a<b" becomes "a&lt;b".
                        xmlWriter.WriteString(this.Data);
                        return sw.ToString();
                    }
                }
            }
        }
        /// <summary>
        /// 重写父类属性
        /// </summary>
        public override string Value
        {
            // Same text as InnerText; assignments are ignored.
            get { return this.Data; }
            set { }
        }
        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="strData">节点文本值</param>
        /// <param name="doc">节点属于的XmlDocument</param>
        public DynamicXmlNodesTextBase(string strData, XmlDocument doc)
            : base(strData, doc)
        {
        }
        /// <summary>
        /// 重写父类方法
        /// </summary>
        /// <param name="offset">偏移量</param>
        /// <param name="count">数量</param>
        public override void DeleteData(int offset, int count)
        {
        }
        /// <summary>
        /// 重写父类方法
        /// </summary>
        /// <param name="strData">字符串</param>
        public override void AppendData(string strData)
        {
        }
        /// <summary>
        /// 重写父类方法
        /// </summary>
        /// <param name="offset">偏移量</param>
        /// <param name="strData">字符串</param>
        public override void InsertData(int offset, string strData)
        {
        }
        /// <summary>
        /// 重写父类方法
        /// </summary>
        /// <param name="offset">偏移量</param>
        /// <param name="count">数量</param>
        /// <param name="strData">字符串</param>
        public override void ReplaceData(int offset, int count, string strData)
        {
        }
        /// <summary>
        /// 重写父类方法，抛出异常
        /// </summary>
        /// <param name="offset">偏移量</param>
        /// <returns></returns>
        public override XmlText SplitText(int offset)
        {
            // Splitting is refused with NotSupportedException rather than silently ignored like
            // the other edits, since it must return a node.
            throw new NotSupportedException();
        }
        /// <summary>
        /// 重写父类方法
        /// </summary>
        /// <param name="offset">偏移量</param>
        /// <param name="count">数量</param>
        /// <returns>返回字符串的数量</returns>
        public override string Substring(int offset, int count)
        {
            // Works on the computed Data; an offset or count outside it throws
            // ArgumentOutOfRangeException from String.Substring.
            return this.Data.Substring(offset, count);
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

    /// <summary>
    /// Object Property Data's  base class
    /// </summary>
    public abstract class DynamicXmlNodesObjectPropertyBase : DynamicXmlNodesTextBase
    {
        /// <summary>
        /// 获得对象属性
        /// </summary>
        /// <returns>对象</returns>
        protected abstract object GetObjectPropertyValue();

        /// <summary>
        /// 重写父类属性
        /// </summary>
        public override string Data
        {
            get
            {
                // Evaluated on each read, for example a value of 42 gives "42", an XmlNode gives
                // its markup and null gives an empty string.
                object varValue = this.GetObjectPropertyValue();
                if (varValue is XmlNode)
                {
                    return (varValue as XmlNode).OuterXml;
                }
                else if (varValue != null)
                {
                    return varValue.ToString();
                }
                else return string.Empty;
            }
            set { }
        }
        /// <summary>
        /// 重写父类属性
        /// </summary>
        public override string InnerText
        {
            get
            {
                // Kept identical to Data, so an XmlNode value shows here as markup, not as its
                // inner text.
                return this.Data;
            }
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
                // Unlike Data, ordinary values are escaped here while an XmlNode's markup is
                // returned as is, so node values are embedded as real elements when a parent
                // element writes this raw.
                object varValue = this.GetObjectPropertyValue();
                if (varValue is XmlNode)
                {
                    return (varValue as XmlNode).OuterXml;
                }
                else
                {
                    if (varValue != null)
                    {
                        using (StringWriter sw = new StringWriter())
                        {
                            using (XmlTextWriter xmlWriter = new XmlTextWriter(sw))
                            {
                                xmlWriter.WriteString(varValue.ToString());
                                return sw.ToString();
                            }
                        }
                    }
                    // A null value yields no output at all.
                    return string.Empty;
                }

            }
        }
        /// <summary>
        /// 构造函数，调用父类方法
        /// </summary>
        /// <param name="strData">节点文本值</param>
        /// <param name="doc">节点属于的XmlDocument</param>
        public DynamicXmlNodesObjectPropertyBase(string strData, XmlDocument doc)
            : base(strData, doc)
        {
        }
    }

    /// <summary>
    /// DynamicXmlNodesObject Property
    /// </summary>
    public class DynamicXmlNodesObjectProperty : DynamicXmlNodesObjectPropertyBase
    {
        private PropertyInfo _DataProperty = null;
        private Object _BaseObject = null;

        /// <summary>
        /// DynamicXmlNodesObjectProperty构造函数
        /// </summary>
        /// <param name="obj">对象</param>
        /// <param name="property">属性</param>
        /// <param name="doc">节点属于的XmlDocument</param>
        public DynamicXmlNodesObjectProperty(object obj, PropertyInfo property, XmlDocument doc)
            : base("", doc)
        {
            // Both arguments are required; the exception carries no parameter name.
            if ((obj == null) || (property == null))
            {
                throw new ArgumentNullException();
            }
            // obj must be of the property's declaring type or a subclass of it; a property
            // declared on an interface fails this check, because IsSubclassOf does not consider
            // interfaces.
            if ((obj.GetType() != property.DeclaringType) && !obj.GetType().IsSubclassOf(property.DeclaringType))
            {
                throw new ArgumentException();
            }
            this._BaseObject = obj;
            this._DataProperty = property;
        }
        /// <summary>
        /// 重写的父类方法
        /// </summary>
        /// <returns>返回属性值</returns>
        protected override object GetObjectPropertyValue()
        {
            // Passing null index arguments means the property must not be an indexer; exceptions
            // from the getter surface wrapped in TargetInvocationException through Data and
            // OuterXml.
            return this._DataProperty.GetValue(this._BaseObject, null);
        }
    }
}
