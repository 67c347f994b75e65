/*
 * How much of the scan runs at once on this PC: how many steps may run together (each takes a slot),
 * which engine phases run side by side, and how many clean-up checks run together. A PC with few
 * cores, or a scan in background mode, runs one step at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Services.Settings;

namespace Services.Utils
{
    public class ScanPlan
    {
        private static readonly AsyncLocal<bool> HoldsSlot = new AsyncLocal<bool>();
        private static SemaphoreSlim _slots = new SemaphoreSlim(1, 1);

        private readonly List<string[]> _together;

        public ScanPlan(int stepsAtOnce, int extrasAtOnce, params string[][] together)
        {
            StepsAtOnce = Math.Max(1, stepsAtOnce);
            ExtrasAtOnce = Math.Max(1, extrasAtOnce);
            _together = together?.ToList() ?? new List<string[]>();
        }

        public int StepsAtOnce { get; }
        public int ExtrasAtOnce { get; }

        /// <summary>One step at a time, nothing side by side.</summary>
        public static ScanPlan Default { get; } = new ScanPlan(1, 1);

        public static ScanPlan Current { get; private set; }

        /// <summary>True when the plan runs the two phases side by side.</summary>
        public bool RunTogether(string a, string b)
        {
            return _together.Any(g => g.Contains(a) && g.Contains(b));
        }

        /// <summary>
        /// The plan for this PC: four or more cores run two steps and two checks together, with junk
        /// and registry side by side; the "ScanOneAtATime" setting keeps the default.
        /// </summary>
        public static ScanPlan Load()
        {
            if (ProductKey.ToBool(ProductKey.Read("ScanOneAtATime"), false))
                return Default;
            int cores = Environment.ProcessorCount;
            if (cores >= 8)
                return new ScanPlan(3, 3, new[] { "junk", "registry", "appjunk" });
            if (cores >= 4)
                return new ScanPlan(2, 2, new[] { "junk", "registry" });
            return Default;
        }

        /// <summary>Makes the plan current for the scan starting now.</summary>
        public static void Begin(ScanPlan plan)
        {
            Current = plan ?? Default;
            Interlocked.Exchange(ref _slots, new SemaphoreSlim(Current.StepsAtOnce, Current.StepsAtOnce));
        }

        /// <summary>
        /// Waits for a free slot; disposing gives it back. Work that already holds a slot gets its
        /// nested steps through without waiting again.
        /// </summary>
        public static IDisposable Slot(CancellationToken cancel)
        {
            if (HoldsSlot.Value)
                return new Release(null);
            var slots = _slots;
            slots.Wait(cancel);
            HoldsSlot.Value = true;
            return new Release(slots);
        }

        private class Release : IDisposable
        {
            private SemaphoreSlim _slots;

            public Release(SemaphoreSlim slots)
            {
                _slots = slots;
            }

            public void Dispose()
            {
                var slots = Interlocked.Exchange(ref _slots, null);
                if (slots == null)
                    return;
                HoldsSlot.Value = false;
                slots.Release();
            }
        }
    }
}
