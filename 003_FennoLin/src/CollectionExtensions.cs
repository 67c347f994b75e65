/* Adding many items to an observable collection at once, and sorting one in place (each item moved to its place, so bound lists follow). */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace FennoLin
{
    public static class CollectionExtensions
    {
        public static void AddRange<T>(this ObservableCollection<T> collection, IEnumerable<T> items)
        {
            if (items == null)
                return;
            foreach (var item in items.ToList())
                collection.Add(item);
        }

        public static void Sort<T, TKey>(this ObservableCollection<T> collection, Func<T, TKey> keySelector)
        {
            var sorted = collection.OrderBy(keySelector).ToList();
            for (int i = 0; i < sorted.Count; i++)
            {
                int current = collection.IndexOf(sorted[i]);
                if (current != i)
                    collection.Move(current, i);
            }
        }
    }
}
