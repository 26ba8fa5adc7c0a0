/*
 * WPF value converters that show a bool as "ON"/"OFF" text or as a lime/red brush, and turn that
 * text or brush back into a bool. Each direction handles only its own exact target type. Any other
 * IConvertible input goes through Convert.ChangeType to the requested type, and anything else
 * yields null.
 */
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace Torvonix.EquipmentIntegration.GenericEquipmentSimulator.Converters
{
  public  class BoolToRunningStateConverter : IValueConverter
    {
      public object Convert(object value, System.Type targetType, 
         object parameter, CultureInfo culture)
      {
          // The text form is used only when the binding target is string; a bool bound to another
          // type falls through to ChangeType.
          if (value is bool && targetType == typeof(System.String))
          {
              return (bool)value ? "ON" : "OFF";
          }
          else if (value is System.IConvertible)
          {
              return System.Convert.ChangeType(value, targetType, culture);
          }
          else
          {
              return null;
          }
      }

      public object ConvertBack(object value, System.Type targetType, 
         object parameter, CultureInfo culture)
      {
          if (value is string && targetType == typeof(System.Boolean))
          {
              // "ON", "TRUE" and "YES" match in any case, and "1" matches exactly; any other
              // string, such as "off" or "2", yields false rather than an error.
              return ((((value as string).ToUpper() == "ON") || ((value as string).ToUpper() == bool.TrueString.ToUpper()) || ((value as string).ToUpper() == "YES")) || (value as string) == "1");
          }
          else if (value is System.IConvertible)
          {
              return System.Convert.ChangeType(value, targetType, culture);
          }
          else
          {
              return null;
          }
      }
    }

  public class BoolToBackgroundConverter : IValueConverter
  {
      public object Convert(object value, System.Type targetType,
         object parameter, CultureInfo culture)
      {
          if (value is bool && targetType == typeof(System.Windows.Media.Brush))
          {
              // Each call creates a new brush, so two results never share an instance.
              return (bool)value ? new SolidColorBrush(Colors.Lime) : new SolidColorBrush(Colors.Red);
          }
          else if (value is System.IConvertible)
          {
              return System.Convert.ChangeType(value, targetType, culture);
          }
          else
          {
              return null;
          }
      }

      public object ConvertBack(object value, System.Type targetType,
         object parameter, CultureInfo culture)
      {
          // A SolidColorBrush is not IConvertible, so a brush converted to anything other than
          // bool reaches the final branch and yields null.
          if (value is SolidColorBrush && targetType == typeof(System.Boolean))
          {
              // Only exact Lime gives true; red or any other colour gives false.
              return (value as SolidColorBrush).Color == Colors.Lime;
          }
          else if (value is System.IConvertible)
          {
              return System.Convert.ChangeType(value, targetType, culture);
          }
          else
          {
              return null;
          }
      }
  }
}
