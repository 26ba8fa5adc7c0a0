/*
 * Presents a SecsItem as an XML element. A list item gets one child element per sub-item, an
 * array-valued item one "Item" child per array element, and any other item with a value gets a
 * text node. One object plays the element, its text and its "type" attribute through two flags
 * that Reset clears. Child wrappers are built by CreateWrapper on first visit, kept in _Children
 * in index order, and reset each time they are entered. SetValue writes text back through
 * SecsFormatHelper using the item's own type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Torvonix.SECS.Driver;
using System.Xml.XPath;

namespace Torvonix.SECS.AutoSecsHandler.XPathNavigators
{
    [XPathWrapper(typeof(SecsItem), typeof(SecsItemXPathNavigator))]
    public class SecsItemXPathNavigator:SecsXPathNavigatorObjectWrapperBase
    {
        #region Properties
        private bool _IsOnAttribute = false;
        private bool _IsOnValue = false;

        public SecsItem Item
        {
            // The wrapped object as a SecsItem, or null when it is of another type.
            get { return UnderlyingObject as SecsItem; }
        }

        public override bool HasText
        {
            // Text exists only on a leaf: no sub-items, not an array, not a list type, and a
            // non-null value.
            get { return !_IsOnAttribute && Item != null && Item.Count == 0 && !SecsFormatHelper.IsArray(Item) && Item.Type != SecsItem.ItemType.List && Item.GetValue() != null; }
        }

        public override XPathNodeType NodeType
        {
            get { return _IsOnAttribute ? XPathNodeType.Attribute : (_IsOnValue ? XPathNodeType.Text : XPathNodeType.Element); }
        }

        public override bool HasChildren
        {
            // && binds tighter than ||, so this reads as text, or sub-items, or an array with at
            // least one element. An empty list or empty array therefore has no children.
            get { return HasText || (Item != null && (Item.Count > 0 || SecsFormatHelper.IsArray(Item) && (Item.GetValue() as System.Array).Length > 0)); }
        }

        public override bool HasAttributes
        {
            get { return !_IsOnValue && !_IsOnAttribute; }
        }

        public override string Value
        {
            get
            {
                // On the attribute the value is Item.Type as text, the item's type member name
                // rather than a runtime type name.
                switch (NodeType)
                {
                    case XPathNodeType.Element:
                        if (HasText)
                        {
                            return Item.GetValue().ToString();
                        }
                        break;
                    case XPathNodeType.Text:
                        return Item.GetValue().ToString();
                    case XPathNodeType.Attribute:
                        return GetAnyAttributeValue("type", "");
                }

                return string.Empty;
            }
        }

        public override string Name
        {
            get
            {
                switch (NodeType)
                {
                    case XPathNodeType.Element:
                        return NodeName;
                    case XPathNodeType.Attribute:
                        return "type";
                }

                return string.Empty;
            }
        }
        #endregion
        #region Members

        /// <summary>
        /// Cache of child wrappers, filled in index order by MoveToChild and reused on later
        /// visits. Clone does not copy it, so a clone rebuilds its children as they are entered.
        /// </summary>
        List<SecsXPathNavigatorObjectWrapperBase> _Children = new List<SecsXPathNavigatorObjectWrapperBase>();
        #endregion
        #region Constructor

        public SecsItemXPathNavigator(SecsItem underlyingObject, string nodeName, SecsXPathNavigatorObjectWrapperBase parent, int index)
            : base(underlyingObject, nodeName, parent, index) { }

        #endregion

        #region Methods

        /// <summary>
        /// Only "type" without a namespace is known. It returns Item.Type as text, or an empty
        /// string for a null item.
        /// </summary>
        protected string GetAnyAttributeValue(string localName, string namespaceURI)
        {
            if (localName == "type" && string.IsNullOrEmpty(namespaceURI))
            {
                return Item != null ? Item.Type.ToString() : "";
            }

            return string.Empty;
        }

        #endregion

        #region Base Methods

        /// <summary>
        /// Clears both flags before the base reset, leaving the element node.
        /// </summary>
        public override void Reset()
        {
            _IsOnAttribute = false;
            _IsOnValue = false;

            base.Reset();
        }

        /// <summary>
        /// Compares node type, flags and the wrapped item by reference, then runs the base graph
        /// check. Parent and index are not compared here.
        /// </summary>
        public override bool IsSamePosition(SecsXPathNavigatorObjectWrapperBase other)
        {
            if (other is SecsItemXPathNavigator)
            {
                SecsItemXPathNavigator _OtherNav = (SecsItemXPathNavigator)other;
                if (this == _OtherNav)
                {
                    return true;
                }
                else if (this.NodeType != _OtherNav.NodeType)
                {
                    return false;
                }
                else if (this.UnderlyingObject != _OtherNav.UnderlyingObject)
                {
                    return false;
                }
                else if (this._IsOnAttribute != _OtherNav._IsOnAttribute)
                {
                    return false;
                }
                else if (this._IsOnValue != _OtherNav._IsOnValue)
                {
                    return false;
                }
                else if (this.Item != _OtherNav.Item)
                {
                    return false;
                }

                return IsSameGraphPosition(_OtherNav);
            }

            return false;
        }

        /// <summary>
        /// Enters the text node once, and only from a leaf that has a value.
        /// </summary>
        public override bool MoveToText()
        {
            if (HasText && !_IsOnValue)
            {
                _IsOnValue = true;

                return true;
            }

            return false;
        }

        public override SecsXPathNavigatorObjectWrapperBase MoveToChild(int index)
        {
            // Children exist only on the element node of a list or array item. Attribute and text
            // positions, null items and other items return null.
            if (Item == null || NodeType != XPathNodeType.Element)
            {
                return null;
            }

            if (Item.Type == SecsItem.ItemType.List)
            {
                // Indexes outside the sub-items return null before any wrapper is built.
                if (index < 0 || index >= Item.Count)
                {
                    return null;
                }

                // Builds every missing wrapper up to the index, so entering index 2 on an empty
                // cache creates wrappers for 0, 1 and 2 in that order. The name is "Array" for an
                // array-valued sub-item, "L" for a nested list and "Item" otherwise.
                while (index >= _Children.Count)
                {
                    _Children.Add(CreateWrapper(Item[_Children.Count], SecsFormatHelper.IsArray(Item[_Children.Count]) ? "Array" : Item[_Children.Count].Type == SecsItem.ItemType.List ? "L" : "Item", this,
                                                _Children.Count));
                }

                // A cached wrapper may still hold flags from an earlier visit, so it is reset
                // before it is entered.
                _Children[index].Reset();
                return MoveToWrapper(_Children[index]);
            }
            else if (SecsFormatHelper.IsArray(Item))
            {
                // Each array element is wrapped as its own value and every child is named "Item".
                // The index bound is the array length.
                Array _Arr = Item.GetValue() as Array;
                int _ChildContentLength = _Arr.Length;
                if (index < 0 || index >= _ChildContentLength)
                {
                    return null;
                }

                while (index >= _Children.Count)
                {
                    _Children.Add(CreateWrapper(_Arr.GetValue(_Children.Count), "Item", this,
                                                _Children.Count));
                }

                _Children[index].Reset();
                return MoveToWrapper(_Children[index]);
            }

            return null;
        }

        /// <summary>
        /// Copies item, name, index and flags with a cloned parent chain. The child cache starts
        /// empty.
        /// </summary>
        public override SecsXPathNavigatorObjectWrapperBase Clone()
        {
            SecsXPathNavigatorObjectWrapperBase _NewParent = null;
            if (this.Parent != null)
            {
                _NewParent = this.Parent.Clone();
            }

            SecsItemXPathNavigator _Clone = new SecsItemXPathNavigator(Item, NodeName, _NewParent, Index);
            _Clone._IsOnAttribute = this._IsOnAttribute;
            _Clone._IsOnValue = this._IsOnValue;

            return _Clone;
        }

        /// <summary>
        /// Enters the single "type" attribute on this same wrapper, and only from the element.
        /// </summary>
        public override SecsXPathNavigatorObjectWrapperBase MoveToFirstAttribute()
        {
            if (NodeType != XPathNodeType.Element)
            {
                return null;
            }

            _IsOnAttribute = true;
            return this;
        }

        public override SecsXPathNavigatorObjectWrapperBase MoveToNextAttribute()
        {
            // There is only one attribute, so no next one exists.
            return null;
        }

        public override SecsXPathNavigatorObjectWrapperBase MoveToAttribute(string localName, string namespaceURI)
        {
            if (NodeType == XPathNodeType.Element)
            {
                if (localName == "type" && string.IsNullOrEmpty(namespaceURI))
                {
                    _IsOnAttribute = true;
                    return this;
                }
            }

            return null;
        }

        public override string GetAttributeValue(string localName, string namespaceURI)
        {
            if (NodeType == XPathNodeType.Element)
            {
                return GetAnyAttributeValue(localName, namespaceURI);
            }

            return string.Empty;
        }

        /// <summary>
        /// Only a leaf with text can be written. Lists, arrays, items without a value and the
        /// attribute throw InvalidOperationException. Conversion is left to
        /// SecsFormatHelper.SetValue with the item's type.
        /// </summary>
        public override void SetValue(string newValue)
        {
            if ((NodeType == XPathNodeType.Element && HasText) || NodeType == XPathNodeType.Text)
            {
                SecsFormatHelper.SetValue(Item, Item.Type, newValue);
                return;
            }
            else if (NodeType == XPathNodeType.Attribute)
            {
                throw new InvalidOperationException();
            }

            throw new InvalidOperationException();
        }
        #endregion
    }
}
