/*
 * Samples processor and memory load every ten seconds while the app runs, so the My PC screen judges
 * averages rather than a single reading; the days on which memory was nearly full are kept on disk.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using Services.Definitions;
using Services.Modes;

namespace Services.PcHealth
{
    public static class PerfSampler
    {
        private static readonly object Gate = new object();
        private static readonly List<Tuple<DateTime, double?, double?>> Samples = new List<Tuple<DateTime, double?, double?>>();
        private static readonly TimeSpan Keep = TimeSpan.FromMinutes(30);
        /// <summary>Memory load that marks a day as one with memory nearly full.</summary>
        private const int HighMemory = 90;
        private static Timer _timer;
        private static PerformanceCounter _cpu;

        private static string HighDaysFile => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Constants.APP_DATA_FOLDER, "memory-high-days.json");

        public static void Start()
        {
            lock (Gate)
            {
                if (_timer != null) return;
                _timer = new Timer(_ => Tick(), null, TimeSpan.Zero, TimeSpan.FromSeconds(10));
            }
        }

        private static void Tick()
        {
            double? cpu = null, mem = null;
            try
            {
                if (_cpu == null) { _cpu = new PerformanceCounter("Processor", "% Processor Time", "_Total"); _cpu.NextValue(); }
                else cpu = _cpu.NextValue();
            }
            catch (Exception) { }
            var status = MemoryReader.Status();
            if (status != null) mem = status.Item1;
            Add(DateTime.UtcNow, cpu, mem);
        }

        /// <summary>Adds one reading; a memory load at or above 90% marks today as a high day.</summary>
        public static void Add(DateTime utc, double? cpu, double? memory)
        {
            lock (Gate)
            {
                Samples.Add(Tuple.Create(utc, cpu, memory));
                Samples.RemoveAll(s => s.Item1 < utc - Keep);
            }
            if (memory >= HighMemory)
            {
                var days = HighDays();
                var today = utc.ToLocalTime().Date;
                if (days.Contains(today)) return;
                days.Add(today);
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(HighDaysFile));
                    File.WriteAllText(HighDaysFile, JsonConvert.SerializeObject(days.Where(d => d > today.AddDays(-30)).ToList()));
                }
                catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }

        public static double? CpuAverage(TimeSpan span) { return Average(span, s => s.Item2); }

        public static double? MemoryAverage(TimeSpan span) { return Average(span, s => s.Item3); }

        private static double? Average(TimeSpan span, Func<Tuple<DateTime, double?, double?>, double?> pick)
        {
            lock (Gate)
            {
                var values = Samples.Where(s => s.Item1 >= DateTime.UtcNow - span).Select(pick).Where(v => v.HasValue).Select(v => v.Value).ToList();
                return values.Count == 0 ? (double?)null : values.Average();
            }
        }

        /// <summary>The days (local dates) on which memory was nearly full, from the last 30 days.</summary>
        public static List<DateTime> HighDays()
        {
            try { return File.Exists(HighDaysFile) ? JsonConvert.DeserializeObject<List<DateTime>>(File.ReadAllText(HighDaysFile)) ?? new List<DateTime>() : new List<DateTime>(); }
            catch (Exception e) when (e is IOException || e is JsonException) { return new List<DateTime>(); }
        }
    }
}
