/*
 * Keeps the usage recorder (a separate program with a tray icon) running in the signed-in user's
 * session: started at once, then checked every minute and started again when it is gone. The
 * recorders it started are stopped when the host is disposed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Services.Interfaces;
using Services.Utils;

namespace Services.Usage
{
    public class UsageRecorderHost : IDisposable
    {
        static readonly TimeSpan CheckEvery = TimeSpan.FromMinutes(1);
        static readonly HashSet<int> _startedPids = new HashSet<int>();
        static string _recorderName;

        private readonly Func<string> _recorderExe;
        private readonly ILog _log;
        private Timer _timer;

        public UsageRecorderHost(Func<string> recorderExe, ILog log)
        {
            _recorderExe = recorderExe;
            _log = log;
        }

        public void Start()
        {
            _timer = new Timer(_ => Check(), null, TimeSpan.Zero, CheckEvery);
        }

        /// <summary>The process ids of the running recorders.</summary>
        public static HashSet<int> RecorderPids()
        {
            var pids = new HashSet<int>();
            lock (_startedPids) pids.UnionWith(_startedPids);
            var name = _recorderName;
            if (name == null) return pids;
            foreach (var p in Process.GetProcessesByName(name))
                using (p) pids.Add(p.Id);
            return pids;
        }

        private void Check()
        {
            try
            {
                var exe = _recorderExe();
                if (string.IsNullOrEmpty(exe) || !File.Exists(exe)) return;
                _recorderName = Path.GetFileNameWithoutExtension(exe);
                var running = Process.GetProcessesByName(_recorderName);
                bool alive = running.Length > 0;
                foreach (var p in running) p.Dispose();
                if (alive) return;
                var before = new HashSet<int>(Process.GetProcessesByName(_recorderName).Select(p => p.Id));
                ProcessExtensions.StartProcessAsCurrentUser(exe, "\"" + exe + "\"", Path.GetDirectoryName(exe), true);
                foreach (var p in Process.GetProcessesByName(_recorderName))
                    using (p)
                        if (!before.Contains(p.Id)) lock (_startedPids) _startedPids.Add(p.Id);
                _log?.Info("[Usage recorder] started " + exe);
            }
            catch (Exception e)
            {
                _log?.Error("[Usage recorder] check failed: " + e.Message);
            }
        }

        public void Dispose()
        {
            _timer?.Dispose();
            _timer = null;
            int[] pids;
            lock (_startedPids) { pids = _startedPids.ToArray(); _startedPids.Clear(); }
            foreach (var pid in pids)
            {
                try { using (var p = Process.GetProcessById(pid)) p.Kill(); }
                catch (Exception) { }
            }
        }
    }
}
