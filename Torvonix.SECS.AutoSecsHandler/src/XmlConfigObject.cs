/*
 * Base for configuration objects whose properties are stored as named child elements of one XML
 * node, plus a list type that keeps those nodes as Item children of a parent node. Each stored
 * element carries a "type" attribute holding an assembly-qualified type name. SetPropertyValue
 * writes that attribute, and GetPropertyValue uses it to convert the text back.
 * XmlConfigObjectCollection places, moves or creates an item's node under Node on insert and
 * replace, removes it on remove, and reports each change through OnChange.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml;
using System.Linq;
using Torvonix.Utilities;
using System.Globalization;

namespace Torvonix.SECS.AutoSecsHandler
{
    public abstract class XmlConfigObject : INotifyPropertyChanged
    {
        [Browsable(false)]
        public XmlNode ConfigNode
        {
            get
            {
                return _ConfigNode;
            }
            internal set
            {
                // The virtual hook runs on every assignment, including from the base constructors;
                // at that point derived field initializers have run but derived constructor bodies
                // have not.
                XmlNode old = _ConfigNode;
                _ConfigNode = value;
                ConfigNodeChanged(old);
            }
        }

        public virtual string Name
        {
            get
            {
                return GetPropertyValue<string>("Name");
            }
            set
            {
                SetPropertyValue("Name", value);
                RaisePropertyChanged("Name");
            }
        }

        XmlNode _ConfigNode = null;

        public XmlConfigObject()
        {
            ConfigNode = null;
        }

        public XmlConfigObject(XmlNode configNode)
        {
            ConfigNode = configNode;
        }

        protected T GetPropertyValue<T>(string propName,T defValue = default(T))
        {
            return (T)GetPropertyValue(typeof(T),propName,defValue);
        }

        /// <summary>
        /// Reads the element named propName and converts it from the stored type t to propType. t
        /// is String when the attribute is missing or names no loadable type. With no ConfigNode,
        /// or with an empty String-typed element, defValue is returned.
        /// </summary>
        protected object GetPropertyValue(Type propType,string propName, object defValue)
        {
            if (ConfigNode != null)
            {
                XmlNode n = ConfigNode.GetXmlNodeByName(propName);
                XmlAttribute attrType = n.Attributes["type"];
                Type t = null;
                if (attrType != null)
                {
                    t = Type.GetType(attrType.Value);
                }

                if (t == null)
                {
                    t = typeof(string);
                }

                // Non-string types continue even with empty text, so an empty Int32-typed element
                // reaches Convert.ChangeType, which throws.
                if (t != typeof(string) || !string.IsNullOrEmpty(n.InnerText))
                {

                    // An XmlDocument is parsed fresh from the element's inner XML on each read;
                    // when a string is requested, the raw inner XML is returned.
                    if (t == typeof(XmlDocument))
                    {
                        if(t == propType || t.IsSubclassOf(propType))
                        {
                            XmlDocument d = new XmlDocument();
                            d.LoadXml(n.InnerXml);
                            return d;
                        } else
                        {
                            if (propType == typeof(string))
                            {
                                return n.InnerXml;
                            }
                        }
                    }

                    // Other XmlNode types return the element's first child when the types are
                    // compatible, or the inner XML when a string is requested.
                    if (t != typeof(XmlDocument) && (t == typeof(XmlNode) || t.IsSubclassOf(typeof(XmlNode))))
                    {
                        if (t == propType || t.IsSubclassOf(propType))
                        {
                            return n.ChildNodes[0];
                        }
                        else
                        {
                            if (propType == typeof(string))
                            {
                                return n.InnerXml;
                            }
                        }
                    }

                    // When the stored type matches, enums parse by name and other types convert
                    // from text with the invariant culture.
                    if (t == propType || t.IsSubclassOf(propType))
                    {
                        if (t.IsEnum)
                        {
                            return Enum.Parse(t, n.InnerText);
                        }
                        else
                        {
                            return Convert.ChangeType(n.InnerText, t, CultureInfo.InvariantCulture);
                        }
                    }

                    if (propType == typeof(string))
                    {
                        return n.InnerText;
                    }

                    if (propType.IsEnum && t == typeof(string))
                    {
                        return Enum.Parse(propType, n.InnerText);
                    }
                    
                    // Untyped text is converted to the requested convertible type and written back
                    // through SetPropertyValue, so the element gains that type and PropertyChanged
                    // fires during the read. E.g. text "5" read as int returns 5, and the type
                    // attribute becomes Int32's name.
                    if (propType.GetInterface("IConvertible") == typeof(IConvertible) && t == typeof(string))
                    {
                        object o = Convert.ChangeType(n.InnerText,propType, CultureInfo.InvariantCulture);
                        SetPropertyValue(propName, o);
                        return o;
                    }

                    // Reached when the stored type is neither the requested type nor a subclass of
                    // it, and no conversion from untyped text applies.
                    throw new Exception(
                        string.Format("Could not Convert value of property {0} from type {1} to type {2}.",
                        propName, t.FullName, propType.FullName));
                }
            }

            return defValue;
        }

        /// <summary>
        /// Writes propValue into the element named propName and records its runtime type. A null
        /// value stores the String type and empty text, so later reads return the default. Raises
        /// PropertyChanged for propName, and does nothing without a ConfigNode.
        /// </summary>
        protected void SetPropertyValue(string propName, object propValue)
        {
            if (ConfigNode != null)
            {
                XmlNode n = ConfigNode.GetXmlNodeByName(propName);
                XmlAttribute attr = n.Attributes["type"];
                if (attr == null)
                {
                    attr = n.Attributes.Append(n.GetOwnerDocument().CreateAttribute("type"));
                }

                if (propValue != null)
                {
                    attr.Value = propValue.GetType().AssemblyQualifiedName;
                    if (propValue is XmlDocument)
                    {
                        // A document is stored as its root element's XML, which GetPropertyValue
                        // later reloads from the inner XML.
                        n.InnerXml = (propValue as XmlDocument).DocumentElement.OuterXml;
                    }
                    else if (propValue is XmlNode)
                    {
                        n.InnerXml = (propValue as XmlNode).OuterXml;
                    }
                    else
                    {
                        // The invariant culture matches the conversion in GetPropertyValue, so 1.5
                        // is stored as "1.5" and reads back unchanged.
                        n.InnerText = Convert.ChangeType(propValue, typeof(string), CultureInfo.InvariantCulture).ToString();
                    }
                }
                else
                {
                    attr.Value = typeof(string).AssemblyQualifiedName;
                    n.InnerText = "";
                }
                RaisePropertyChanged(propName);
            }
        }

        protected virtual void ConfigNodeChanged(XmlNode oldNode) { }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void RaisePropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Inner XML for a new Item element, supplied by each derived type.
        /// </summary>
        public abstract string GetEmptyXml();

    }

    /// <summary>
    /// Event data for list changes; Refresh events carry no item and an index of -1.
    /// </summary>
    public class CollectionChangedEventArgs<T> : EventArgs
    {
        public CollectionChangedEventArgs(CollectionChangeAction change, T affecteditem, int index)
        {
            ChangeType = change;
            AffectedItem = affecteditem;
            ItemIndex = index;
        }

        public virtual T AffectedItem { get; private set; }
        public virtual int ItemIndex { get; private set; }
        public virtual CollectionChangeAction ChangeType { get; private set; }
    }

    /// <summary>
    /// Keeps each item's ConfigNode as the child of Node at the same index as the item, and insert,
    /// replace and remove address children by that index.
    /// </summary>
    public class XmlConfigObjectCollection<T> : System.Collections.ObjectModel.Collection<T> where T : XmlConfigObject, new()
    {
        public event CollectionChangedEvent<T> OnChange
        {
            add
            {
                lock (evtLock)
                {
                    // Removing before adding means a handler subscribed twice is still called only
                    // once.
                    _OnChange -= value;
                    _OnChange += value;
                }
            }
            remove
            {
                lock (evtLock)
                {
                    _OnChange -= value;
                }
            }
        }

        private event CollectionChangedEvent<T> _OnChange = null;

        public virtual XmlNode Node { get; protected set; }

        System.Object evtLock = new System.Object();

        public XmlConfigObjectCollection(XmlNode node)
        {
            Node = node;
        }

        protected override void ClearItems()
        {
            base.ClearItems();
            // Clearing the list also removes every child of Node, not only the Item elements.
            Node.InnerXml = "";

            NotifyChange(CollectionChangeAction.Refresh, default(T), -1);
        }

        protected override void InsertItem(int index, T item)
        {
            // A node from elsewhere is moved under Node first. A node already under Node stays
            // where it is, as when CreateNew or ReadFromXml adds an item.
            if (item.ConfigNode != null && item.ConfigNode.ParentNode != Node)
            {
                if (index < Node.ChildNodes.Count)
                {
                    Node.InsertBefore(item.ConfigNode, Node.ChildNodes[index]);
                }
                else
                {
                    Node.AppendChild(item.ConfigNode);
                }
            }

            base.InsertItem(index, item);

            // An item without a node gets a new Item element built from GetEmptyXml at the same
            // position; assigning ConfigNode then runs the item's ConfigNodeChanged.
            if (item.ConfigNode == null)
            {
                XmlNode nItem = Torvonix.Utilities.Utilities.GetOwnerDocument(Node).CreateElement("Item");
                nItem.InnerXml = item.GetEmptyXml();
                if (index < Node.ChildNodes.Count)
                {
                    Node.InsertBefore(nItem, Node.ChildNodes[index]);
                }
                else
                {
                    Node.AppendChild(nItem);
                }
                item.ConfigNode = nItem;
            }

            NotifyChange(CollectionChangeAction.Add, item, index);

        }

        protected override void RemoveItem(int index)
        {
            T item = default(T);

            if (index >= 0 && index < Count)
            {
                item = this[index];
            }

            base.RemoveItem(index);

            // The child at the same index is removed so Node stays aligned with the list.
            Node.RemoveChild(Node.ChildNodes[index]);

            NotifyChange(CollectionChangeAction.Remove, item, index);
        }

        protected override void SetItem(int index, T item)
        {
            if (item.ConfigNode != null && item.ConfigNode.ParentNode != Node)
            {
                Node.ReplaceChild(item.ConfigNode, Node.ChildNodes[index]);
            }
            else if (item.ConfigNode != null && item.ConfigNode != Node.ChildNodes[index])
            {
                // An item already in this list (a reorder) swaps nodes with the replaced one, so
                // Node keeps one child per slot.
                XmlNode replaced = Node.ChildNodes[index];
                // The comment node holds the item's old place, because ReplaceChild pulls the
                // item's node out of it; the replaced node then takes that place. Moving an item
                // from slot 3 to slot 1 puts slot 1's old node at slot 3.
                XmlNode mark = Node.InsertBefore(Torvonix.Utilities.Utilities.GetOwnerDocument(Node).CreateComment(""), item.ConfigNode);
                Node.ReplaceChild(item.ConfigNode, replaced);
                Node.ReplaceChild(replaced, mark);
            }

            base.SetItem(index, item);

            // A node-less item replaces the child at index with a new Item element.
            if (item.ConfigNode == null)
            {
                XmlNode nItem = Torvonix.Utilities.Utilities.GetOwnerDocument(Node).CreateElement("Item");
                nItem.InnerXml = item.GetEmptyXml();
                Node.ReplaceChild(nItem, Node.ChildNodes[index]);

                item.ConfigNode = nItem;
            }

            // Replacements are reported as Refresh with no item.
            NotifyChange(CollectionChangeAction.Refresh, default(T), -1);
        }

        void NotifyChange(CollectionChangeAction type,T item, int index)
        {
            if (_OnChange != null)
            {
                try
                {
                    _OnChange(this, new CollectionChangedEventArgs<T>(type, item, index));
                }
                catch
                {
                    //avoid component exception
                }
            }
        }

        public T CreateNew(string name)
        {
            T item = new T();
            // The node is appended and the name set before base.Add, so InsertItem finds the node
            // already under Node and neither moves nor recreates it. The item lands at the end,
            // matching its node.
            XmlNode nItem = Node.AppendChild(Torvonix.Utilities.Utilities.GetOwnerDocument(Node).CreateElement("Item"));
            nItem.InnerXml = item.GetEmptyXml();
            item.ConfigNode = nItem;
            item.Name = name;
            base.Add(item);
            return item;
        }

        public void ReadFromXml()
        {
            // Loads only into an empty list; each ./Item child becomes an item bound to that
            // existing node, in document order.
            if (Count == 0)
            {
                XmlNodeList nodeList = Node.SelectNodes("./Item");
                foreach (XmlNode itemNode in nodeList)
                {
                    T item = new T();
                    item.ConfigNode = itemNode;
                    base.Add(item);
                }
            }
        }
    }
}
