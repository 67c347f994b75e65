/*
 * The record of completed scans: when the last one finished and how many there were, with an event
 * for screens that show the last scan time.
 */
using System;
using System.Globalization;
using Services.Localization;
using Services.Settings;

namespace Services.Utils
{
    public static class ScanRecord
    {
        private const string LastValue = "ScanCompletedLast";
        private const string CountValue = "ScanCompletedCount";

        /// <summary>Raised with the finish time (local) after a scan is recorded; may come from any thread.</summary>
        public static event Action<DateTime?> ScanCompleted;

        /// <summary>
        /// Records a full scan that ran to its end. The run's statistics keep their own last scan
        /// time, which Last falls back to for scans recorded before this record existed.
        /// </summary>
        public static void Completed(UsageStatisticsUtils stats)
        {
            var now = DateTime.Now;
            ProductKey.Write(LastValue, now.ToString("o", CultureInfo.InvariantCulture));
            ProductKey.Write(CountValue, (CompletedCount() + 1).ToString(CultureInfo.InvariantCulture));
            _stats = stats;
            ScanCompleted?.Invoke(now);
        }

        private static UsageStatisticsUtils _stats;

        public static int CompletedCount()
        {
            return Math.Max(0, ProductKey.ToInt(ProductKey.Read(CountValue), 0));
        }

        public static DateTime? Last()
        {
            DateTime last;
            if (DateTime.TryParse(ProductKey.Read(LastValue), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out last))
                return last;
            return _stats?.getLastScanTime();
        }

        /// <summary>"Never", "Today at 9:12", "Yesterday at 18:40" or the date, against the given now.</summary>
        public static string Format(DateTime? last, DateTime now)
        {
            if (!last.HasValue)
                return Loc.T("Home.LastScan.Never");
            var day = last.Value.Date;
            if (day == now.Date)
                return Loc.F("Home.LastScan.Today", Loc.Time(last.Value));
            if (day == now.Date.AddDays(-1))
                return Loc.F("Home.LastScan.Yesterday", Loc.Time(last.Value));
            return Loc.Date(last.Value);
        }
    }
}
