/*
 * Describes one equipment variable that lives in XML configuration. It holds identity (Name, Id),
 * a read-only flag, a default value and a SECS item format, stored through the base
 * GetPropertyValue/SetPropertyValue calls. The current value is kept apart in a private field and
 * reads through to DefaultValue until it is first assigned. Both value setters turn null into an
 * empty string and reduce a text-only XmlNode to its text. Both then announce the change under the
 * name CurrentValue through RaisePropertyChanged.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing.Design;
using System.Linq;
using System.Xml;
using Torvonix.SECS.AutoSecsHandler.PropertyGrid;
using Torvonix.SECS.Driver;

namespace Torvonix.SECS.AutoSecsHandler
{
    /// <summary>
    ///     Represents a Generic Equipment Variable
    /// </summary>
    public class EquipmentVariable : XmlConfigObject
    {
        /// <summary>
        ///     Gets or sets the IsReadOnly property value.
        /// </summary>
        [Category("Value")]
        [Browsable(false)]
        public bool IsReadOnly
        {
            get
            {
                return GetPropertyValue<bool>("IsReadOnly", true);
            }
            set
            {
                // The flag is written as text through value.ToString(), i.e. "True" or "False",
                // while the getter asks GetPropertyValue for a bool and passes true as the
                // default.
                SetPropertyValue("IsReadOnly", value.ToString());
            }
        }

        #region SpecificProperties

        /// <summary>
        ///		Gets or sets the Name property value.
        /// </summary>
        [Category("Identification")]
        public override string Name
        {
            // Overridden only to put Name in the Identification category; both accessors hand
            // straight to the base.
            get
            {
                return base.Name;
            }
            set
            {
                base.Name = value;
            }
        }


        /// <summary>
        ///     Gets or sets the Id property value.
        /// </summary>
        [Category("Identification")]
        public string Id
        {
            get
            {
                // Id is the key used by the collection's string indexer and by
                // GetVarIdValue/SetVarIdValue in the expression parser; the default passed here is
                // null.
                return GetPropertyValue<string>("Id", default(string));
            }
            set
            {
                SetPropertyValue("Id", value);
            }
        }

        /// <summary>
        ///     Gets or sets the DefaultValue property value.
        /// </summary>
        [Category("Value")]
        [DisplayName("Default Value")]
        [Editor(typeof(StringOrXmlTypeEditor), typeof(UITypeEditor))]
        public object DefaultValue
        {
            get
            {
                // CurrentValue returns this value for as long as no current value has been
                // assigned.
                return GetPropertyValue<object>("DefaultValue", default(object));
            }
            set
            {
                object newValue;

                // Null is stored as an empty string, not null.
                if (value == null)
                {
                    newValue = string.Empty;
                }
                else
                {
                    if (value is XmlNode)
                    {
                        XmlNode valueNode = value as XmlNode;

                        // Only element children are counted, so text, whitespace or comment
                        // children do not stop a node from being treated as plain text.
                        List<XmlElement> childs = valueNode.ChildNodes.OfType<XmlElement>().ToList();

                        // If just a text to simple string
                        if (childs != null && childs.Count == 1 && childs[0].NodeType == XmlNodeType.Text)
                        {
                            newValue = childs[0].InnerText;
                        }
                        // If simple text in node
                        else if (childs != null && childs.Count == 0)
                        {
                            // A node with no element children is reduced to its text; for example
                            // <DefaultValue>42</DefaultValue> stores the string "42".
                            newValue = valueNode.InnerText;
                        }
                        else
                        {
                            // A node with element children is kept whole, so readers of
                            // DefaultValue then get an XmlNode instead of a string.
                            newValue = valueNode;
                        }
                    }
                    else
                    {
                        newValue = value;
                    }
                }

                SetPropertyValue("DefaultValue", newValue);
                // Announced as CurrentValue because the CurrentValue getter reads through to this
                // value while no current value is set, so the effective value may have changed.
                RaisePropertyChanged("CurrentValue");
            }
        }

        /// <summary>
        ///     Gets or sets the ValueFormat property value.
        /// </summary>
        [Category("Value")]
        public SecsItem.ItemType ValueFormat
        {
            get
            {
                // Falls back to Ascii; the setter stores the enum member name as text.
                return GetPropertyValue<SecsItem.ItemType>("ValueFormat", SecsItem.ItemType.Ascii);
            }
            set
            {
                SetPropertyValue("ValueFormat", value.ToString());
            }
        }

        /// <summary>
        /// Held only in this field and never passed to SetPropertyValue like the other properties;
        /// null here means no value has been assigned yet.
        /// </summary>
        object _CurrentValue = null;
        /// <summary>
        ///     Gets or sets the CurrentValue property value.
        /// </summary>
        [Category("Value")]
        [ReadOnly(true)]
        public object CurrentValue
        {
            get
            {
                // Returns DefaultValue only while the field is still null.
                return _CurrentValue != null ? _CurrentValue : DefaultValue;
            }
            set
            {

                if (value == null)
                {
                    // Because null is stored as an empty string, the field is never null again
                    // after any assignment, so from then on the getter stops falling back to
                    // DefaultValue.
                    this._CurrentValue = string.Empty;
                }
                else
                {
                    if (value is XmlNode)
                    {
                        // Same reduction as DefaultValue: a node with no element children becomes
                        // its InnerText, and a node with element children is stored as the node
                        // itself.
                        XmlNode valueNode = value as XmlNode;

                        List<XmlElement> childs = valueNode.ChildNodes.OfType<XmlElement>().ToList();

                        // If just a text to simple string
                        if (childs != null && childs.Count == 1 && childs[0].NodeType == XmlNodeType.Text)
                        {
                            this._CurrentValue = childs[0].InnerText;
                        }
                        // If simple text in node
                        else if (childs != null && childs.Count == 0)
                        {
                            this._CurrentValue = valueNode.InnerText;
                        }
                        else
                        {
                            this._CurrentValue = valueNode;
                        }
                    }
                    else
                    {
                        this._CurrentValue = value;
                    }
                }

                // Raised on every assignment, even when the new value equals the old one.
                RaisePropertyChanged("CurrentValue");
            }
        }
        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the EquipmentVariable
        /// class.
        /// </summary>
        public EquipmentVariable():base()
        {
          
        }

        /// <summary>
        /// Initializes a new instance of the EquipmentVariable
        /// class.
        /// </summary>
        public EquipmentVariable(XmlNode node)
            : base(node)
        {
            
        }
        #endregion

        public void SetValue(object value)
        {
            // Goes through the CurrentValue setter, so it gets the same null and XmlNode handling
            // and the same change notification.
            this.CurrentValue = value;       
        }

        public override string GetEmptyXml()
        {
            // One empty element for each value kept through the base (Name, Id, IsReadOnly,
            // DefaultValue, ValueFormat); CurrentValue has none because it lives only in the
            // field.
            return @"<Name></Name><Id></Id><IsReadOnly></IsReadOnly><DefaultValue></DefaultValue><ValueFormat></ValueFormat>";
        }
    }
}
