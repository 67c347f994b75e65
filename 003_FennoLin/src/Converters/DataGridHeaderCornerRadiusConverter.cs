/*
 * Picks the corner rounding for each DataGrid column header so the header row reads as one rounded
 * strip. The first column gets a 5-unit top-left corner, the last column and the filler header get
 * a 5-unit top-right corner, and every other header stays square.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;

namespace FennoLin.Converters
{
    /// <summary>
    /// Corner radius converter for datagrid headers.
    /// </summary>
    public class DataGridHeaderCornerRadiusConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter,
            System.Globalization.CultureInfo culture)
        {
            var headers = values[1] as DataGridColumnHeadersPresenter;

            // The filler header fills the space after the last real column, so it closes the
            // top-right corner whatever its index is.
            if (values[2] as string == "PART_FillerColumnHeader")
            {
                return new CornerRadius(0, 5, 0, 0);
            }

            // values[0] is compared as a column index against the presenter's item count. For
            // example, with 4 columns, index 3 is the last and gets (0, 5, 0, 0). A first value
            // that is not an int gives all-zero corners.
            if (values[0] is int)
            {
                //////Left 
                if ((int)values[0] == 0)
                {
                    return new CornerRadius(5, 0, 0, 0);
                }
                else if ((int)values[0] == headers.Items.Count - 1)
                {
                    return new CornerRadius(0, 5, 0, 0);
                }
                else
                {
                    return new CornerRadius(0, 0, 0, 0);
                }
            }
            //Another case 
            return new CornerRadius();
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter,
            System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
