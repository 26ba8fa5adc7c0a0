using System.Linq;
using System.Xml;

namespace Torvonix.SECS.AutoSecsHandler
{
    /// <summary>
    /// 定义String类型的Xml节点元素
    /// </summary>
    public class DynamicStringXmlElement : DynamicXmlNodesElementBase
    {
        private string _Value;

        /// <summary>
        /// 构造DynamicStringXmlElement
        /// </summary>
        /// <param name="value"> value值</param>
        /// <param name="name">name名</param>
        /// <param name="doc">节点属于的XmlDocument</param>
        public DynamicStringXmlElement(string value, string name, XmlDocument doc)
            : base(name, doc)
        {
            this._Value = value;
            //加Value属性
            this.Attributes.Append(doc.CreateAttribute("Value")).Value = value;
        }
    }
}
