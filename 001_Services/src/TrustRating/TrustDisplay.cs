/*
 * How trust ratings read on the screens: the row label ("Safe", "Unknown", "Suspicious",
 * "Missing", or "Checking…" while no rating is there), display text for raw publisher, reason
 * and flag texts, the CPU column, and keeping a list's order across a refresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Services.Localization;

namespace Services.TrustRating
{
    public static class TrustDisplay
    {
        public const string Checking = "Checking…";

        public static string Label(TrustResult t)
        {
            if (t == null) return Checking;
            if (t.FileMissing) return "Missing";
            switch (t.Level)
            {
                case TrustLevel.Safe:
                case TrustLevel.Signed:
                case TrustLevel.Known:
                    return "Safe";
                case TrustLevel.Suspicious:
                case TrustLevel.Dangerous:
                    return "Suspicious";
                default:
                    return "Unknown";
            }
        }

        /// <summary>Display text of a label the screens do not word themselves.</summary>
        public static string LabelText(string label)
        {
            if (string.IsNullOrEmpty(label)) return "";
            if (label == "Missing") return Loc.T("Optimize.Startup.Shell.FileMissing");
            return Text(label);
        }

        /// <summary>A raw text (a localization key or plain words) as shown.</summary>
        public static string Text(string raw)
        {
            return raw == null ? "" : Loc.T(raw);
        }

        public static bool IsMissing(TrustResult t)
        {
            return t != null && t.FileMissing;
        }

        public static string Cpu(float percent)
        {
            return Loc.F("Tools.Format.Percent", percent.ToString("0.0", Loc.Culture));
        }

        /// <summary>Rows whose key was in the old order keep that order; the others follow as they came.</summary>
        public static List<T> KeepOrder<T>(IEnumerable<T> rows, IList<string> order, Func<T, string> key)
        {
            var list = rows.ToList();
            if (order == null) return list;
            var place = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < order.Count; i++)
                if (order[i] != null && !place.ContainsKey(order[i])) place[order[i]] = i;
            return list.Select((r, i) => new { r, i, at = place.TryGetValue(key(r) ?? "", out var p) ? p : int.MaxValue })
                .OrderBy(x => x.at).ThenBy(x => x.i).Select(x => x.r).ToList();
        }

        /// <summary>The distinct paths that have no rating yet.</summary>
        public static IEnumerable<string> StillToRate(IEnumerable<string> paths)
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var p in paths ?? Enumerable.Empty<string>())
            {
                if (string.IsNullOrEmpty(p) || !seen.Add(p)) continue;
                TrustResult cached = null;
                TrustRatingService.TryGetCached(p, ref cached);
                if (cached == null) yield return p;
            }
        }
    }
}
