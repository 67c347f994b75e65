/*
 * The network monitor, run in-process by the service. While licensed it reads the TCP connections
 * with their owning processes (netstat -ano) and keeps a snapshot of the programs that connect out;
 * a program seen connecting for the first time is asked about with DraleRel.exe --netmonalert when
 * alerts are on. Through its Handle the app asks for the snapshot and blocks or allows a program,
 * which adds or removes an outbound Windows Firewall rule.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Services.Admin;
using Services.Interfaces;

namespace Services.NetworkMonitor
{
    public class NetMonHost : ProtectionHost
    {
        public const string RulePrefix = "DraleRel Network Monitor block ";

        private NetMonSnapshot _snapshot = new NetMonSnapshot();
        private HashSet<string> _known;

        public NetMonHost(Func<bool> licensed, Func<string> appExe, ILog log) : base(licensed, appExe, log) { }

        protected override string Name => "Network Monitor";
        protected override TimeSpan Period => TimeSpan.FromSeconds(15);

        static string Folder => Path.Combine(DataRoot, "NetworkMonitor");
        static string BlockedFile => Path.Combine(Folder, "blocked.json");
        static string KnownFile => Path.Combine(Folder, "known.json");

        static List<string> LoadBlocked() => ReadJson<List<string>>(BlockedFile) ?? new List<string>();

        /// <summary>Programs in the Windows folder: blocking them would break Windows.</summary>
        public static bool IsWindowsCritical(string path)
        {
            string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            return !string.IsNullOrEmpty(path) && windows.Length > 0
                && path.StartsWith(windows + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }

        protected override void Tick()
        {
            var snap = new NetMonSnapshot();
            var blocked = LoadBlocked();
            string text = null;
            try { text = Run("netstat", "-ano -p TCP"); } catch (Exception e) { Log?.Warning("[" + Name + "] netstat", e); }
            if (text != null)
            {
                snap.Counting = true;
                var byPid = new Dictionary<int, NetProgram>();
                foreach (var line in text.Split('\n'))
                {
                    // Proto  Local  Foreign  State  PID
                    var f = line.Split(new[] { ' ', '\t', '\r' }, StringSplitOptions.RemoveEmptyEntries);
                    if (f.Length != 5 || f[0] != "TCP" || f[3] != "ESTABLISHED" || !int.TryParse(f[4], out int pid) || pid == 0) continue;
                    string remote = f[2].Substring(0, Math.Max(0, f[2].LastIndexOf(':'))).Trim('[', ']');
                    if (remote == "127.0.0.1" || remote == "::1") continue;
                    if (!byPid.TryGetValue(pid, out var prog))
                    {
                        string path = null, name = null;
                        try { using (var p = Process.GetProcessById(pid)) { name = p.ProcessName; path = p.MainModule.FileName; } }
                        catch (Exception) { }
                        if (name == null) continue;
                        byPid[pid] = prog = new NetProgram { Name = name, Path = path, Trust = IsWindowsCritical(path) ? "System" : "" };
                    }
                    prog.Connections++;
                    if (!prog.Remotes.Contains(remote)) prog.Remotes.Add(remote);
                }
                // One row a program, however many processes it runs.
                snap.Programs = byPid.Values.GroupBy(p => p.Path ?? p.Name, StringComparer.OrdinalIgnoreCase).Select(g =>
                {
                    var first = g.First();
                    first.Connections = g.Sum(p => p.Connections);
                    first.Remotes = g.SelectMany(p => p.Remotes).Distinct().ToList();
                    first.Blocked = first.Path != null && blocked.Contains(first.Path, StringComparer.OrdinalIgnoreCase);
                    return first;
                }).ToList();
                AskAboutNew(snap.Programs);
            }
            snap.BlockedNotRunning = blocked.Where(b => !snap.Programs.Any(p => string.Equals(p.Path, b, StringComparison.OrdinalIgnoreCase)))
                .Select(b => new NetProgram { Name = Path.GetFileName(b), Path = b, Blocked = true, Trust = "" }).ToList();
            _snapshot = snap;
        }

        void AskAboutNew(List<NetProgram> programs)
        {
            if (_known == null) _known = new HashSet<string>(ReadJson<List<string>>(KnownFile) ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
            bool alerts = NetMonSettings.Load().Alerts;
            var fresh = programs.Where(p => p.Path != null && !IsWindowsCritical(p.Path) && _known.Add(p.Path)).ToList();
            if (fresh.Count == 0) return;
            WriteJson(KnownFile, _known.ToList());
            if (alerts) foreach (var p in fresh) Alert("--netmonalert \"" + p.Path + "\"");
        }

        protected override string Answer(string op, string arg)
        {
            // The path goes quoted into netsh's command line: a quote in it would end the argument.
            if (arg != null && arg.IndexOf('"') >= 0) throw new ArgumentException("Not a program path");
            switch (op)
            {
                case "snapshot":
                    return JsonConvert.SerializeObject(_snapshot);
                case "block":
                    if (IsWindowsCritical(arg)) throw new InvalidOperationException("Windows needs this program");
                    Run("netsh", "advfirewall firewall add rule name=\"" + RulePrefix + arg + "\" dir=out action=block program=\"" + arg + "\" enable=yes");
                    var blocked = LoadBlocked();
                    if (!blocked.Contains(arg, StringComparer.OrdinalIgnoreCase)) blocked.Add(arg);
                    WriteJson(BlockedFile, blocked);
                    return "blocked";
                case "allow":
                    var list = LoadBlocked();
                    if (list.RemoveAll(b => string.Equals(b, arg, StringComparison.OrdinalIgnoreCase)) > 0)
                        Run("netsh", "advfirewall firewall delete rule name=\"" + RulePrefix + arg + "\"");
                    WriteJson(BlockedFile, list);
                    return "allowed";
                default:
                    return base.Answer(op, arg);
            }
        }

        static string Run(string exe, string args)
        {
            using (var p = Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true }))
            {
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                if (p.ExitCode != 0) throw new InvalidOperationException(exe + " failed (" + p.ExitCode + ")");
                return output;
            }
        }
    }
}
