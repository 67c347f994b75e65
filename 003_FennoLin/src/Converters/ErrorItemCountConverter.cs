/*
 * Builds the count text for a scan result row, choosing units by fix type. File results count
 * files or items, registry results count keys, and spyware results count spywares, with singular
 * and plural forms. Any other fix type throws.
 */
using System;
using System.Windows.Data;
using Services.Definitions;

namespace FennoLin.Converters
{
    internal class ErrorItemCountConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // values[1] must be a boxed ulong exactly, because unboxing a boxed int or long to
            // ulong throws InvalidCastException. values[2] may be null.
            var fixType = (FixTypes)values[0];
            var count = (ulong)values[1];
            var byteSize = (ulong?)values[2];

            switch (fixType)
            {
                case FixTypes.File:
                    return GetFileErrorItemCountDisplayText(byteSize, count);
                case FixTypes.Registry:
                    return GetRegistryErrorItemCountDisplayText(count);
                case FixTypes.Spyware:
                    return GetSpywareErrorItemCountDisplayText(count);
                default:
                    throw new ArgumentOutOfRangeException("fixType", "Unexepected fix type");
            }
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        private static string GetFileErrorItemCountDisplayText(ulong? byteSize, ulong count)
        {
            if ((byteSize != null) && (byteSize > 0))
            {
                // With a byte size known, count 1 gives "1 file" and count 1234 gives "1,234
                // files" under an English culture, because N0 groups digits by the current
                // culture.
                return count == 0 ? "1 item" : count <= 1 ? string.Format("{0} file", count) : string.Format("{0:N0} files", count);
            }
            else
            {
                // Without a size, or with size 0, only count 1 is singular. Count 0 gives "0
                // items".
                return count == 1 ? string.Format("{0} item", count) : string.Format("{0:N0} items", count);
            }
        }

        private static string GetRegistryErrorItemCountDisplayText(ulong count)
        {
            // For example, 1 gives "1 key" and 2500 gives "2,500 keys".
            return count == 1 ? string.Format("{0} key", count) : string.Format("{0:N0} keys", count);
        }

        private static string GetSpywareErrorItemCountDisplayText(ulong count)
        {
            return count == 1 ? string.Format("{0} spyware", count) : string.Format("{0:N0} spywares", count);
        }
    }
}
