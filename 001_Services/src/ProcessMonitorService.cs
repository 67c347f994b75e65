/*
 * Lists the running processes with their program file, memory and CPU use. CPU use is measured
 * between two snapshots of the same monitor, so the first snapshot reads 0 for every process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using Services.Models.Antispyware;
using Services.TrustRating;

namespace Services
{
    public class ProcessMonitorService
    {
        private readonly Dictionary<int, Tuple<TimeSpan, DateTime>> _last = new Dictionary<int, Tuple<TimeSpan, DateTime>>();

        /// <summary>The running processes; with rate set each is given its trust rating.</summary>
        public List<ProcessInfo> Snapshot(bool rate)
        {
            var list = new List<ProcessInfo>();
            var seen = new Dictionary<int, Tuple<TimeSpan, DateTime>>();
            foreach (var p in Process.GetProcesses())
            {
                using (p)
                {
                    try
                    {
                        var info = new ProcessInfo { Pid = p.Id, Name = p.ProcessName, Path = PathOf(p), MemoryMB = p.WorkingSet64 / (1024.0 * 1024.0) };
                        TimeSpan cpu;
                        try { cpu = p.TotalProcessorTime; } catch (Exception) { list.Add(info); continue; }
                        var now = DateTime.UtcNow;
                        Tuple<TimeSpan, DateTime> before;
                        if (_last.TryGetValue(p.Id, out before) && now > before.Item2)
                            info.CpuPercent = (float)Math.Max(0, (cpu - before.Item1).TotalMilliseconds / (now - before.Item2).TotalMilliseconds / Environment.ProcessorCount * 100.0);
                        seen[p.Id] = Tuple.Create(cpu, now);
                        if (rate && !string.IsNullOrEmpty(info.Path)) info.Trust = TrustRatingService.GetTrustRating(info.Path);
                        list.Add(info);
                    }
                    catch (InvalidOperationException) { }
                }
            }
            _last.Clear();
            foreach (var kv in seen) _last[kv.Key] = kv.Value;
            return list;
        }

        public static bool EndProcess(int pid)
        {
            try
            {
                using (var p = Process.GetProcessById(pid))
                {
                    p.Kill();
                    return p.WaitForExit(5000);
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static string PathOf(Process p)
        {
            try { return p.MainModule?.FileName; }
            catch (Exception) { }
            // A process of another bitness or user: ask Windows with the limited query right.
            try
            {
                var h = OpenProcess(0x1000, false, p.Id);
                if (h == IntPtr.Zero) return null;
                try
                {
                    var sb = new StringBuilder(1024);
                    int size = sb.Capacity;
                    return QueryFullProcessImageName(h, 0, sb, ref size) ? sb.ToString() : null;
                }
                finally { CloseHandle(h); }
            }
            catch (Exception) { return null; }
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(int access, bool inherit, int pid);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool QueryFullProcessImageName(IntPtr process, int flags, StringBuilder name, ref int size);

        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr handle);
    }
}
