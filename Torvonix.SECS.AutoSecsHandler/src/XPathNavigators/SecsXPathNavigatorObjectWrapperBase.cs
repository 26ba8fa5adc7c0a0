using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.XPath;
using System.Xml;
using System.Reflection;

namespace Torvonix.SECS.AutoSecsHandler.XPathNavigators
{
    /// <summary>
    /// Base class for XPathNavigator objects that can be used to navigate any C# object
    /// </summary>
    public abstract class SecsXPathNavigatorObjectWrapperBase
    {
        object _UnderlyingObject = null;

        #region Name and Type functions
        /// <summary>
        /// Name of what property points to object. Blank string if root
        /// </summary>
        public abstract string Name { get; }

        /// <summary>
        /// Value - if object is built in, (ToString) or empty string
        /// </summary>
        public abstract string Value { get; }

        /// <summary>
        /// Returns what XPath type this object maps to
        /// </summary>
        public abstract XPathNodeType NodeType { get; }

        /// <summary>
        /// Whether there are child objects
        /// </summary>
        public abstract bool HasChildren { get; }

        /// <summary>
        /// Whether any of the childs are attributes
        /// </summary>
        public abstract bool HasAttributes { get; }

        /// <summary>
        /// See if points to the same object
        /// </summary>
        /// <param name="other"></param>
        /// <returns></returns>
        public abstract bool IsSamePosition(SecsXPathNavigatorObjectWrapperBase other);

        /// <summary>
        /// Loose copy of this object
        /// </summary>
        /// <returns></returns>
        public abstract SecsXPathNavigatorObjectWrapperBase Clone();
        #endregion

        #region Navigation functions
        /// <summary>
        /// Create a wrapper for the parent object, or return null if root
        /// </summary>
        public SecsXPathNavigatorObjectWrapperBase Parent { get; private set; }

        /// <summary>
        /// Get the top wrapper from the current position
        /// </summary>
        public SecsXPathNavigatorObjectWrapperBase Root
        {
            get
            {
                if (Parent == null) return this;
                return Parent.Root;
            }
        }


        /// <summary>
        /// Get the index of the node - i.e. used with Child
        /// </summary>
        public int Index { get; private set; }

        /// <summary>
        /// Depth of the object
        /// </summary>
        public int Depth { get; private set; }

        public string NodeName { get; private set; }

        public virtual bool HasText
        {
            get { return false; }
        }

        /// <summary>
        /// Move to the text of the object
        /// </summary>
        /// <returns></returns>
        public abstract bool MoveToText();

        /// <summary>
        /// Move to the child based on the index (case sensitive)
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        public abstract SecsXPathNavigatorObjectWrapperBase MoveToChild(int index);

        /// <summary>
        /// Move to the first attribute of a wrapper
        /// </summary>
        /// <returns></returns>
        public abstract SecsXPathNavigatorObjectWrapperBase MoveToFirstAttribute();

        /// <summary>
        /// Move to the next attribute in a wrapper
        /// </summary>
        /// <returns></returns>
        public abstract SecsXPathNavigatorObjectWrapperBase MoveToNextAttribute();

        /// <summary>
        /// Move to the attribute with the given local name and namespace
        /// </summary>
        /// <param name="localName"></param>
        /// <param name="namespaceURI"></param>
        /// <returns></returns>
        public abstract SecsXPathNavigatorObjectWrapperBase MoveToAttribute(string localName, string namespaceURI);

        /// <summary>
        /// Set the value of the current node
        /// </summary>
        /// <param name="newValue"></param>
        public abstract void SetValue(string newValue);

        /// <summary>
        /// Get the value of the attribute with the given local name and namespace
        /// </summary>
        /// <param name="localName"></param>
        /// <param name="namespaceURI"></param>
        /// <returns></returns>
        public abstract string GetAttributeValue(string localName, string namespaceURI);
        #endregion

        #region Other function

        /// <summary>
        /// Return the underlying object being wrapped, used to call underlying objects functions
        /// </summary>
        public virtual object UnderlyingObject
        {
            get { return _UnderlyingObject; }
            protected set { _UnderlyingObject = value; }
        }

        /// <summary>
        /// Gets the location of the doc - currently returns empty
        /// </summary>
        public virtual string BaseURI
        {
            get { return ""; }
        }

        /// <summary>
        /// Indicates if the node has any children
        /// </summary>
        public virtual bool IsEmptyElement
        {
            get { return !HasChildren; }
        }

        /// <summary>
        /// Returns the local name of the object - returns Name
        /// </summary>
        public virtual string LocalName
        {
            get { return Name; }
        }

        /// <summary>
        /// Namespace URI of the object - currently returns empty
        /// </summary>
        public virtual string NamespaceURI
        {
            get { return ""; }
        }

        /// <summary>
        /// Object that handles case-insensitivity - Returns null (not sure if needed)
        /// </summary>
        public virtual XmlNameTable NameTable
        {
            get { return null; }
        }

        /// <summary>
        /// Returns the prefix of the object type - currently returns empty
        /// </summary>
        public virtual string Prefix
        {
            get { return ""; }
        }
        #endregion

        protected SecsXPathNavigatorObjectWrapperBase(object underlyingObject, string nodeName, SecsXPathNavigatorObjectWrapperBase parent, int index)
        {
            Parent = parent;
            Index = index;
            NodeName = nodeName;
            _UnderlyingObject = underlyingObject;


            // Depth counts steps from the root, so the root is 0 and each child is its parent's
            // depth plus 1; IsSameGraphPosition relies on this to reject mismatched depths early.
            if (Parent == null)
                Depth = 0;
            else
                Depth = Parent.Depth + 1;
        }

        /// <summary>
        /// Check recursively if the object (and parent) is the same as the object from other navigator
        /// </summary>
        /// <param name="other"></param>
        /// <returns></returns>
        protected bool IsSameGraphPosition(SecsXPathNavigatorObjectWrapperBase other)
        {
            // if depths don't match, then the position is different
            if (this.Depth != other.Depth)
                return false;

            // Positions are compared by walking both parent chains and matching Index at each
            // level, not by comparing the wrapped objects. Two wrappers match only when every
            // ancestor has the same index and both chains reach the root together.
            SecsXPathNavigatorObjectWrapperBase w1 = this;
            SecsXPathNavigatorObjectWrapperBase w2 = other;

            // loop through the parent's to see if a positions match
            while (w1 != null && w2 != null)
            {
                // if position index is different, then the object is different
                if (w1.Index != w2.Index)
                    return false;

                // if only one of the parents is null, then the position is different
                if ((w1.Parent == null && w2.Parent != null) ||
                    (w1.Parent != null && w2.Parent == null))
                    return false;

                w1 = w1.Parent;
                w2 = w2.Parent;
            }

            // The loop ends only when both chains run out at the same time, because a one-sided
            // null parent returns false earlier and the depths are already known to be equal.
            return true;
        }

        protected SecsXPathNavigatorObjectWrapperBase MoveToParentWrapper()
        {
            // Moving up resets the parent and this wrapper so that a later move back down re-reads
            // the underlying structure. At the root nothing is reset and null is returned.
            if (this.Parent != null)
            {
                this.Parent.Reset();
                this.Reset();
            }

            return this.Parent;
        }

        #region wrapper creation
        static Dictionary<Type, Type> _RegisteredWrappers = new Dictionary<Type, Type>();
        static bool _SearchedAssemblies = false;

        private static void SearchAssemblies()
        {
            // The flag is checked again inside the lock so that only one thread hooks AssemblyLoad
            // and scans the assemblies. Hooking more than once would register the handler
            // repeatedly.
            lock (_RegisteredWrappers)
            {
                if (_SearchedAssemblies)
                    return;

                // register a function so when new assemblies get loaded, they get scanned for XPathWrapperAttributes
                AppDomain.CurrentDomain.AssemblyLoad += CurrentDomain_AssemblyLoad;

                // initial check for all registered wrappers
                foreach (Assembly assy in AppDomain.CurrentDomain.GetAssemblies())
                    RegisterAssemblyWrappers(assy);

                _SearchedAssemblies = true;
            }
        }

        private static void RegisterAssemblyWrappers(Assembly assy)
        {
            lock (_RegisteredWrappers)
            {
                // GetTypes throws ReflectionTypeLoadException when an assembly has types that
                // cannot load; the types that did load are scanned all the same.
                Type[] types;
                try
                {
                    types = assy.GetTypes();
                }
                catch (ReflectionTypeLoadException e)
                {
                    types = e.Types.Where(t => t != null).ToArray();
                }
                foreach (Type t in types)
                {
                    object[] attributes = t.GetCustomAttributes(typeof(XPathWrapperAttribute), true);
                    // Each attribute maps its SourceType to its WrapperType. When two attributes
                    // name the same source type, whichever is registered last wins.
                    foreach (XPathWrapperAttribute a in attributes.Cast<XPathWrapperAttribute>())
                        RegisterWrapperType(a.SourceType, a.WrapperType);
                }
            }
        }

        static void CurrentDomain_AssemblyLoad(object sender, AssemblyLoadEventArgs args)
        {
            lock (_RegisteredWrappers)
                RegisterAssemblyWrappers(args.LoadedAssembly);
        }

        /// <summary>
        /// Allows you to move to a different object - sample for PInvoke object wrapper that needs to get all child list to get a specific child object
        /// </summary>
        /// <param name="newWrapper"></param>
        /// <returns></returns>
        protected virtual SecsXPathNavigatorObjectWrapperBase MoveToWrapper(SecsXPathNavigatorObjectWrapperBase newWrapper)
        {
            // when moving between wrappers, have no assumption what the underlying data is, just force a reset
            if (newWrapper != null && newWrapper != this)
                this.Reset();
            return newWrapper;
        }

        /// <summary>
        /// Called when the same wrapped object is being (re)used - this is when the underlying object(s)'s structures may have changed
        /// </summary>
        public virtual void Reset()
        { }

        /// <summary>
        /// Allows easy overriding with more specific return type
        /// </summary>
        /// <returns></returns>
        public virtual SecsXPathNavigatorObjectWrapperBase MoveToParent()
        {
            // Attribute and text positions live inside the same wrapper as their element. Moving
            // to the parent therefore only resets the cursor and stays on this wrapper, without
            // climbing to Parent.
            if (NodeType == XPathNodeType.Attribute || NodeType == XPathNodeType.Text)
            {
                this.Reset();
                return this;
            }
            return MoveToParentWrapper();
        }

        /// <summary>
        /// Moves to the first child based on index, generally Child[0], but may override to possibly change it if Child[0] is not appropriate. Allows easy overriding with more specific return type
        /// </summary>
        /// <returns></returns>
        public virtual SecsXPathNavigatorObjectWrapperBase MoveToFirstChild()
        {
            // A wrapper that has text exposes the text as its only child, and its element children
            // are never reached through this path. A failed move to the text gives null rather
            // than falling back to child 0.
            if (HasText)
            {
                if (this.MoveToText())
                    return this;

                return null;
            }
            else
                return MoveToChild(0);
        }

        /// <summary>
        /// Moves to the next node, if there is one. Otherwise returns null. Allows easy overriding with more specific return type
        /// </summary>
        /// <returns></returns>
        public virtual SecsXPathNavigatorObjectWrapperBase MoveToNext()
        {
            // only allow if there is a parent, and self is element
            if (this.Parent != null && this.NodeType == XPathNodeType.Element)
                return MoveToWrapper(this.Parent.MoveToChild(Index + 1));

            return null;
        }

        /// <summary>
        /// Moves to the previous node, if there is one. Otherwise returns null. Allows easy overriding with more specific return type
        /// </summary>
        /// <returns></returns>
        public virtual SecsXPathNavigatorObjectWrapperBase MoveToPrevious()
        {
            // only allow if there is a parent, and self is element
            if (this.Parent != null && this.NodeType == XPathNodeType.Element)
                return MoveToWrapper(this.Parent.MoveToChild(Index - 1));

            return null;
        }

        /// <summary>
        /// Gets an element with unique id, id. returns null by default
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public virtual SecsXPathNavigatorObjectWrapperBase MoveToId(string id)
        {
            return null;
        }

        /// <summary>
        /// Moves to the first namespace of in namespaceScope returns null by default
        /// </summary>
        /// <param name="namespaceScope"></param>
        /// <returns></returns>
        public virtual SecsXPathNavigatorObjectWrapperBase MoveToFirstNamespace(XPathNamespaceScope namespaceScope)
        {
            return null;
        }

        /// <summary>
        /// Moves to the next namespace in namespaceScope returns null by default
        /// </summary>
        /// <param name="namespaceScope"></param>
        /// <returns></returns>
        public virtual SecsXPathNavigatorObjectWrapperBase MoveToNextNamespace(XPathNamespaceScope namespaceScope)
        {
            return null;
        }

        /// <summary>
        /// Moves to the first namespace in name, returns null by default
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public virtual SecsXPathNavigatorObjectWrapperBase MoveToNamespace(string name)
        {
            return null;
        }

        /// <summary>
        /// Returns empty string by default
        /// </summary>
        /// <param name="localName"></param>
        /// <returns></returns>
        public virtual string GetNamespace(string localName)
        {
            return "";
        }

        /// <summary>
        /// Create a wrapper class to use the XPath navigation.
        /// </summary>
        /// <param name="underlyingObject">Object to wrap</param>
        /// <param name="nodeName">Name of node - mostly used for debugging</param>
        /// <param name="parent">Create a wrapper based on the specified object it matches. Throws an ArgumentException if one can't be found.</param>
        /// <param name="index">The index location of the object if it is part of a collection. Used in the Parent.MoveToChild to see if parent's underlying object is the same as Parent.Child[index]</param>
        /// <returns></returns>
        public static SecsXPathNavigatorObjectWrapperBase CreateWrapper(object underlyingObject, string nodeName, SecsXPathNavigatorObjectWrapperBase parent, int index)
        {
            // sanity check params
            if (underlyingObject == null)
                throw new ArgumentNullException();

            // have to find the wrapper class with the XPathWrapper attribute that matches
            if (!_SearchedAssemblies)
                lock (_RegisteredWrappers)
                    SearchAssemblies();

            // The lookups take the lock too, since an assembly load on another thread may be
            // registering wrappers meanwhile.
            lock (_RegisteredWrappers)
            {
                // we might not have any - two cases, there is a type mapped to that type (or a base type of it), otherwise throw exception
                if (_RegisteredWrappers.ContainsKey(underlyingObject.GetType()))
                    return (SecsXPathNavigatorObjectWrapperBase)Activator.CreateInstance(_RegisteredWrappers[underlyingObject.GetType()], underlyingObject, nodeName, parent, index);

                // if the underlying type is an enumeration, and there is an entry for enumerations, use that
                if (underlyingObject.GetType().IsEnum)
                {
                    if (_RegisteredWrappers.ContainsKey(typeof(Enum)))
                        return (SecsXPathNavigatorObjectWrapperBase)Activator.CreateInstance(_RegisteredWrappers[typeof(Enum)], underlyingObject, nodeName, parent, index);
                }
                if (underlyingObject.GetType().IsArray)
                {
                    if (_RegisteredWrappers.ContainsKey(typeof(Array)))
                        return (SecsXPathNavigatorObjectWrapperBase)Activator.CreateInstance(_RegisteredWrappers[typeof(Array)], underlyingObject, nodeName, parent, index);
                }
            }
            // The exception is thrown when no exact, Enum or Array entry exists. Callers get an
            // ArgumentException instead of a null wrapper.
            throw new ArgumentException("XPathNavigatorWrapper not defined for type " + underlyingObject.GetType().FullName);
        }

        public static void RegisterWrapperType(Type objectType, Type wrapperType)
        {
            lock (_RegisteredWrappers)
            {
                // Only subclasses of this base can be registered, because CreateWrapper casts the
                // created instance to it. The base type itself is rejected, since IsSubclassOf is
                // false for the same type.
                if (!wrapperType.IsSubclassOf(typeof(SecsXPathNavigatorObjectWrapperBase)))
                    throw new ArgumentException();

                _RegisteredWrappers[objectType] = wrapperType;
            }
        }
        #endregion
    }
}
