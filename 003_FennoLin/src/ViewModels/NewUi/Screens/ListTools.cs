/*
 * Two helpers for list rows: a case-insensitive substring search across several fields, and an
 * ordering by trust label with a name tiebreak.
 */
using System.Collections.Generic;

namespace FennoLin.ViewModels.NewUi.Screens
{
    public static class ListTools
    {
        /// <summary> Whether a line belongs in the list under this search. An empty search
        /// matches all rows. </summary>
        public static bool Matches(string search, params string[] fields)
        {
            // The search is trimmed and null fields count as empty. " disp " matches "Display",
            // and an all-whitespace search matches every row.
            return string.IsNullOrWhiteSpace(search)
                || System.Linq.Enumerable.Any(fields, f => (f ?? "").IndexOf(search.Trim(), System.StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary> Rows by how trusted their program is, with the chosen level first;
        /// names break the ties. </summary>
        public static IEnumerable<T> ByTrust<T>(this IEnumerable<T> rows, int sortIndex, System.Func<T, string> trust, System.Func<T, string> name)
        {
            // Index 3 ignores trust and orders by name alone, with null names treated as empty.
            if (sortIndex == 3)
                return System.Linq.Enumerable.OrderBy(rows, r => name(r) ?? "", System.StringComparer.OrdinalIgnoreCase);

            // Index 2 puts Safe first, index 1 puts Unknown first, and any other index puts
            // Suspicious first. Ranks: chosen label 0, Suspicious 1, Unknown 2, Setting or Missing
            // 4, anything else 3. With index 2, Safe ranks 0; with index 0, Safe ranks 3.
            var first = sortIndex == 2 ? "Safe" : sortIndex == 1 ? "Unknown" : "Suspicious";
            System.Func<string, int> rank = t =>
                t == first ? 0 : t == "Suspicious" ? 1 : t == "Unknown" ? 2
                : t == "Setting" || t == "Missing" ? 4 : 3;

            // Rows with equal rank are ordered by name, case-insensitively, with null names
            // treated as empty.
            return System.Linq.Enumerable.ThenBy(System.Linq.Enumerable.OrderBy(rows, r => rank(trust(r))),
                r => name(r) ?? "", System.StringComparer.OrdinalIgnoreCase);
        }
    }
}
