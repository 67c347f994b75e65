/*
 * The Ransomware Shield, run in-process by the service. While licensed and switched on it watches
 * the protected folders; a burst of changes (Threshold changes within Window in one folder) is
 * taken as a program encrypting files. The program that wrote the most since the last look is
 * stopped (unless the shield only warns), the event is logged and DraleRel.exe --shieldalert
 * <file> tells the user. Unlicensed or switched off, the watchers are taken down.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Services.Admin;
using Services.Interfaces;

namespace Services.Ransomware
{
    public class RansomwareHost : ProtectionHost
    {
        public static int Threshold { get; set; } = 25;
        public static TimeSpan Window { get; set; } = TimeSpan.FromSeconds(10);
        public static TimeSpan Quiet { get; set; } = TimeSpan.FromMinutes(1);

        private readonly RansomwareShield _shield = new RansomwareShield();
        private readonly Dictionary<string, FileSystemWatcher> _watchers = new Dictionary<string, FileSystemWatcher>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, Queue<DateTime>> _changes = new Dictionary<string, Queue<DateTime>>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, DateTime> _alerted = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<int, ulong> _writes = new Dictionary<int, ulong>();

        public RansomwareHost(Func<bool> licensed, Func<string> appExe, ILog log) : base(licensed, appExe, log) { }

        protected override string Name => "Ransomware Shield";

        protected override void Tick()
        {
            var settings = _shield.LoadSettings();
            var folders = settings.Enabled ? _shield.EffectiveFolders(settings) : new List<string>();
            lock (_watchers)
            {
                foreach (var gone in _watchers.Keys.Except(folders, StringComparer.OrdinalIgnoreCase).ToList())
                {
                    _watchers[gone].Dispose();
                    _watchers.Remove(gone);
                }
                foreach (var folder in folders.Where(f => !_watchers.ContainsKey(f)))
                {
                    var w = new FileSystemWatcher(folder) { IncludeSubdirectories = true, NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.Size };
                    string root = folder;
                    FileSystemEventHandler changed = (s, e) => Changed(root, e.FullPath);
                    w.Changed += changed;
                    w.Created += changed;
                    w.Deleted += changed;
                    w.Renamed += (s, e) => Changed(root, e.FullPath);
                    w.EnableRaisingEvents = true;
                    _watchers[folder] = w;
                }
            }
            _writes = WriteCounts();
        }

        protected override void Idle()
        {
            lock (_watchers)
            {
                foreach (var w in _watchers.Values) w.Dispose();
                _watchers.Clear();
            }
        }

        void Changed(string folder, string file)
        {
            try
            {
                DateTime now = DateTime.UtcNow;
                lock (_changes)
                {
                    if (!_changes.TryGetValue(folder, out var q)) _changes[folder] = q = new Queue<DateTime>();
                    q.Enqueue(now);
                    while (q.Count > 0 && now - q.Peek() > Window) q.Dequeue();
                    if (q.Count < Threshold) return;
                    if (_alerted.TryGetValue(folder, out var last) && now - last < Quiet) return;
                    _alerted[folder] = now;
                    q.Clear();
                }
                Raise(folder, file);
            }
            catch (Exception e) { Log?.Error("[" + Name + "] change in " + folder, e); }
        }

        void Raise(string folder, string file)
        {
            bool alertOnly = _shield.LoadSettings().AlertOnly;
            var writer = TopWriter();
            string result = "Would have been blocked";
            if (writer != null && !alertOnly)
            {
                try { writer.Kill(); result = "Stopped"; }
                catch (Exception e) { Log?.Warning("[" + Name + "] could not stop " + writer.ProcessName, e); }
            }
            string path = null;
            try { path = writer?.MainModule.FileName; } catch (Exception) { }
            _shield.AddEvent(new ShieldEvent
            {
                Id = Guid.NewGuid().ToString("N"), WhenUtc = DateTime.UtcNow, Program = writer?.ProcessName,
                Path = path, Source = folder, Target = file, Result = result
            });
            Log?.Warning("[" + Name + "] burst of changes in " + folder + ": " + result);
            Alert("--shieldalert \"" + file + "\"");
        }

        /// <summary>The program whose written bytes grew most since the last look, if it can be told.</summary>
        Process TopWriter()
        {
            var now = WriteCounts();
            int best = 0;
            ulong most = 0;
            foreach (var kv in now)
            {
                ulong before;
                ulong grew = _writes.TryGetValue(kv.Key, out before) ? kv.Value - before : kv.Value;
                if (kv.Key != Process.GetCurrentProcess().Id && grew > most) { most = grew; best = kv.Key; }
            }
            try { return best != 0 ? Process.GetProcessById(best) : null; }
            catch (Exception) { return null; }
        }

        static Dictionary<int, ulong> WriteCounts()
        {
            var counts = new Dictionary<int, ulong>();
            if (Environment.OSVersion.Platform != PlatformID.Win32NT) return counts;
            foreach (var p in Process.GetProcesses())
            {
                try { if (GetProcessIoCounters(p.Handle, out var io)) counts[p.Id] = io.WriteTransferCount; }
                catch (Exception) { }
                p.Dispose();
            }
            return counts;
        }

        [StructLayout(LayoutKind.Sequential)]
        struct IO_COUNTERS
        {
            public ulong ReadOperationCount, WriteOperationCount, OtherOperationCount;
            public ulong ReadTransferCount, WriteTransferCount, OtherTransferCount;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool GetProcessIoCounters(IntPtr hProcess, out IO_COUNTERS counters);
    }
}
