/*
 * Turns any bound value into a truth: null, false, zero, an empty string or an empty collection are
 * false, anything else true. The parameter "inverse" turns the answer round.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Windows.Data;

namespace FennoLin.Converters
{
    public class ObjectToBoolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var result = IsTrue(value);
            if (string.Equals(parameter as string, "inverse", StringComparison.OrdinalIgnoreCase))
                result = !result;
            return result;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        internal static bool IsTrue(object value)
        {
            switch (value)
            {
                case null: return false;
                case bool b: return b;
                case string s: return s.Length > 0;
                case ICollection c: return c.Count > 0;
                case IConvertible n when n.GetTypeCode() >= TypeCode.SByte && n.GetTypeCode() <= TypeCode.Decimal:
                    return System.Convert.ToDecimal(n, CultureInfo.InvariantCulture) != 0;
                default: return true;
            }
        }
    }
}
