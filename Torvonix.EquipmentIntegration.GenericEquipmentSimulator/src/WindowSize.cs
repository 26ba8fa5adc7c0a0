using System;

namespace Torvonix.EquipmentIntegration.GenericEquipmentSimulator
{
    /// <summary>
    /// Container class containing: Width, Height, Top, Left which are needed for saved window positions
    /// </summary>
    public class WindowSize
    {
        /// <summary>The width of the window. Read and write property of type Double.</summary>
        public double Width { get; set; }
        /// <summary>The height of the window. Read and write property of type Double.</summary>
        public double Height { get; set; }
        /// <summary>The top position of the window. Read and write property of type Double.</summary>
        public double Top { get; set; }
        /// <summary>The left position of the window. Read and write property of type Double.</summary>
        public double Left { get; set; }


        /// <summary>
        /// Constructor which builds a window size object.
        /// </summary>
        /// <param name="width">The width of the window.</param>
        /// <param name="height">The height of the window.</param>
        /// <param name="top">The position relative to the top of the screen.</param>
        /// <param name="left">The position relative to the left of the screen.</param>
        public WindowSize(double width, double height, double top, double left)
        {
            Width = width;
            Height = height;
            Top = top;
            Left = left;
        }


        /// <summary>
        /// Constructor which builds a window size object from string values. 
        /// The string values will be parsed.
        /// If one of the values is empty string then it will be replaced with zero. 
        /// </summary>
        /// <param name="width">The width of the window.</param>
        /// <param name="height">The height of the window.</param>
        /// <param name="top">The position relative to the top of the screen.</param>
        /// <param name="left">The position relative to the left of the screen.</param>
        public WindowSize(string width, string height, string top, string left)
        {
            // Null, empty or whitespace input becomes 0. Anything else goes through double.Parse
            // with the current culture, so the decimal separator follows the machine's settings.
            // Unparsable text throws FormatException.
            Width = double.Parse(string.IsNullOrWhiteSpace(width) ? "0" : width);
            Height = double.Parse(string.IsNullOrWhiteSpace(height) ? "0" : height);
            Top = double.Parse(string.IsNullOrWhiteSpace(top) ? "0" : top);
            Left = double.Parse(string.IsNullOrWhiteSpace(left) ? "0" : left);
        }

        /// <summary>Returns a string representation of the WindowSize object.</summary>
        /// <returns>Returns a string representation of the WindowSize object.</returns>
        public override string ToString()
        {
            // Numbers are formatted with the current culture. The result is display text and is
            // not in a form the string constructor accepts.
            return String.Format("Width: {0} Height: {1} Top: {2} Left: {3}", Width, Height, Top, Left);
        }
    }
}
