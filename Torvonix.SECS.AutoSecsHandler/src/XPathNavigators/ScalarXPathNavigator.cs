/*
 * Presents one scalar value (a string, number, bool or enum) as an XML element whose text is the
 * value's ToString form and whose only attribute, "type", names the value's runtime type. Its own
 * moves create no new wrappers. _IsOnAttribute and _IsOnValue switch this object between element,
 * attribute and text nodes, the attribute moves return this, and Reset clears both flags. SetValue
 * converts written text back to the value's current type, except that a null value simply becomes
 * the written string.
 */
using System;
using System.Linq;
using System.Xml.XPath;

namespace Torvonix.SECS.AutoSecsHandler.XPathNavigators
{
    /// <summary>
    /// Each attribute pairs one type with this class, and enums are listed through System.Enum.
    /// </summary>
    [XPathWrapper(typeof(string), typeof(ScalarXPathNavigator))]
    [XPathWrapper(typeof(short), typeof(ScalarXPathNavigator))]
    [XPathWrapper(typeof(int), typeof(ScalarXPathNavigator))]
    [XPathWrapper(typeof(long), typeof(ScalarXPathNavigator))]
    [XPathWrapper(typeof(ushort), typeof(ScalarXPathNavigator))]
    [XPathWrapper(typeof(uint), typeof(ScalarXPathNavigator))]
    [XPathWrapper(typeof(ulong), typeof(ScalarXPathNavigator))]
    [XPathWrapper(typeof(decimal), typeof(ScalarXPathNavigator))]
    [XPathWrapper(typeof(double), typeof(ScalarXPathNavigator))]
    [XPathWrapper(typeof(float), typeof(ScalarXPathNavigator))]
    [XPathWrapper(typeof(byte), typeof(ScalarXPathNavigator))]
    [XPathWrapper(typeof(sbyte), typeof(ScalarXPathNavigator))]
    [XPathWrapper(typeof(bool), typeof(ScalarXPathNavigator))]
    [XPathWrapper(typeof(Enum), typeof(ScalarXPathNavigator))]
    public class ScalarXPathNavigator : SecsXPathNavigatorObjectWrapperBase
    {
        #region Properties

        /// <summary>
        /// Set while on the "type" attribute. NodeType checks it before _IsOnValue.
        /// </summary>
        private bool _IsOnAttribute = false;
        /// <summary>
        /// Set while on the text node entered through MoveToText.
        /// </summary>
        private bool _IsOnValue = false;

        public override bool HasText
        {
            // A null value gives an element with no text. The result stays true on the text node
            // itself, which is why MoveToText also tests _IsOnValue.
            get { return !_IsOnAttribute && UnderlyingObject != null; }
        }

        public override XPathNodeType NodeType
        {
            get { return _IsOnAttribute ? XPathNodeType.Attribute : (_IsOnValue ? XPathNodeType.Text : XPathNodeType.Element); }
        }

        public override bool HasChildren
        {
            get { return HasText; }
        }

        public override bool HasAttributes
        {
            get { return !_IsOnValue && !_IsOnAttribute; }
        }

        public override string Value
        {
            get
            {
                // On an element this gives the value's ToString form, for example "42" for an int
                // 42, or "" when the value is null. On the attribute it gives the type name, for
                // example "Int32".
                switch (NodeType)
                {
                    case XPathNodeType.Element:
                        if (HasText)
                        {
                            return UnderlyingObject.ToString();
                        }
                        break;
                    case XPathNodeType.Text:
                        // Text is only entered through MoveToText, which requires a non-null
                        // value.
                        return UnderlyingObject.ToString();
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
                // Text nodes have no name, so they fall through to the empty string.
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
        #region Constructor

        public ScalarXPathNavigator(object underlyingObject, string nodeName, SecsXPathNavigatorObjectWrapperBase parent, int index)
            : base(underlyingObject, nodeName, parent, index)
        { }

        #endregion
        #region Methods

        /// <summary>
        /// Only "type" without a namespace is known. It returns the runtime type name, for example
        /// "Boolean" for true or an enum's own type name, and an empty string for a null value. Any
        /// other name also gives an empty string.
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
        /// Returns the wrapper to its element node. The flags are cleared before the base reset
        /// runs.
        /// </summary>
        public override void Reset()
        {
            _IsOnAttribute = false;
            _IsOnValue = false;

            base.Reset();
        }

        /// <summary>
        /// Parents are compared by position and the index by value, so a wrapper and its clone,
        /// whose parent chain is cloned too, match. The base graph check runs last.
        /// </summary>
        public override bool IsSamePosition(SecsXPathNavigatorObjectWrapperBase other)
        {
            if (other is ScalarXPathNavigator)
            {
                ScalarXPathNavigator _OtherNav = (ScalarXPathNavigator)other;
                // A wrapper compared with itself matches at once, without walking the parents.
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
                else if (this._IsOnValue != _OtherNav._IsOnValue)
                {
                    return false;
                }
                else if (this.UnderlyingObject != _OtherNav.UnderlyingObject)
                {
                    return false;
                }

                return IsSameGraphPosition(_OtherNav);
            }

            return false;
        }

        /// <summary>
        /// Enters the text node once. From the attribute, from a null value or from the text itself
        /// it returns false.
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

        /// <summary>
        /// A scalar has no child elements. Its only child is text, which MoveToText handles.
        /// </summary>
        public override SecsXPathNavigatorObjectWrapperBase MoveToChild(int index)
        {
            return null;
        }

        /// <summary>
        /// The parent chain is cloned up to the top, so the clone shares no ancestor wrapper with
        /// this one. The flags are copied, so the clone stands on the same element, text or
        /// attribute.
        /// </summary>
        public override SecsXPathNavigatorObjectWrapperBase Clone()
        {
            SecsXPathNavigatorObjectWrapperBase _NewParent = null;
            if (this.Parent != null)
            {
                _NewParent = this.Parent.Clone();
            }

            ScalarXPathNavigator _Clone = new ScalarXPathNavigator(UnderlyingObject, NodeName, _NewParent, Index);
            _Clone._IsOnAttribute = this._IsOnAttribute;
            _Clone._IsOnValue = this._IsOnValue;

            return _Clone;
        }

        /// <summary>
        /// Enters the single "type" attribute by flagging this wrapper and returning it. From text
        /// or attribute it returns null.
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
            // Only "type" with a null or empty namespace is found, and only from the element.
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

        /// <summary>
        /// Writes go through the element or text positions, and the attribute is read-only and
        /// throws. A null value takes the text as a string, so a null value written with "abc" then
        /// holds the string "abc".
        /// </summary>
        public override void SetValue(string newValue)
        {
            if (NodeType == XPathNodeType.Element || NodeType == XPathNodeType.Text)
            {
                if (UnderlyingObject == null)
                {
                    UnderlyingObject = newValue;
                }
                else if (UnderlyingObject is IConvertible)
                {
                    // Converts to the current runtime type, for example "12" on an int stays an
                    // int 12, and an enum takes a member name. Text that does not parse lets the
                    // exception propagate, and the old value is kept. A value that is not
                    // IConvertible is left unchanged without any error.
                    UnderlyingObject = UnderlyingObject is Enum ? Enum.Parse(UnderlyingObject.GetType(), newValue) : Convert.ChangeType(newValue, UnderlyingObject.GetType());
                }

                return;
            }
            else if (NodeType == XPathNodeType.Attribute)
            {
                throw new InvalidOperationException();
            }

            throw new InvalidOperationException();
        }

        public override string GetAttributeValue(string localName, string namespaceURI)
        {
            // Attribute values are offered only from the element, and other positions return an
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
