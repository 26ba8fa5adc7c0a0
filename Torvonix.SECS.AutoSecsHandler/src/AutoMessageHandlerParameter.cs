using Torvonix.SECS.AutoSecsHandler.PropertyGrid;
using Torvonix.Utilities;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Xml;
using System.Xml.XPath;

namespace Torvonix.SECS.AutoSecsHandler
{
    /// <summary>
    /// Matches an xml element with an equipment parameter
    /// </summary>
    public class AutoMessageHandlerParameter : XmlConfigObject
    {
        #region Members

        /// <summary>
        /// Gets or sets the equipment variables.
        /// </summary>
        /// <value>
        /// The equipment variables.
        /// </value>
        internal EquipmentVariableCollection EquipmentVariables { get; set; }

        /// <summary>
        /// Gets or sets the selection XPath.
        /// </summary>
        /// <value>
        /// The selection XPath.
        /// </value>
        public string SelectionXPath
        {
            get { return GetPropertyValue<string>("SelectionXPath", null); }
            set { SetPropertyValue("SelectionXPath", value); }
        }

        /// <summary>
        /// Gets or sets the static value.
        /// </summary>
        /// <value>
        /// The static value.
        /// </value>
        public string StaticValue
        {
            get { return GetPropertyValue<string>("StaticValue", null); }
            set { SetPropertyValue("StaticValue", value); }
        }

        /// <summary>
        /// Gets or sets the index XPath.
        /// </summary>
        /// <value>
        /// The index XPath.
        /// </value>
        public string IndexXPath
        {
            get { return GetPropertyValue<string>("IndexXPath", null); }
            set { SetPropertyValue("IndexXPath", value); }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is equipment variable.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is equipment variable; otherwise, <c>false</c>.
        /// </value>
        public bool IsEquipmentVariable
        {
            get { return GetPropertyValue<bool>("IsEquipmentVariable", false); }
            set { SetPropertyValue("IsEquipmentVariable", value.ToString()); }
        }

        /// <summary>
        /// Gets or sets the type values.
        /// </summary>
        /// <value>
        /// The type values.
        /// </value>
        [DisplayName("Type Values")]
        public string Values
        {
            get { return GetPropertyValue<string>("Values", null); }
            set { SetPropertyValue("Values", value); }
        }

        /// <summary>
        /// Gets or sets the type of the parameter.
        /// </summary>
        /// <value>
        /// The type of the parameter.
        /// </value>
        [TypeConverter(typeof(PropertyTypeEnumConverter))]
        public PropertyTypeEnum Type
        {
            get { return GetPropertyValue<PropertyTypeEnum>("Type", PropertyTypeEnum.None); }
            set { SetPropertyValue("Type", value); }
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="AutoMessageHandlerParameter"/> class.
        /// </summary>
        public AutoMessageHandlerParameter() : base() { }

        /// <summary>
        /// Initializes a new instance of the <see cref="AutoMessageHandlerParameter"/> class.
        /// </summary>
        /// <param name="configNode">The configuration node.</param>
        public AutoMessageHandlerParameter(XmlNode configNode) : base(configNode) { }

        /// <summary>
        /// Gets the empty XML.
        /// </summary>
        /// <returns></returns>
        public override string GetEmptyXml()
        {
            // These elements are the default layout of a new mapping. Each property reads and
            // writes one of these elements by name.
            return "<Name></Name><IsEquipmentVariable></IsEquipmentVariable>" +
                    "<SelectionXPath></SelectionXPath><StaticValue></StaticValue>" +
                    "<IndexXPath></IndexXPath>" +
                    "<Values></Values><Type></Type>";
        }
        #endregion

        /// <summary>
        /// Returns a <see cref="System.String" /> that represents this instance.
        /// </summary>
        /// <returns>
        /// A <see cref="System.String" /> that represents this instance.
        /// </returns>
        public override string ToString()
        {
            // An empty or null Name is displayed as a placeholder so that unnamed mappings stay
            // visible in lists.
            return string.IsNullOrEmpty(this.Name) ? "<No Name>" : this.Name;
        }

        #region Methods

        /// <summary>
        /// Gets the value.
        /// </summary>
        /// <param name="refNode">The root XML node.</param>
        /// <returns>The value.</returns>
        public object GetValue(XmlNode refNode)
        {
            // The sources are checked in a fixed order: an equipment variable first, then
            // StaticValue, then SelectionXPath. Only the first source that applies is used.
            if (this.IsEquipmentVariable)
            {
                // First throws InvalidOperationException when no variable with this Name exists,
                // so this mode requires EquipmentVariables to be assigned and to contain the name.
                return this.EquipmentVariables.First(v => v.Name == this.Name).CurrentValue;
            }
            else if (!string.IsNullOrEmpty(this.StaticValue))
            {
                return this.StaticValue;
            }
            else if (!string.IsNullOrEmpty(this.SelectionXPath))
            {
                // SelectSingleNode returns null when nothing matches, so callers get null for both
                // a missing source and a missing node.
                return
                    refNode.SelectSingleNode
                    (
                        string.Format(new XPathFormatProvider(), this.SelectionXPath, refNode)
                    );
            }
            return null;
        }

        /// <summary>
        /// Creates a relationship between the value in the xml node and the actual equipment parameter.
        /// </summary>
        /// <param name="refNode">The xml node.</param>
        /// <param name="parameters">The parameters.</param>
        public void Process(XmlNode refNode, EquipmentParameterCollection parameters)
        {
            // A static value takes precedence over SelectionXPath. It is still spread over the
            // index entries by the string overload.
            if (!string.IsNullOrEmpty(this.StaticValue))
            {
                Process(this.StaticValue, refNode, parameters);
                return;
            }

            //Add the base variables
            refNode.AddEquipmentParameters(parameters);

            //Get the index
            var index = this.CalculateIndex(refNode);

            //Process XPathNodes
            if (!string.IsNullOrEmpty(this.SelectionXPath))
            {
                IEnumerable eqNodes = null;
                bool isListInnerRoot = true;
                object indexValue = null;

                // nothing was selected in xpath
                if (index == null || (index is XPathNodeIterator && (index as XPathNodeIterator).Count == 0))
                {
                    eqNodes = new List<XPathNavigator> { refNode.CreateNavigator() };
                    isListInnerRoot = false;
                    indexValue = null;
                }
                // multiple nodes with index
                else if (index is XPathNodeIterator)
                {
                    eqNodes = index as XPathNodeIterator;
                    isListInnerRoot = true;
                    indexValue = null;
                }
                // single node with index
                else
                {
                    eqNodes = new List<XPathNavigator> { refNode.CreateNavigator() };
                    isListInnerRoot = true;
                    // A scalar index, such as the number or string from an expression like
                    // count(...), applies to the single value read from the root.
                    indexValue = index;
                }

                //Go through each one of the selected xml nodes
                foreach (XPathNavigator node in eqNodes)
                {
                    var navigator = node;

                    //Get the value from the xml for the parameter
                    object value = navigator.Evaluate(string.Format(new XPathFormatProvider(), this.SelectionXPath, navigator));

                    //Set the value in the equipment parameter
                    if (value != null && !(value is XPathNodeIterator && (value as XPathNodeIterator).Count == 0))
                    {
                        if (value is XPathNodeIterator)
                        {
                            (value as XPathNodeIterator).MoveNext();
                            value = ((value as XPathNodeIterator).Current.UnderlyingObject as XmlNode);
                        }

                        if (!isListInnerRoot)
                        {
                            this.SetValueInXml(value, this.Name, "", parameters);
                        }
                        else
                        {
                            string indexText = "";

                            if (indexValue != null)
                            {
                                indexText = indexValue.ToString();
                            }
                            else
                            {
                                // With several index nodes, each node's own string value becomes
                                // the index. For example, index nodes with the texts "1" and "2"
                                // produce two parameters with this Name, with Index "1" and Index
                                // "2".
                                indexText = navigator.Value;
                            }

                            this.SetValueInXml(value, this.Name, indexText, parameters);
                        }
                    }
                }
                
            }
            else
            {
                // Without a SelectionXPath there is nothing to read, so every index entry is given
                // a null value, which removes the matching parameters.
                if (index != null && index is XPathNodeIterator && (index as XPathNodeIterator).Count > 0)
                {
                    foreach (XPathNavigator node in index as XPathNodeIterator)
                    {
                        SetValueInXml(null, Name, node.Value, parameters);
                    }
                }
                else if (index != null && !(index is XPathNodeIterator))
                {
                    SetValueInXml(null, Name, index.ToString(), parameters);
                }
                else
                {
                    SetValueInXml(null, Name, "", parameters);
                }
            }
        }

        /// <summary>
        /// Processes the specified value.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <param name="refNode">The reference node.</param>
        /// <param name="parameters">The parameters.</param>
        public void Process(string value, XmlNode refNode, EquipmentParameterCollection parameters)
        {
            //Add the base variables
            refNode.AddEquipmentParameters(parameters);

            //Get the index
            var index = this.CalculateIndex(refNode);

            if (index != null && index is XPathNodeIterator && (index as XPathNodeIterator).Count > 0)
            {
                foreach (XPathNavigator node in index as XPathNodeIterator)
                {
                    SetValueInXml(value, this.Name, node.Value, parameters);
                }
            }
            else if (index != null && !(index is XPathNodeIterator))
            {
                SetValueInXml(value, this.Name, index.ToString(), parameters);
            }
            else
            {
                SetValueInXml(value, this.Name, "", parameters);
            }
        }

        /// <summary>
        /// Calculates the index.
        /// </summary>
        /// <param name="refNode">The reference node.</param>
        /// <returns></returns>
        private object CalculateIndex(XmlNode refNode)
        {
            object index = null;
            if (!string.IsNullOrEmpty(this.IndexXPath))
            {
                // The index is evaluated once per call against the message root, not against each
                // selected node.
                index = refNode.CreateNavigator().Evaluate(string.Format(new XPathFormatProvider(), this.IndexXPath, refNode));
            }
            return index;
        }

        /// <summary>
        /// Sets the value in the parameters collection.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <param name="name">The name.</param>
        /// <param name="indexValue">The index value.</param>
        /// <param name="parameters">The parameters.</param>
        private void SetValueInXml(object value, string name, string indexValue, EquipmentParameterCollection parameters)
        {
            // Lookup, add and remove must run as one step, so that concurrent processing of the
            // same collection cannot create duplicates of a Name and Index pair.
            lock (parameters)
            {
                if (this.IsEquipmentVariable)
                {
                    // Only one should be returned
                    if (string.IsNullOrEmpty(indexValue))
                        this.EquipmentVariables.First(v => v.Name == this.Name).SetValue(value);
                    else
                        this.EquipmentVariables[indexValue].SetValue(value);
                }
                else
                {
                    // Parameters are identified by Name together with Index. An empty string is
                    // the key for an unindexed entry, and it is distinct from a null Index.
                    EquipmentParameter param = parameters.FirstOrDefault(p => p.Name == this.Name && p.Index == indexValue);
                    //If the parameter does not exist, create one and add it to the collection
                    if (param == null)
                    {
                        param = new EquipmentParameter();
                        // The parameter is added before Name and Index are assigned, while the
                        // lock on the collection is still held.
                        parameters.Add(param);
                        param.Name = this.Name;
                        param.Index = indexValue;
                    }

                    //set the value in the parameter
                    if (param != null)
                    {
                        if (value is XmlNode)
                        {
                            param.XmlValue = value as XmlNode;
                        }
                        else if (value != null)
                        {
                            param.Value = value.ToString();
                        }
                        else
                        {
                            // A null value deletes the entry with this Name and Index, so calls
                            // that pass null clear the parameter instead of setting it.
                            parameters.Remove(param);
                        }
                    }
                }
            }
        }

        #endregion
    }
}
