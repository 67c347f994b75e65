/*
 * The game report, run in-process by the service. While licensed it notices a game running from a
 * game library folder, records the session and, every look, the other program that took the most
 * processor time; when the game ends the session is stored and DraleRel.exe --gamereport <id> offers
 * the report. The app reads the sessions with LoadAll and asks "status" and "seen" through the Handle.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Services.Admin;
using Services.Interfaces;

namespace Services.GameReport
{
    public class GameReportHost : ProtectionHost
    {
        public const int MaxSessions = 50;
        /// <summary>A program above this share of the processor during a game is named as a cause.</summary>
        public const double CpuCause = 25;
        public static readonly string[] Libraries = { @"\steamapps\common\", @"\Epic Games\", @"\GOG Galaxy\Games\", @"\XboxGames\", @"\Riot Games\" };

        private GameSession _current;
        private int _pid;
        private Dictionary<int, TimeSpan> _cpu = new Dictionary<int, TimeSpan>();
        private DateTime _cpuAt;

        public GameReportHost(Func<bool> licensed, Func<string> appExe, ILog log) : base(licensed, appExe, log) { }

        protected override string Name => "Game Report";
        protected override TimeSpan Period => TimeSpan.FromSeconds(30);

        static string File => System.IO.Path.Combine(DataRoot, "GameReport", "sessions.json");

        /// <summary>Newest first.</summary>
        public static List<GameSession> LoadAll() => ReadJson<List<GameSession>>(File) ?? new List<GameSession>();

        public static bool IsGame(string path) => path != null && Libraries.Any(l => path.IndexOf(l, StringComparison.OrdinalIgnoreCase) >= 0);

        protected override void Tick()
        {
            var procs = Process.GetProcesses();
            try
            {
                if (_current != null && !procs.Any(p => p.Id == _pid)) End();
                if (_current == null)
                    foreach (var p in procs)
                    {
                        string path = null;
                        try { path = p.MainModule.FileName; } catch (Exception) { }
                        if (!IsGame(path)) continue;
                        _pid = p.Id;
                        _current = new GameSession
                        {
                            Id = Guid.NewGuid().ToString("N"), Game = System.IO.Path.GetFileNameWithoutExtension(path), Path = path,
                            StartUtc = DateTime.UtcNow, GameModeOn = GameModeOn()
                        };
                        Log?.Info("[" + Name + "] recording " + _current.Game);
                        break;
                    }
                if (_current != null) SampleCpu(procs);
            }
            finally { foreach (var p in procs) p.Dispose(); }
        }

        void SampleCpu(Process[] procs)
        {
            var now = new Dictionary<int, TimeSpan>();
            foreach (var p in procs)
                try { now[p.Id] = p.TotalProcessorTime; } catch (Exception) { }
            double seconds = (DateTime.UtcNow - _cpuAt).TotalSeconds * Environment.ProcessorCount;
            if (_cpu.Count > 0 && seconds > 0)
            {
                var top = now.Where(kv => kv.Key != _pid && _cpu.ContainsKey(kv.Key))
                    .Select(kv => new { kv.Key, Share = (kv.Value - _cpu[kv.Key]).TotalSeconds / seconds * 100 })
                    .OrderByDescending(x => x.Share).FirstOrDefault();
                if (top != null && top.Share >= CpuCause)
                {
                    string name = procs.FirstOrDefault(p => p.Id == top.Key)?.ProcessName;
                    _current.Causes.Add(new GameSession.Cause { Kind = "program-cpu", Program = name, Value = Math.Round(top.Share) + "%", At = DateTime.Now, Fix = "sleep" });
                }
            }
            _cpu = now;
            _cpuAt = DateTime.UtcNow;
        }

        void End()
        {
            _current.EndUtc = DateTime.UtcNow;
            _current.Minutes = (_current.EndUtc - _current.StartUtc).TotalMinutes;
            var all = LoadAll();
            all.Insert(0, _current);
            WriteJson(File, all.Take(MaxSessions).ToList());
            Alert("--gamereport " + _current.Id);
            _current = null;
            _cpu.Clear();
        }

        static bool GameModeOn()
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\GameBar"))
                    return !(key?.GetValue("AutoGameModeEnabled") is int v) || v != 0;
            }
            catch (Exception) { return false; }
        }

        protected override string Answer(string op, string arg)
        {
            switch (op)
            {
                case "status":
                    return _current?.Game ?? "";
                case "seen":
                    var all = LoadAll();
                    foreach (var s in all.Where(s => s.Id == arg)) s.Seen = true;
                    WriteJson(File, all);
                    return "";
                default:
                    return base.Answer(op, arg);
            }
        }
    }
}
