/*
 * The Spyware Blocker, run in-process by the service. While licensed and switched on it looks at
 * the running programs: a blocked program is stopped, an allowed one is left alone, and a new one
 * is asked about (every program under Lock Mode, an unsigned one when that setting is on) through
 * a request in the BlockerStore and DraleRel.exe --blockeralert <id>. The user's answer is applied
 * on a later look and the result written back for the alert; an unanswered request follows
 * BlockerPolicy once BlockerPolicy.AnswerWait has passed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Services.Admin;
using Services.Interfaces;
using Services.Utils;

namespace Services.Blocker
{
    public class BlockerHost : ProtectionHost
    {
        private readonly BlockerStore _store = new BlockerStore();
        private readonly HashSet<string> _seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, BlockerAlertRequest> _pending = new Dictionary<string, BlockerAlertRequest>();
        private readonly HashSet<int> _pids = new HashSet<int>();
        private bool _looked;

        public BlockerHost(Func<bool> licensed, Func<string> appExe, ILog log) : base(licensed, appExe, log) { }

        protected override string Name => "Spyware Blocker";

        protected override void Tick()
        {
            Directory.CreateDirectory(_store.Root);
            File.WriteAllText(_store.HeartbeatFile, DateTime.UtcNow.ToString("o"));
            if (!_store.LoadSettings().Enabled) return;
            var blocked = _store.LoadBlocked();
            var running = new HashSet<int>();
            foreach (var p in Process.GetProcesses())
            {
                running.Add(p.Id);
                // Each process is judged once. Programs already running at the first look are only
                // stopped when blocked, so with no blocked list their paths are not even read.
                if (_pids.Add(p.Id) && (_looked || blocked.Count > 0))
                {
                    string path = null;
                    try { path = p.MainModule.FileName; } catch (Exception) { }
                    if (path != null)
                    {
                        if (_looked || blocked.Contains(path, StringComparer.OrdinalIgnoreCase)) Consider(path, p.Id);
                        else _seen.Add(path);
                    }
                }
                p.Dispose();
            }
            _pids.IntersectWith(running);
            ApplyAnswers();
            _looked = true;
        }

        /// <summary>Decides about one started program; returns the id of the request it asked,
        /// or null when nothing was asked.</summary>
        public string Consider(string path, int pid)
        {
            if (!Licensed() || !_seen.Add(path) || PathProbe.Skip(path) || IsOwnOrWindows(path)) return null;
            if (_store.LoadBlocked().Contains(path, StringComparer.OrdinalIgnoreCase))
            {
                Stop(pid);
                _store.AddActivity(path, "On your blocked list", "Blocked");
                _seen.Remove(path);
                return null;
            }
            if (_store.LoadAllowed().Contains(path, StringComparer.OrdinalIgnoreCase)) return null;
            string reason;
            var flags = new List<string>();
            bool signed = IsSigned(path);
            if (!signed) flags.Add("Unsigned");
            if (new LockModeGuard().Load().On) reason = "Lock Mode";
            else if (!signed && _store.LoadSettings().AskAboutUnsigned) reason = "Unsigned program";
            else return null;
            var req = new BlockerAlertRequest
            {
                Id = Guid.NewGuid().ToString("N"), Path = path, Reason = reason, Flags = flags, Pid = pid,
                Md5 = Hash(MD5.Create(), path), Sha256 = Hash(SHA256.Create(), path), WhenUtc = DateTime.UtcNow
            };
            // Under Lock Mode the program waits for the answer stopped.
            if (!BlockerPolicy.NoAnswerAllows(req)) Stop(pid);
            _store.WriteRequest(req);
            _pending[req.Id] = req;
            Alert("--blockeralert " + req.Id);
            return req.Id;
        }

        void ApplyAnswers()
        {
            foreach (var req in _pending.Values.ToList())
            {
                var answer = _store.ReadAnswer(req.Id);
                if (answer != null) Apply(req, answer);
                else if (DateTime.UtcNow - req.WhenUtc > BlockerPolicy.AnswerWait)
                {
                    _store.AddActivity(req.Path, req.Reason, BlockerPolicy.NoAnswerAllows(req) ? "Allowed (no answer)" : "Blocked (no answer)");
                    Close(req);
                }
            }
        }

        void Apply(BlockerAlertRequest req, BlockerAlertAnswer answer)
        {
            var result = new BlockerAlertResult { Id = req.Id, Allowed = answer.Allow };
            try
            {
                if (answer.Remember) _store.Remember(req.Path, answer.Allow);
                if (answer.Allow)
                {
                    if (answer.TurnOffLockMode) new LockModeGuard().TurnOff("from an alert");
                    _store.AddActivity(req.Path, req.Reason, "Allowed by you");
                }
                else
                {
                    result.Stopped = Stop(req.Pid);
                    if (answer.RemoveProgram)
                    {
                        File.Delete(req.Path);
                        result.Removed = true;
                    }
                    _store.AddActivity(req.Path, req.Reason, result.Removed ? "Removed by you" : "Blocked by you");
                }
            }
            catch (Exception e) { result.Error = e.Message; }
            _store.WriteResult(result);
            Close(req);
        }

        void Close(BlockerAlertRequest req)
        {
            _pending.Remove(req.Id);
            _store.Close(req.Id);
            // The program is judged again when it starts next time.
            _seen.Remove(req.Path);
        }

        bool IsOwnOrWindows(string path)
        {
            string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            string own = Path.GetDirectoryName(AppExe() ?? "");
            return (windows.Length > 0 && path.StartsWith(windows + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                || (!string.IsNullOrEmpty(own) && path.StartsWith(own + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase));
        }

        bool Stop(int pid)
        {
            try
            {
                using (var p = Process.GetProcessById(pid))
                {
                    p.Kill();
                    p.WaitForExit(5000);
                    return true;
                }
            }
            catch (Exception e)
            {
                Log?.Warning("[" + Name + "] could not stop " + pid, e);
                return false;
            }
        }

        static bool IsSigned(string path)
        {
            try { return X509Certificate.CreateFromSignedFile(path) != null; }
            catch (Exception) { return false; }
        }

        static string Hash(HashAlgorithm algorithm, string path)
        {
            try
            {
                using (algorithm)
                using (var s = File.OpenRead(path))
                    return BitConverter.ToString(algorithm.ComputeHash(s)).Replace("-", "").ToLowerInvariant();
            }
            catch (Exception) { return null; }
        }
    }
}
