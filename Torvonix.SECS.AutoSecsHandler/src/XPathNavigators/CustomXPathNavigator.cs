/*
 * Exposes an object graph to XPath by implementing XPathNavigator over a tree of
 * SecsXPathNavigatorObjectWrapperBase wrappers. It adds a document root node above the top
 * wrapper. While _IsOnRoot is set, properties return neutral values and most moves fail; otherwise
 * each property and move is passed to the current wrapper. A wrapper move returns the wrapper to
 * stand on, or null when the move is not possible, and MoveNavigator turns that result into the
 * bool XPathNavigator expects. Clone and MoveTo copy wrappers with Clone instead of sharing them,
 * so a later move on one navigator leaves the other in place.
 */
using System;
using System.Xml;
using System.Xml.XPath;

namespace Torvonix.SECS.AutoSecsHandler.XPathNavigators
{
    public class CustomXPathNavigator : XPathNavigator
    {
        #region Properties
        /// <summary>
        /// Wrapper built by the constructor for the root object. MoveToRoot returns to it, and
        /// IsSamePosition compares it by reference when two navigators both stand on the document
        /// root.
        /// </summary>
        SecsXPathNavigatorObjectWrapperBase _RootWrapper;
        /// <summary>
        /// Wrapper for the node the navigator stands on. While _IsOnRoot is set it still holds the
        /// top element, which lets MoveToFirstChild leave the root by clearing the flag.
        /// </summary>
        SecsXPathNavigatorObjectWrapperBase _Wrapper;

        /// <summary>
        /// Root object of the graph. IsSamePosition and IsDescendant compare it by reference to
        /// tell whether two navigators walk the same graph.
        /// </summary>
        private object _Root;
        /// <summary>
        /// Name given to the top element, kept so Clone can rebuild a navigator for the same root.
        /// </summary>
        private string _RootName;

        /// <summary>
        /// True while on the XPath document root, a node with no wrapper of its own. NodeType reads
        /// this flag before asking the wrapper.
        /// </summary>
        private bool _IsOnRoot;

        /// <summary>
        /// The document root has no name, so this getter and the Value, BaseURI, Prefix and
        /// NamespaceURI getters below return empty strings there. Every other position takes its
        /// answer from the wrapper.
        /// </summary>
        public override string Name
        {
            get
            {
                if (NodeType == XPathNodeType.Root)
                {
                    return "";
                }

                return _Wrapper.Name;
            }
        }

        /// <summary>
        /// The document root wraps no object, so it gives null rather than the top element's
        /// object.
        /// </summary>
        public override Object UnderlyingObject
        {
            get
            {
                if (NodeType == XPathNodeType.Root)
                {
                    return null;
                }

                return _Wrapper.UnderlyingObject;
            }
        }

        public override string Value
        {
            get
            {
                if (NodeType == XPathNodeType.Root)
                {
                    return "";
                }

                return _Wrapper.Value;
            }
        }

        public override String BaseURI
        {
            get
            {
                if (NodeType == XPathNodeType.Root)
                {
                    return "";
                }

                return _Wrapper.BaseURI;
            }
        }

        public override bool IsEmptyElement
        {
            get
            {
                if (NodeType == XPathNodeType.Root)
                {
                    return false;
                }

                return _Wrapper.IsEmptyElement;
            }
        }

        public override String LocalName
        {
            get
            {
                if (NodeType == XPathNodeType.Root)
                {
                    // Name is empty on the document root, so the local name is empty as well.
                    return this.Name;
                }

                return _Wrapper.LocalName;
            }
        }

        public override String NamespaceURI
        {
            get
            {
                if (NodeType == XPathNodeType.Root)
                {
                    return "";
                }

                return _Wrapper.NamespaceURI;
            }
        }

        public override XmlNameTable NameTable
        {
            get
            {
                if (NodeType == XPathNodeType.Root)
                {
                    // No name table is offered on the document root, and callers reading it there
                    // receive null.
                    return null;
                }

                return _Wrapper.NameTable;
            }
        }

        public override XPathNodeType NodeType
        {
            get
            {
                // The flag is checked first because the wrapper held under the root reports the
                // top element's type.
                return _IsOnRoot ? XPathNodeType.Root : _Wrapper.NodeType;
            }
        }

        public override String Prefix
        {
            get
            {
                if (NodeType == XPathNodeType.Root)
                {
                    return "";
                }

                return _Wrapper.Prefix;
            }
        }

        public override bool HasChildren
        {
            get
            {
                // The document root always reports a child, the top element, even when that
                // element has none of its own.
                return NodeType == XPathNodeType.Root || _Wrapper.HasChildren;
            }
        }

        public override bool HasAttributes
        {
            get
            {
                if (NodeType == XPathNodeType.Root)
                {
                    return false;
                }

                return _Wrapper.HasAttributes;
            }
        }

        public override string XmlLang
        {
            get { return string.Empty; }
        }
        #endregion
        #region Constructor

        /// <summary>
        /// Builds the root wrapper through CreateWrapper with no parent and index 0, and starts on
        /// the document root. A null root throws ArgumentNullException. A null or empty name falls
        /// back to the root's runtime type name, so a SecsItem root given "" yields a top element
        /// named "SecsItem".
        /// </summary>
        public CustomXPathNavigator(object root, string nodeName)
        {
            if (root == null)
            {
                throw new ArgumentNullException();
            }

            if (string.IsNullOrEmpty(nodeName))
            {
                nodeName = root.GetType().Name;
            }

            _Root = root;
            _RootName = nodeName;

            _RootWrapper = SecsXPathNavigatorObjectWrapperBase.CreateWrapper(root, nodeName, null, 0);

            _Wrapper = _RootWrapper;
            _IsOnRoot = true;
        }
        #endregion
        #region Methods

        /// <summary>
        /// A null wrapper means the move was not possible, so false is returned and the position is
        /// kept. Otherwise the new wrapper is adopted and the root flag cleared, so a successful
        /// move through here always leaves the document root.
        /// </summary>
        protected virtual bool MoveNavigator(SecsXPathNavigatorObjectWrapperBase newWrapper)
        {
            if (newWrapper != null)
            {
                _Wrapper = newWrapper;
                _IsOnRoot = false;

                return true;
            }

            return false;
        }
        #endregion
        #region Base Methods

        /// <summary>
        /// Only another CustomXPathNavigator can share a position, and any other navigator type
        /// gives false.
        /// </summary>
        public override bool IsSamePosition(XPathNavigator other)
        {
            if (other is CustomXPathNavigator)
            {
                CustomXPathNavigator _OtherNav = other as CustomXPathNavigator;
                // Two navigators both on the document root of the same graph are at the same
                // position, and the root is never at the position of an element. Otherwise the
                // comparison is passed on to the current wrappers.
                if (this.NodeType == XPathNodeType.Root && other.NodeType == XPathNodeType.Root &&
                    this._Root == _OtherNav._Root && this._RootWrapper == _OtherNav._RootWrapper &&
                    _RootName == _OtherNav._RootName)
                {
                    return true;
                }

                if (this._IsOnRoot != _OtherNav._IsOnRoot)
                {
                    return false;
                }

                // Both navigators now stand on wrappers, so the wrappers decide. The shown wrapper
                // types compare node type, flags and wrapped object.
                return _Wrapper.IsSamePosition((other as CustomXPathNavigator)._Wrapper);
            }

            return false;
        }

        public override bool IsDescendant(XPathNavigator nav)
        {
            if (nav is CustomXPathNavigator)
            {
                CustomXPathNavigator _OtherNav = (CustomXPathNavigator)nav;
                // A descendant must lie deeper than this node, and both navigators must come from
                // the same root object. The document root lies above the top element, although
                // both use the root wrapper.
                if (NodeType != XPathNodeType.Root && !(this._Wrapper.Depth < _OtherNav._Wrapper.Depth))
                {
                    return false;
                }

                // Navigators over different root objects can never hold one another's nodes.
                if (this._Root != _OtherNav._Root)
                {
                    return false;
                }

                // The document root holds every node below it, so any non-root node of the same
                // graph is a descendant.
                if (NodeType == XPathNodeType.Root && _OtherNav.NodeType != XPathNodeType.Root)
                {
                    return true;
                }

                // Only elements have descendants. Attribute and text positions end here with
                // false, and so does a document root compared with another document root.
                if (this.NodeType != XPathNodeType.Element)
                {
                    return false;
                }

                // Climbs from the other node until its depth is no longer greater than this
                // node's. For example, with this node at depth 1 and the other at depth 3, two
                // Parent steps reach depth 1, and the other is a descendant only when that
                // ancestor is at this position.
                SecsXPathNavigatorObjectWrapperBase _Iterator = _OtherNav._Wrapper;
                while (_Iterator != null && _Iterator.Depth > _Wrapper.Depth)
                {
                    _Iterator = _Iterator.Parent;
                }

                if (_Iterator != null && _Wrapper.IsSamePosition(_Iterator))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The constructor call builds a fresh root wrapper, which is then replaced by clones of
        /// this navigator's wrappers. Wrapper Clone also clones the parent chain, so the copy can
        /// move without disturbing this navigator.
        /// </summary>
        public override System.Xml.XPath.XPathNavigator Clone()
        {
            CustomXPathNavigator _Clone = new CustomXPathNavigator(_Root, _RootName);
            _Clone._Wrapper = _Wrapper.Clone();
            _Clone._RootWrapper = _RootWrapper.Clone();

            _Clone._Root = _Root;
            _Clone._RootName = _RootName;
            _Clone._IsOnRoot = _IsOnRoot;

            return _Clone;
        }

        /// <summary>
        /// Takes over the other navigator's position by cloning its wrappers, so later moves on
        /// either one stay independent. Another navigator type gives false and leaves the position
        /// unchanged.
        /// </summary>
        public override bool MoveTo(System.Xml.XPath.XPathNavigator other)
        {
            if (other is CustomXPathNavigator)
            {
                CustomXPathNavigator _OtherNav = (CustomXPathNavigator)other;

                _Wrapper = _OtherNav._Wrapper.Clone();
                _RootWrapper = _OtherNav._RootWrapper.Clone();

                _Root = _OtherNav._Root;
                _RootName = _OtherNav._RootName;
                _IsOnRoot = _OtherNav._IsOnRoot;

                return true;
            }

            return false;
        }

        /// <summary>
        /// The current wrapper is reset before it is left, so it drops any attribute or text flag.
        /// _IsOnRoot must be set after MoveNavigator, because MoveNavigator clears it.
        /// </summary>
        public override void MoveToRoot()
        {
            if (NodeType != XPathNodeType.Root)
            {
                _Wrapper.Reset();
                MoveNavigator(_RootWrapper);
                _IsOnRoot = true;
            }
        }

        public override bool MoveToParent()
        {
            if (NodeType == XPathNodeType.Root)
            {
                return false;
            }

            // A parentless element is the top element, and its parent is the document root, so the
            // wrapper is kept and only the flag is set. An attribute or text position on that
            // element fails the Element check and asks the wrapper instead.
            if (_Wrapper.Parent == null && NodeType == XPathNodeType.Element)
            {
                _Wrapper.Reset();
                _IsOnRoot = true;

                return true;
            }

            return MoveNavigator(_Wrapper.MoveToParent());
        }

        public override bool MoveToFirstChild()
        {
            // From the document root the only child is the top element, already held in _Wrapper.
            // Clearing the flag and resetting the wrapper to its element node is enough, so this
            // move always succeeds.
            if (NodeType == XPathNodeType.Root)
            {
                _IsOnRoot = false;
                _Wrapper.Reset();
                return true;
            }

            return MoveNavigator(_Wrapper.MoveToFirstChild());
        }

        public override bool MoveToNext()
        {
            // The document root has no siblings. The other moves below that return false on the
            // root follow the same rule.
            if (NodeType == XPathNodeType.Root)
            {
                return false;
            }

            return MoveNavigator(_Wrapper.MoveToNext());
        }

        public override bool MoveToPrevious()
        {
            if (NodeType == XPathNodeType.Root)
            {
                return false;
            }

            return MoveNavigator(_Wrapper.MoveToPrevious());
        }

        public override bool MoveToId(string id)
        {
            if (NodeType == XPathNodeType.Root)
            {
                return false;
            }

            return MoveNavigator(_Wrapper.MoveToId(id));
        }

        public override bool MoveToFirstNamespace(XPathNamespaceScope namespaceScope)
        {
            if (NodeType == XPathNodeType.Root)
            {
                return false;
            }

            return MoveNavigator(_Wrapper.MoveToFirstNamespace(namespaceScope));
        }

        public override bool MoveToNextNamespace(XPathNamespaceScope namespaceScope)
        {
            if (NodeType == XPathNodeType.Root)
            {
                return false;
            }

            return MoveNavigator(_Wrapper.MoveToNextNamespace(namespaceScope));
        }

        public override bool MoveToNamespace(string name)
        {
            if (NodeType == XPathNodeType.Root)
            {
                return false;
            }

            return MoveNavigator(_Wrapper.MoveToNamespace(name));
        }

        /// <summary>
        /// Namespace lookups are answered only on elements, and every other position gives an empty
        /// string.
        /// </summary>
        public override string GetNamespace(string localName)
        {
            if (NodeType == XPathNodeType.Element)
            {
                return _Wrapper.GetNamespace(localName);
            }

            return string.Empty;
        }

        public override bool MoveToFirstAttribute()
        {
            if (NodeType == XPathNodeType.Root)
            {
                return false;
            }

            return MoveNavigator(_Wrapper.MoveToFirstAttribute());
        }

        public override bool MoveToNextAttribute()
        {
            if (NodeType == XPathNodeType.Root)
            {
                return false;
            }

            return MoveNavigator(_Wrapper.MoveToNextAttribute());
        }

        public override bool MoveToAttribute(String localName, String namespaceURI)
        {
            // Attributes can only be entered from an element, which also rules out the document
            // root.
            if (NodeType != XPathNodeType.Element)
            {
                return false;
            }

            return MoveNavigator(_Wrapper.MoveToAttribute(localName, namespaceURI));
        }

        public override string GetAttribute(string localName, string namespaceURI)
        {
            // Attribute values are read only on elements, so attribute, text and root positions
            // give an empty string.
            if (NodeType == XPathNodeType.Element)
            {
                return _Wrapper.GetAttributeValue(localName, namespaceURI);
            }

            return string.Empty;
        }

        /// <summary>
        /// The document root has no value to change. Other positions hand the text to the wrapper,
        /// which converts it or throws.
        /// </summary>
        public override void SetValue(string value)
        {
            if (NodeType == XPathNodeType.Root)
            {
                throw new InvalidOperationException();
            }

            _Wrapper.SetValue(value);
        }

        #endregion
    }
}
