/* Shows an element when its bound value is true in ObjectToBoolConverter's sense; "inverse" hides it then. */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace FennoLin.Converters
{
    public class ObjectToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var visible = ObjectToBoolConverter.IsTrue(value);
            if (string.Equals(parameter as string, "inverse", StringComparison.OrdinalIgnoreCase))
                visible = !visible;
            return visible ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is Visibility v && v == Visibility.Visible;
        }
    }
}
