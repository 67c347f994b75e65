/*
 * The record of one clean run: a line per thing removed or fixed (category key, name, count,
 * bytes, place) and per thing left as it was, with the reason. The summaries, the activity log
 * and "What was removed" read it; the run in progress is published as Current.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Services.Models;
using Services.Utils;

namespace Services
{
    public class CleanTally
    {
        static readonly string[] Browsers = { "Chrome", "Edge", "Firefox", "Opera", "Brave", "Vivaldi", "Internet Explorer", "Yandex", "Safari" };

        private readonly object _lock = new object();
        private readonly List<Line> _removed = new List<Line>();
        private readonly List<Skip> _skipped = new List<Skip>();

        public static CleanTally Current { get; set; }

        public List<Line> RemovedLines { get { lock (_lock) return _removed.ToList(); } }
        public List<Skip> SkippedLines { get { lock (_lock) return _skipped.ToList(); } }

        public bool Nothing { get { lock (_lock) return _removed.Count == 0; } }

        public void Removed(string key, string name, long count, long bytes = 0, string where = null)
        {
            lock (_lock) _removed.Add(new Line { Key = key, Name = name, Count = count, Bytes = bytes, Where = where });
        }

        public void Skipped(string key, string name, long count, CleanSkipReason reason, string note = null, string where = null)
        {
            lock (_lock) _skipped.Add(new Skip { Key = key, Name = name, Count = count, Reason = reason, Note = note, Where = where });
        }

        /// <summary>Items removed under the key.</summary>
        public long Count(string key)
        {
            lock (_lock) return _removed.Where(l => l.Key == key).Sum(l => l.Count);
        }

        /// <summary>Bytes removed under the key, or under every key when it is null.</summary>
        public long Bytes(string key = null)
        {
            lock (_lock) return _removed.Where(l => key == null || l.Key == key).Sum(l => l.Bytes);
        }

        /// <summary>The keys something was removed under, in the order they first appear.</summary>
        public List<string> Cats()
        {
            lock (_lock) return _removed.Select(l => l.Key).Distinct().ToList();
        }

        public List<string> Names(string key)
        {
            lock (_lock) return _removed.Where(l => l.Key == key).Select(l => l.Name).ToList();
        }

        /// <summary>An item found but not ticked: recorded as left off in settings.</summary>
        public void RecordNotSelected(string key, IErrorItem item)
        {
            Skipped(key, NameOf(item), 1, CleanSkipReason.OffInSettings, null, LocationOf(item));
        }

        /// <summary>The name a scan item is listed under: its issue, else its category.</summary>
        public static string NameOf(IErrorItem item)
        {
            return string.IsNullOrEmpty(item?.Issue) ? item?.Category : item.Issue;
        }

        /// <summary>Where a scan item is: the file or folder of a file item, the key of a registry item, else its description.</summary>
        public static string LocationOf(IErrorItem item)
        {
            var file = item as FileErrorItem;
            if (file != null) return string.IsNullOrEmpty(file.FileName) ? file.FolderName : file.FileName;
            var reg = item as RegistryErrorItem;
            if (reg != null) return reg.Key;
            return item?.Description;
        }

        /// <summary>The browser a scan category belongs to ("Google Chrome Cookies" gives "Chrome"); any other category comes back as it is.</summary>
        public static string BrowserOf(string category)
        {
            if (category == null) return null;
            return Browsers.FirstOrDefault(b => category.IndexOf(b, StringComparison.OrdinalIgnoreCase) >= 0) ?? category;
        }

        public class Line
        {
            public string Key { get; set; }
            public string Name { get; set; }
            public long Count { get; set; }
            public long Bytes { get; set; }
            public string Where { get; set; }
        }

        public class Skip
        {
            public string Key { get; set; }
            public string Name { get; set; }
            public long Count { get; set; }
            public CleanSkipReason Reason { get; set; }
            public string Note { get; set; }
            public string Where { get; set; }
        }
    }
}
