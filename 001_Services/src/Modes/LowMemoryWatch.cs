/*
 * Decides when the low-memory notice shows: memory at or above HighPercent for two minutes while
 * Windows is paging, no mode on, popups not blocked, and at most once every four hours.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Services.Modes
{
    public class LowMemoryWatch
    {
        private static readonly TimeSpan Window = TimeSpan.FromMinutes(2);
        private static readonly TimeSpan Quiet = TimeSpan.FromHours(4);
        /// <summary>Pages read from disk per second, on average, that count as the PC struggling.</summary>
        private const double PagingFloor = 100;

        private readonly List<Tuple<DateTime, int, double>> _samples = new List<Tuple<DateTime, int, double>>();

        public int HighPercent { get; set; } = 85;

        public DateTime? LastShownUtc { get; set; }

        public static bool PopupsBlockedNow()
        {
            string why;
            return PCUtils.IsUserBusyForPopups(out why);
        }

        /// <summary>Adds a reading and says whether the notice should show now.</summary>
        public bool Sample(int load, float? paging, bool popupsBlocked, Mode mode)
        {
            return Sample(DateTime.UtcNow, load, paging, popupsBlocked, mode);
        }

        public bool Sample(DateTime utc, int load, float? paging, bool popupsBlocked, Mode mode)
        {
            _samples.Add(Tuple.Create(utc, load, (double)(paging ?? 0)));
            _samples.RemoveAll(s => s.Item1 < utc - Window - TimeSpan.FromMinutes(1));
            var window = _samples.Where(s => s.Item1 >= utc - Window).ToList();
            bool sustained = _samples[0].Item1 <= utc - Window && window.All(s => s.Item2 >= HighPercent);
            if (!sustained || popupsBlocked || (mode != Mode.Off && mode != Mode.None)) return false;
            if (LastShownUtc.HasValue && utc - LastShownUtc.Value < Quiet) return false;
            return AveragePaging() >= PagingFloor;
        }

        public double AveragePaging()
        {
            return _samples.Count == 0 ? 0 : _samples.Average(s => s.Item3);
        }

        public void Shown()
        {
            LastShownUtc = DateTime.UtcNow;
        }
    }
}
