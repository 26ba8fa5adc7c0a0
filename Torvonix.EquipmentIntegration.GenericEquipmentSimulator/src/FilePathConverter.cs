using System;
using System.IO;
using System.Windows.Data;
using System.Windows.Media.Imaging;

namespace Torvonix.EquipmentIntegration.GenericEquipmentSimulator
{
	/// <summary>
	/// To convert a file path from binding expression in XAML
	/// </summary>
	public class FilePathConverter : IValueConverter
	{
        /// <summary>
        /// Converts a value.
        /// </summary>
        /// <param name="value">The value produced by the binding source.</param>
        /// <param name="targetType">The type of the binding target property.</param>
        /// <param name="parameter">The converter parameter to use.</param>
        /// <param name="culture">The culture to use in the converter.</param>
        /// <returns>
        /// A converted value. If the method returns null, the valid null value is used.
        /// </returns>
		public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			// A non-string value makes this cast throw outside the try, so only string or null
			// values reach the fallbacks below.
			string path = (string)value;
			try
            {

                // Get full path
                path = Path.GetFullPath(path);

                // Check for the type of the return type
                if (targetType == typeof(string))
                {
                    // If target type is a string we'll return just the file path
                    return path;
                }
                else if (targetType == typeof(BitmapImage) || typeof(BitmapImage).IsSubclassOf(targetType) || targetType.IsSubclassOf(typeof(BitmapImage)))
                {
                    // If the target type is bitmap

                    // Create the BitmapImage from the file path and return it
                    return new BitmapImage(new Uri(path));
                }
                else
                {
                    // If we get any other imaging format return the value
                    return value;
                }
			}
			catch (Exception )
            {
                // On exception, any error while getting the file path or instantiating the image, return a default image
                if (targetType == typeof(BitmapImage) || typeof(BitmapImage).IsSubclassOf(targetType) || targetType.IsSubclassOf(typeof(BitmapImage)))
                {
                    // An empty bitmap is returned instead of null so that an image target still
                    // gets a value of the requested type when the file cannot be loaded.
                    return new BitmapImage();
                }
                else if (targetType == typeof(string))
                {
                    return "";
                }
                // Any other target type gets null on failure, which falls back to the binding's
                // own null handling.
                return null;
			}
		}

		/// <summary>
		/// Converts a value.
		/// </summary>
		/// <param name="value">The value that is produced by the binding target.</param>
		/// <param name="targetType">The type to convert to.</param>
		/// <param name="parameter">The converter parameter to use.</param>
		/// <param name="culture">The culture to use in the converter.</param>
		/// <returns>
		/// A converted value. If the method returns null, the valid null value is used.
		/// </returns>
		/// <exception cref="System.NotSupportedException"></exception>
		public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			// The conversion is one-way; two-way bindings through this converter will fail.
			throw new NotSupportedException();
		}
	}
}
