/*
 * Builds the Applications section of the manual scan choice: the app scanner's programs (each a
 * "junk files" row) and the cleaner's application items in one list, sorted by program, with the
 * program heading on the first row of each program.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Services
{
    public static class AppSection
    {
        public class Entry
        {
            /// <summary>True for an app scanner row (Index into the programs), false for a cleaner item (Index into the items).</summary>
            public bool IsJunk { get; set; }
            public int Index { get; set; }
            public string Label { get; set; }
            public string Program { get; set; }
            public bool First { get; set; }
        }

        /// <summary>
        /// A cleaner item belongs to the program its name starts with (the longest such program name);
        /// one no program name starts is a program of its own.
        /// </summary>
        public static List<Entry> Merge(List<string> programs, List<string> items, string junkLabel, IFormatProvider culture)
        {
            var compare = StringComparer.Create(culture as CultureInfo ?? CultureInfo.CurrentCulture, true);
            var rows = new List<Entry>();
            for (int i = 0; i < programs.Count; i++)
                rows.Add(new Entry { IsJunk = true, Index = i, Label = junkLabel, Program = programs[i] });
            for (int i = 0; i < items.Count; i++)
            {
                var owner = programs.Where(p => !string.IsNullOrEmpty(p) && items[i].StartsWith(p, StringComparison.CurrentCultureIgnoreCase))
                    .OrderByDescending(p => p.Length).FirstOrDefault();
                rows.Add(new Entry { IsJunk = false, Index = i, Label = items[i], Program = owner ?? items[i] });
            }
            var sorted = rows.OrderBy(r => r.Program, compare).ThenBy(r => r.IsJunk ? 0 : 1).ThenBy(r => r.Label, compare).ToList();
            for (int i = 0; i < sorted.Count; i++)
                sorted[i].First = i == 0 || compare.Compare(sorted[i - 1].Program, sorted[i].Program) != 0;
            return sorted;
        }
    }
}
