/*
 * Totals over every finished scan and every clean, kept with the usage statistics under the
 * product's registry key: the number of scans, and per category the errors found and cleaned.
 * The engines count what they find as they go; those counts are added to the totals only when
 * the scan is counted as finished. The fixer adds what it cleaned at once.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Win32;
using Services.Definitions;
using Services.Interfaces;
using Services.Models;
using Services.Utils;

namespace Services.Scanning
{
    public class StatisticsEngine : IStatisticsEngine
    {
        private static readonly ConcurrentDictionary<string, int> PendingFound = new ConcurrentDictionary<string, int>();
        private static readonly object Gate = new object();

        private readonly ILog _logger;
        private readonly string _keyPath;
        private readonly UsageStatisticsUtils _usage;

        public StatisticsEngine(ILog logger) : this(logger, UsageStatisticsUtils.StatisticsKey)
        {
        }

        public StatisticsEngine(ILog logger, string keyPath)
        {
            _logger = logger;
            _keyPath = keyPath;
            _usage = new UsageStatisticsUtils(logger);
            Statistics = new ObservableCollection<StatisticsModel>();
            Refresh().Wait();
        }

        public int TotalScans { get; private set; }
        public int ErrorsToDate { get; private set; }
        public int ErrorsClearedToDate { get; private set; }
        public DateTime? LastScanTime { get; private set; }
        public ObservableCollection<StatisticsModel> Statistics { get; }

        /// <summary>Called by the engines for each batch they find during the running scan.</summary>
        internal static void CountFound(IEnumerable<IFix> fixes)
        {
            foreach (var fix in fixes)
                PendingFound.AddOrUpdate(CategoryOf(fix), Count(fix), (k, n) => n + Count(fix));
        }

        /// <summary>
        /// Adds cleaned items to the totals under the given key: by category, and as the cleaned
        /// spyware, tracking cookies and registry errors the usage statistics show.
        /// </summary>
        internal static void CountCleaned(string keyPath, List<IErrorItem> items)
        {
            lock (Gate)
                using (var key = Registry.CurrentUser.CreateSubKey(keyPath))
                {
                    foreach (var g in items.GroupBy(i => i.Category ?? ""))
                        Add(key, "CleanedIn." + g.Key, g.Count());
                    Add(key, "ErrorsClearedToDate", items.Count);
                    Add(key, "Cleaned." + ErrorTypes.ThreatsFound, items.Count(i => i is FileSpywareErrorItem));
                    Add(key, "Cleaned." + ErrorTypes.TrackingCookie, items.Count(i => !(i is RegistryErrorItem) && (i.Category ?? "").IndexOf("cookie", StringComparison.OrdinalIgnoreCase) >= 0));
                    Add(key, "Cleaned.RegistryErrors", items.Count(i => i is RegistryErrorItem));
                }
        }

        /// <summary>Counts the finished scan and adds what it found to the totals.</summary>
        public void IncrementScansCount()
        {
            try
            {
                lock (Gate)
                    using (var key = Registry.CurrentUser.CreateSubKey(_keyPath))
                    {
                        Add(key, "TotalScans", 1);
                        foreach (var category in PendingFound.Keys.ToList())
                        {
                            int n;
                            if (!PendingFound.TryRemove(category, out n)) continue;
                            Add(key, "FoundIn." + category, n);
                            Add(key, "ErrorsToDate", n);
                        }
                        key.SetValue("LastScanCounted", DateTime.Now.ToString("o", CultureInfo.InvariantCulture));
                    }
            }
            catch (Exception ex)
            {
                _logger?.Error("[Statistics] count scan", ex);
            }
        }

        public Task Refresh()
        {
            return Task.Run(() =>
            {
                try
                {
                    using (var key = Registry.CurrentUser.OpenSubKey(_keyPath, false))
                    {
                        TotalScans = Read(key, "TotalScans");
                        ErrorsToDate = Read(key, "ErrorsToDate");
                        ErrorsClearedToDate = Read(key, "ErrorsClearedToDate");
                        DateTime counted;
                        var scanTime = _usage.getLastScanTime();
                        LastScanTime = DateTime.TryParse(key?.GetValue("LastScanCounted") as string, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out counted)
                            && (scanTime == null || counted > scanTime) ? counted : scanTime;
                        var names = key?.GetValueNames() ?? new string[0];
                        var categories = names.Where(n => n.StartsWith("FoundIn.") || n.StartsWith("CleanedIn."))
                            .Select(n => n.Substring(n.IndexOf('.') + 1)).Distinct().OrderBy(n => n).ToList();
                        var rows = categories.Select(c => new StatisticsModel { Category = c, ErrorsFound = Read(key, "FoundIn." + c), ErrorsCleaned = Read(key, "CleanedIn." + c) }).ToList();
                        Statistics.Clear();
                        rows.ForEach(Statistics.Add);
                    }
                }
                catch (Exception ex)
                {
                    _logger?.Error("[Statistics] refresh", ex);
                }
            });
        }

        static string CategoryOf(IFix fix)
        {
            var file = fix as Services.Utils.FileFix;
            if (file != null && !string.IsNullOrEmpty(file.Category)) return file.Category;
            var reg = fix as Services.AppScanner.RegistryFix;
            if (reg != null && !string.IsNullOrEmpty(reg.Category)) return reg.Category;
            return ErrorModel.NameOf(fix.ErrorType);
        }

        static int Count(IFix fix)
        {
            var file = fix as Services.Utils.FileFix;
            return file != null ? (int)Math.Max(1, file.nFilesNumber) : 1;
        }

        static int Read(RegistryKey key, string name)
        {
            int n;
            return int.TryParse(key?.GetValue(name) as string, NumberStyles.Integer, CultureInfo.InvariantCulture, out n) ? n : 0;
        }

        static void Add(RegistryKey key, string name, int n)
        {
            key.SetValue(name, (Read(key, name) + n).ToString(CultureInfo.InvariantCulture), RegistryValueKind.String);
        }
    }
}
