using System;

namespace Torvonix.SECS.AutoSecsHandler
{
    public delegate void CollectionChangedEvent<T>(object sender, CollectionChangedEventArgs<T> e);

    public delegate void ObjectChangedEventHandler(object sender);

    public delegate void OnExceptionDelegate(Exception ex, bool allowMsgBox);

    public delegate void OnMessageLogDelegate(string message);

    public delegate void OnPropertyChangedDelegate(string property, object value);

    /// <summary>
    /// Context kept in a tree node's Tag: gives the object that the property grid shows.
    /// </summary>
    public interface IBrowsableTreeNodeContext : IDisposable
    {
        object GetObject();
    }
}
