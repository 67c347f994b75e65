/*
 * Combines several bound values into one Visibility. Each value is turned into a bool by the
 * application-wide ObjectToBoolConverter and combined with AND, or with OR when the parameter is
 * "OR". The result goes through ObjectToVisibilityConverter.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Data;

namespace FennoLin.Converters
{
    public class MultivalueObjectToVisibilityConverter : IMultiValueConverter
    {
        /// <summary>
        /// Both converters are looked up in Application.Current.Resources once, when this type
        /// first initializes. They must be defined there by then, or these fields stay null and
        /// Convert throws.
        /// </summary>
        private static ObjectToBoolConverter ObjectToBoolConverter =
Application.Current.Resources["ObjectToBoolConverter"] as ObjectToBoolConverter;

        private static ObjectToVisibilityConverter ObjectToVisibilityConverter =
Application.Current.Resources["ObjectToVisibilityConverter"] as ObjectToVisibilityConverter;

        public object Convert(object[] values, Type targetType, object parameter,
            System.Globalization.CultureInfo culture)
        {
            if (values == null || values.Length == 0)
            {
                return Visibility.Collapsed;
            }

            // Aggregate folds left. With three values and "OR" it computes ((v1 || v2) || v3), and
            // after the first step the running bool is passed through ObjectToBoolConverter again
            // as a. With a single value, Aggregate returns it unconverted.
            var valueResult = values.Aggregate((a, b) =>
            {
                var aa = (bool)ObjectToBoolConverter.Convert(a, targetType, null, culture);
                var bb = (bool)ObjectToBoolConverter.Convert(b, targetType, null, culture);
                if ((string)parameter == "OR")
                {
                    return aa || bb;
                }

                return aa && bb;
            });

            // The parameter is passed on as well, so a value of "OR" also reaches
            // ObjectToVisibilityConverter.
            return ObjectToVisibilityConverter.Convert(valueResult, targetType, parameter, culture);
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter,
            System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
