/*
 * Builds a live XML view of an EquipmentVariableCollection. The root element adds one Item child
 * per variable. Each Item carries Id, Name, IsReadOnly and type attributes whose values are read
 * from the variable whenever Value is requested, plus a text child reporting the variable's
 * CurrentValue. Construction copies only references, so serializing the root through OuterXml
 * reflects the variables' state at that moment. Items are created only in the root's constructor,
 * so variables added to the collection later get no Item.
 */
using System;
using System.Linq;
using System.Xml;

namespace Torvonix.SECS.AutoSecsHandler
{
    /// <summary>
    /// SecsParameters class
    /// </summary>
    public class DynamicParametersRootXmlElement : DynamicXmlNodesElementBase
    {
        private EquipmentVariableCollection _Config;

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="config">config值</param>
        /// <param name="name">name名</param>
        /// <param name="doc">节点属于的XmlDocument</param>
        public DynamicParametersRootXmlElement(EquipmentVariableCollection config, string name, XmlDocument doc)
            : base(name, doc)
        {
            this._Config = config;
            foreach (EquipmentVariable pvConfigItem in this._Config)
            {
                this.AppendChild(new DynamicParametersParameterXmlElement(pvConfigItem, "Item", doc));
            }
        }
        /// <summary>
        /// 重写的父类方法
        /// DynamicSecsParametersElement中只允许添加ParameterItem
        /// </summary>
        /// <param name="newChild">添加的node节点</param>
        /// <returns>返回添加的node节点</returns>
        public override XmlNode AppendChild(XmlNode newChild)
        {
            // Only nesting another root is refused here; the base AppendChild still limits
            // children to the dynamic node types.
            if (newChild is DynamicParametersRootXmlElement)
            {
                throw new NotSupportedException(newChild.GetType().Name + " is not Supported.");
            }
            return base.AppendChild(newChild);
        }
    }

    /// <summary>
    /// SecsParametersItem class
    /// </summary>
    class DynamicParametersParameterXmlElement : DynamicXmlNodesElementBase
    {
        private EquipmentVariable _BaseParameter;
        /// <summary>
        /// 构造DynamicParametersParameterXmlElement
        /// </summary>
        /// <param name="parameter">parameter值</param>
        /// <param name="name">name名</param>
        /// <param name="doc">XmlDocument</param>
        public DynamicParametersParameterXmlElement(EquipmentVariable parameter, string name, XmlDocument doc)
            : base(name, doc)
        {
            this._BaseParameter = parameter;
            // These four attribute names are exactly the cases DynamicParametersXmlAttribute.Value
            // switches on; the value node is appended as the single child, so it appears in
            // InnerXml and InnerText.
            this.Attributes.Append(new DynamicParametersXmlAttribute(parameter, "Id", doc));
            this.Attributes.Append(new DynamicParametersXmlAttribute(parameter, "Name", doc));
            this.Attributes.Append(new DynamicParametersXmlAttribute(parameter, "IsReadOnly", doc));
            this.Attributes.Append(new DynamicParametersXmlAttribute(parameter, "type", doc));
            this.AppendChild(new DynamicParametersParameterValue(parameter, doc));
        }
        /// <summary>
        /// 重写的父类属性
        /// </summary>
        public override string Value
        {
            // An element has no value of its own, so Value is always empty and assignments are
            // ignored.
            get { return string.Empty; }
            set { }
        }
        /// <summary>
        /// 重写的父类属性
        /// </summary>
        public override string InnerText
        {
            get
            {
                // Joins the children's InnerText with no separator; with the one value child this
                // is the current value as plain, unescaped text.
                return string.Join("", this.ChildNodes.Cast<XmlNode>().Select(n => n.InnerText).ToArray());
            }
            set
            {
            }
        }
        /// <summary>
        /// 重写的父类属性
        /// </summary>
        public override string InnerXml
        {
            get
            {
                // Uses the children's OuterXml, so text is escaped: a CurrentValue of a<b appears
                // here as a&lt;b but in InnerText as a<b.
                return string.Join("", this.ChildNodes.Cast<XmlNode>().Select(n => n.OuterXml).ToArray());
            }
            set
            {
            }
        }
    }

    /// <summary>
    /// 构造DynamicParametersXmlAttribute
    /// </summary>
    public class DynamicParametersXmlAttribute : XmlAttribute
    {
        private EquipmentVariable _BaseParameter;
        /// <summary>
        /// 构造DynamicParametersXmlAttribute
        /// </summary>
        /// <param name="parameter">parameter值</param>
        /// <param name="name">name名</param>
        /// <param name="doc">节点属于的XmlDocument</param>
        internal DynamicParametersXmlAttribute(EquipmentVariable parameter, string name, XmlDocument doc)
            : base("", name, "", doc)
        {
            this._BaseParameter = parameter;
        }

        /// <summary>
        /// 重写父类属性
        /// </summary>
        public override string Value
        {
            get
            {
                // The attribute's own name selects which field of the variable is returned; the
                // match is case-sensitive, so only lowercase "type" hits that case, and any other
                // name yields an empty string.
                switch (this.Name)
                {
                    case "Id":
                        return this._BaseParameter.Id;
                    case "Name":
                        return this._BaseParameter.Name;
                    case "IsReadOnly":
                        return this._BaseParameter.IsReadOnly.ToString();
                    case "type":
                        return (_BaseParameter.ValueFormat).ToString();
                    default:
                            return string.Empty;
                }
            }
            // Assignments are ignored; the value always comes from the variable.
            set { }
        }
    }

    /// <summary>
    /// SecsParameterValue
    /// </summary>
    class DynamicParametersParameterValue : DynamicXmlNodesObjectPropertyBase
    {
        private EquipmentVariable _BaseParameter = null;
        /// <summary>
        /// 构造DynamicParametersParameterValue
        /// </summary>
        /// <param name="variable">variable值</param>
        /// <param name="doc">节点属于的XmlDocument</param>
        internal DynamicParametersParameterValue(EquipmentVariable variable, XmlDocument doc) : base("", doc)
        {
            this._BaseParameter = variable;
        }
        /// <summary>
        /// 获得属性值
        /// </summary>
        /// <returns>属性值</returns>
        protected override object GetObjectPropertyValue()
        {
            // Read on every access; the base class turns it into text, an XmlNode giving its
            // markup, null an empty string, anything else its ToString.
            return _BaseParameter.CurrentValue;
        }
    }
}
