using System.ComponentModel;

namespace Torvonix.SECS.AutoSecsHandler.PropertyGrid
{
    /// <summary>
    /// How a handler parameter is entered by hand: free text, or one of its "Type Values".
    /// </summary>
    public enum PropertyTypeEnum
    {
        [Description("Text")]
        None,
        [Description("List of Values")]
        ValueList
    }
}
