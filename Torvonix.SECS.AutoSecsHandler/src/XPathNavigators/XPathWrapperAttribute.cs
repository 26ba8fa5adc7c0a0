/*
 * An attribute that pairs a SourceType of objects to be wrapped with the WrapperType that wraps
 * them. AllowMultiple lets one class declare several pairs.
 */
using System;

namespace Torvonix.SECS.AutoSecsHandler.XPathNavigators
{
    [AttributeUsage(AttributeTargets.Class, Inherited = true, AllowMultiple = true)]
    public class XPathWrapperAttribute : Attribute
    {
        public Type SourceType { get; private set; }
        public Type WrapperType { get; private set; }

        public XPathWrapperAttribute(Type objectType, Type wrapperType)
        {
            SourceType = objectType;
            WrapperType = wrapperType;
        }
    }
}
