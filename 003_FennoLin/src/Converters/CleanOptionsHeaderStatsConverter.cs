/*
 * The stats of one group of scan results for its clean-options header: how many of the found items
 * are ticked for the clean, out of how many were found, tagged with the parameter (for example
 * "registry:12/40"). The value is the group's list; its entries are read through their Items
 * (result groups hold groups or found items) down to the found items.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Data;
using Services.Models;

namespace FennoLin.Converters
{
    internal class CleanOptionsHeaderStatsConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            var items = FoundItems(value as IEnumerable).ToList();
            return string.Format("{0}:{1}/{2}", parameter, items.Count(i => i.ShouldFix), items.Count);
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        private static IEnumerable<IErrorItem> FoundItems(IEnumerable list)
        {
            if (list == null) yield break;
            foreach (var entry in list)
            {
                var item = entry as IErrorItem;
                if (item != null) { yield return item; continue; }
                var children = entry?.GetType().GetProperty("Items")?.GetValue(entry) as IEnumerable;
                foreach (var child in FoundItems(children)) yield return child;
            }
        }
    }
}
