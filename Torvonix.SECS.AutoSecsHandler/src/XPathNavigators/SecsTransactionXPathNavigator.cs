/*
 * Presents a SecsTransaction as an XML element with up to four child elements in fixed order:
 * Stream, Function, then the primary message item and the secondary message item when each is
 * present. Stream and Function are int values taken from the primary message, from the secondary
 * one when there is no primary, or 0 when neither exists. Children are built lazily by
 * MoveToChild, cached in _Children and reset on each visit. The element itself has no text, one
 * "type" attribute, and cannot be written.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Torvonix.SECS.Driver;
using System.Xml.XPath;




namespace Torvonix.SECS.AutoSecsHandler.XPathNavigators
{
    [XPathWrapper(typeof(SecsTransaction), typeof(SecsTransactionXPathNavigator))]
    public class SecsTransactionXPathNavigator:SecsXPathNavigatorObjectWrapperBase
    {
        #region Properties
        private bool _IsOnAttribute = false;

        public SecsTransaction Transaction
        {
            // The wrapped object as a SecsTransaction, or null when it is of another type.
            get { return UnderlyingObject as SecsTransaction; }
        }

        public int ChildCount
        {
            // Two fixed children plus one per present message. A transaction with only a primary
            // has 3, one with both messages has 4, and a null transaction still reports 2.
            get { return 2 + (Transaction == null || Transaction.Primary == null ? 0 : 1) + (Transaction == null || Transaction.Secondary == null ? 0 : 1); }
        }

        public override bool HasText
        {
            get { return false; }
        }

        public override XPathNodeType NodeType
        {
            get { return _IsOnAttribute ? XPathNodeType.Attribute : XPathNodeType.Element; }
        }

        public override bool HasChildren
        {
            // Always true, even for a null transaction, although MoveToChild then returns null.
            get { return true; }
        }

        public override bool HasAttributes
        {
            get { return !_IsOnAttribute; }
        }

        public override string Value
        {
            get
            {
                // Only the attribute has a value, the runtime type name of the wrapped object. The
                // element gives an empty string.
                switch (NodeType)
                {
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
        /// Cache of child wrappers in the order Stream, Function, then the present messages. It is
        /// built once, so Stream and Function keep the numbers read on first visit. Clone does not
        /// copy it.
        /// </summary>
        private List<SecsXPathNavigatorObjectWrapperBase> _Children = new List<SecsXPathNavigatorObjectWrapperBase>();
        #endregion
        #region Constructor

        public SecsTransactionXPathNavigator(SecsTransaction underlyingObject, string nodeName, SecsXPathNavigatorObjectWrapperBase parent, int index)
            : base(underlyingObject, nodeName, parent, index)
        { }

        #endregion
        #region Methods

        /// <summary>
        /// Only "type" without a namespace is known. It returns the runtime type name, for example
        /// "SecsTransaction" when the object is exactly that type, or an empty string for null.
        /// </summary>
        protected string GetAnyAttributeValue(string localName, string namespaceURI)
        {
            if (localName == "type" && string.IsNullOrEmpty(namespaceURI))
            {
                return UnderlyingObject != null ? UnderlyingObject.GetType().Name : "";
            }

            return string.Empty;
        }

        #endregion

        #region Base Methods

        /// <summary>
        /// Clears the attribute flag before the base reset, leaving the element node.
        /// </summary>
        public override void Reset()
        {
            _IsOnAttribute = false;

            base.Reset();
        }

        /// <summary>
        /// Two navigators match only when they agree on node type, parent position, index,
        /// attribute flag and wrapped object, and when the base graph check also passes.
        /// </summary>
        public override bool IsSamePosition(SecsXPathNavigatorObjectWrapperBase other)
        {
            if (other is SecsTransactionXPathNavigator)
            {
                SecsTransactionXPathNavigator _OtherNav = (SecsTransactionXPathNavigator)other;
                if (this == _OtherNav)
                {
                    return true;
                }
                else if (this.NodeType != _OtherNav.NodeType)
                {
                    return false;
                }
                else if (this.Parent != _OtherNav.Parent && (this.Parent == null || !this.Parent.IsSamePosition(_OtherNav.Parent)))
                {
                    return false;
                }
                else if (this.Index != _OtherNav.Index)
                {
                    return false;
                }
                else if (this._IsOnAttribute != _OtherNav._IsOnAttribute)
                {
                    return false;
                }
                else if (this.UnderlyingObject != _OtherNav.UnderlyingObject)
                {
                    return false;
                }
                else if (this.Transaction != _OtherNav.Transaction)
                {
                    return false;
                }

                return IsSameGraphPosition(_OtherNav);
            }

            return false;
        }

        public override bool MoveToText()
        {
            // The transaction element never has a text node.
            return false;
        }

        public override SecsXPathNavigatorObjectWrapperBase MoveToChild(int index)
        {
            // Children are reached only from the element of a non-null transaction.
            if (Transaction == null || NodeType != XPathNodeType.Element)
            {
                return null;
            }

            if (Transaction != null)
            {
                // Indexes outside 0 to ChildCount - 1 return null before any wrapper is built.
                if (index < 0 || index >= ChildCount)
                {
                    return null;
                }

                // Each pass adds the wrapper for the next free slot, so the slot number decides
                // which child it is. For example, with only a secondary, slot 0 is Stream, slot 1
                // is Function read from the secondary, and slot 2 is Secondary, because the
                // Primary branch needs a primary.
                while (index >= _Children.Count)
                {
                    // SECS Transaction S
                    if (_Children.Count == 0)
                    {
                        // The primary message wins over the secondary, and with neither the value
                        // is 0.
                        int _Stream = Transaction.Primary != null ? Transaction.Primary.Stream : Transaction.Secondary != null ? Transaction.Secondary.Stream : 0;
                        _Children.Add(CreateWrapper(_Stream, "Stream", this, _Children.Count));
                    }
                    // SECS Transaction F
                    else if (_Children.Count == 1)
                    {
                        int _Function = Transaction.Primary != null ? Transaction.Primary.Function : Transaction.Secondary != null ? Transaction.Secondary.Function : 0;
                        _Children.Add(CreateWrapper(_Function, "Function", this, _Children.Count));
                    }
                    // SECS Transaction Item Primary
                    else if (_Children.Count == 2 && Transaction.Primary != null)
                    {
                        _Children.Add(CreateWrapper(Transaction.Primary.Item, "Primary", this, _Children.Count));
                    }
                    // SECS Transaction Item Secondary
                    else if (Transaction.Secondary != null && (_Children.Count == 3 || (_Children.Count == 2 && Transaction.Primary == null)))
                    {
                        _Children.Add(CreateWrapper(Transaction.Secondary.Item, "Secondary", this, _Children.Count));
                    }
                    // Never should go here
                    else
                    {
                        return null;
                    }
                }

                // Reset so that a wrapper left on its attribute or text by an earlier visit is
                // entered at its element.
                _Children[index].Reset();
                return MoveToWrapper(_Children[index]);
            }

            return null;
        }

        /// <summary>
        /// Copies the transaction, name, index and attribute flag with a cloned parent chain. The
        /// child cache is not copied.
        /// </summary>
        public override SecsXPathNavigatorObjectWrapperBase Clone()
        {
            SecsXPathNavigatorObjectWrapperBase _NewParent = null;
            if (this.Parent != null)
            {
                _NewParent = this.Parent.Clone();
            }

            SecsTransactionXPathNavigator _Clone = new SecsTransactionXPathNavigator(Transaction, NodeName, _NewParent, Index);
            _Clone._IsOnAttribute = this._IsOnAttribute;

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

        public override SecsXPathNavigatorObjectWrapperBase MoveToAttribute(String localName, String namespaceURI)
        {
            if (NodeType == XPathNodeType.Element)
            {
                // Only "type" with a null or empty namespace is found.
                if (localName == "type" && string.IsNullOrEmpty(namespaceURI))
                {
                    _IsOnAttribute = true;
                    return this;
                }
            }

            return null;
        }

        /// <summary>
        /// The transaction element has no writable value, so every write throws
        /// InvalidOperationException.
        /// </summary>
        public override void SetValue(string newValue)
        {
            throw new InvalidOperationException();
        }

        public override string GetAttributeValue(string localName, string namespaceURI)
        {
            // Attribute values are read only from the element, and the attribute position gives an
            // empty string.
            if (NodeType == XPathNodeType.Element)
            {
                return GetAnyAttributeValue(localName, namespaceURI);
            }

            return string.Empty;
        }

        #endregion
    }
}
