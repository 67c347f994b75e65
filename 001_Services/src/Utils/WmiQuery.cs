/* Reads WMI rows as name/value maps. A source that cannot be read (no WMI on this runtime, no
   access, no such class) gives no rows and, when a logger is given, a log line. */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Management;
using Services.Interfaces;

namespace Services.Utils
{
    public static class WmiQuery
    {
        public static List<Dictionary<string, object>> Rows(string wql, string scope = null, ILog logger = null)
        {
            try
            {
                return Run(wql, scope);
            }
            catch (Exception e)
            {
                logger?.Warning("[WMI] " + wql, e);
                return new List<Dictionary<string, object>>();
            }
        }

        // Kept apart, so a runtime without System.Management fails inside the caller's try.
        private static List<Dictionary<string, object>> Run(string wql, string scope)
        {
            var rows = new List<Dictionary<string, object>>();
            using (var searcher = scope == null ? new ManagementObjectSearcher(wql) : new ManagementObjectSearcher(scope, wql))
            using (var results = searcher.Get())
                foreach (ManagementBaseObject mo in results)
                    using (mo)
                        rows.Add(mo.Properties.Cast<PropertyData>().ToDictionary(p => p.Name, p => p.Value, StringComparer.OrdinalIgnoreCase));
            return rows;
        }

        /// <summary>The value as trimmed text; null when missing or empty.</summary>
        public static string Text(Dictionary<string, object> row, string name)
        {
            object v;
            var s = row != null && row.TryGetValue(name, out v) ? v?.ToString().Trim() : null;
            return string.IsNullOrEmpty(s) ? null : s;
        }

        /// <summary>The value as a whole number; null when missing or not a number.</summary>
        public static long? Number(Dictionary<string, object> row, string name)
        {
            long n;
            return long.TryParse(Text(row, name), NumberStyles.Integer, CultureInfo.InvariantCulture, out n) ? n : (long?)null;
        }
    }
}
