/*
 * Turns the crash records into the repair screen's crash list: one group per program (Windows
 * crashes one per kind), newest first, with the fix each group gets; and helps the app repair a
 * crashing program (its Store package, or its entry among the installed programs).
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Services.Localization;

namespace Services.WindowsRepair
{
    public static class CrashGroups
    {
        public const string BlueScreen = "Blue screen";
        public const string Shutdown = "Unexpected shutdown";
        public const string Explorer = "Explorer restarted";

        /// <summary>A program's display name: its file description, else the file name without extension.</summary>
        public static Func<string, string> NameFromFile { get; } = path =>
        {
            try
            {
                var d = File.Exists(path) ? FileVersionInfo.GetVersionInfo(path).FileDescription : null;
                if (!string.IsNullOrWhiteSpace(d)) return d.Trim();
            }
            catch (Exception) { }
            return Path.GetFileNameWithoutExtension(path);
        };

        public static List<CrashGroup> Group(IEnumerable<CrashRecord> crashes, DateTime now, Func<string, string> nameFromFile)
        {
            var groups = new List<CrashGroup>();
            foreach (var g in (crashes ?? Enumerable.Empty<CrashRecord>())
                .GroupBy(Key, StringComparer.OrdinalIgnoreCase))
            {
                var list = g.OrderByDescending(c => c.Time).ToList();
                var newest = list[0];
                var group = new CrashGroup { Crashes = list, ExePath = list.Select(c => c.ExePath).FirstOrDefault(p => p != null) };
                if (newest.Kind == BlueScreen) { group.Name = Loc.T("Tuneup.Repair.Crash.BlueScreen"); group.Fix = CrashFix.TryRepair; }
                else if (newest.Kind == Shutdown) { group.Name = Loc.T("Tuneup.Repair.Crash.Shutdown"); group.Fix = CrashFix.None; }
                else if (newest.Kind == Explorer) { group.Name = Loc.T("Tuneup.Repair.Crash.ExplorerRestarted"); group.Fix = CrashFix.AllClear; }
                else
                {
                    group.Name = group.ExePath != null ? nameFromFile(group.ExePath) : newest.AppName;
                    // A part of Windows is mended by the Windows repair, any other program by its own.
                    group.Fix = IsWindowsPart(group.ExePath) ? CrashFix.AllClear : CrashFix.RepairApp;
                }
                groups.Add(group);
            }
            return groups.OrderByDescending(g => g.Newest.Time).ToList();
        }

        /// <summary>How often and when last: "3 times, last today at 14:05".</summary>
        public static string Detail(CrashGroup g, DateTime now)
        {
            var last = g.Newest.Time;
            int days = (now.Date - last.Date).Days;
            string when = days == 0 ? Loc.F("Tuneup.Repair.Crash.Today", Loc.Time(last))
                : days == 1 ? Loc.F("Tuneup.Repair.Crash.Yesterday", Loc.Time(last))
                : days < 7 ? Loc.P("Tuneup.Repair.Crash.DaysAgo", days)
                : Loc.Date(last);
            return Loc.P("Tuneup.Repair.Crash.Times", g.Crashes.Count, when);
        }

        /// <summary>The Store package family of a program under WindowsApps ("Name_PublisherId"); null for any other program.</summary>
        public static string StorePackageFamily(string exePath)
        {
            if (string.IsNullOrEmpty(exePath)) return null;
            var parts = exePath.Split('\\', '/');
            int i = Array.FindIndex(parts, p => p.Equals("WindowsApps", StringComparison.OrdinalIgnoreCase));
            if (i < 0 || i + 1 >= parts.Length - 1) return null;
            // The package folder is Name_Version_Architecture_ResourceId_PublisherId.
            var fields = parts[i + 1].Split('_');
            if (fields.Length < 5 || fields[0].Length == 0 || fields[fields.Length - 1].Length == 0) return null;
            return fields[0] + "_" + fields[fields.Length - 1];
        }

        /// <summary>
        /// The index of the installed program (install folder, icon path, name) that the crashing
        /// program belongs to: by folder first, then by icon file, then by name; -1 when none matches.
        /// </summary>
        public static int MatchInstalled(string exePath, string name, List<Tuple<string, string, string>> apps)
        {
            if (!string.IsNullOrEmpty(exePath))
            {
                for (int i = 0; i < apps.Count; i++)
                {
                    var folder = apps[i].Item1?.Trim().Trim('"').TrimEnd('\\');
                    if (!string.IsNullOrEmpty(folder) && exePath.StartsWith(folder + "\\", StringComparison.OrdinalIgnoreCase)) return i;
                }
                for (int i = 0; i < apps.Count; i++)
                {
                    var icon = apps[i].Item2?.Split(',')[0].Trim().Trim('"');
                    if (!string.IsNullOrEmpty(icon) && string.Equals(icon, exePath, StringComparison.OrdinalIgnoreCase)) return i;
                }
            }
            return string.IsNullOrEmpty(name) ? -1 : apps.FindIndex(a => string.Equals(a.Item3, name, StringComparison.OrdinalIgnoreCase));
        }

        static string Key(CrashRecord c)
        {
            if (c.Kind == BlueScreen || c.Kind == Shutdown || c.Kind == Explorer) return "*" + c.Kind;
            return c.ExePath ?? c.AppName ?? "";
        }

        static bool IsWindowsPart(string exePath)
        {
            var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            return !string.IsNullOrEmpty(exePath) && !string.IsNullOrEmpty(windows)
                && exePath.StartsWith(windows.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase);
        }
    }
}
