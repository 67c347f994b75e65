/*
 * The Secrets Guard, run in-process by the service. While licensed it watches the files where
 * browsers and tools keep passwords, cookies and keys in every user profile. When one is read
 * (its last access time moves) while a program started in the last minutes from outside the
 * Windows and program folders runs, that program is taken as the reader: an alert is stored and
 * DraleRel.exe --secretsalert <id> asks the user. "block" stops the program and cuts its network
 * with a firewall rule, "allow" lets it be; the app asks both through the Handle.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Services.Admin;
using Services.Interfaces;

namespace Services.SecretsGuard
{
    public class SecretsGuardHost : ProtectionHost
    {
        public const int MaxAlerts = 200;
        public static readonly TimeSpan NewProgram = TimeSpan.FromMinutes(5);
        public const string RulePrefix = "DraleRel Secrets Guard block ";

        static readonly string[][] Targets =
        {
            new[] { "passwords", @"AppData\Local\Google\Chrome\User Data\Default\Login Data" },
            new[] { "cookies", @"AppData\Local\Google\Chrome\User Data\Default\Network\Cookies" },
            new[] { "passwords", @"AppData\Local\Microsoft\Edge\User Data\Default\Login Data" },
            new[] { "cookies", @"AppData\Local\Microsoft\Edge\User Data\Default\Network\Cookies" },
            new[] { "keys", @".ssh\id_rsa" },
            new[] { "keys", @".ssh\id_ed25519" },
        };

        private Dictionary<string, DateTime> _access;

        public SecretsGuardHost(Func<bool> licensed, Func<string> appExe, ILog log) : base(licensed, appExe, log) { }

        protected override string Name => "Secrets Guard";

        static string File => Path.Combine(DataRoot, "SecretsGuard", "alerts.json");

        public static SecretsLog Load() => ReadJson<SecretsLog>(File) ?? new SecretsLog();

        public void RequestCheck() => RequestCheck("settings");

        static IEnumerable<string[]> Files()
        {
            string users = Path.GetDirectoryName(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
            if (string.IsNullOrEmpty(users) || !Directory.Exists(users)) yield break;
            foreach (var profile in Directory.GetDirectories(users))
                foreach (var t in Targets)
                {
                    string f = Path.Combine(profile, t[1]);
                    if (System.IO.File.Exists(f)) yield return new[] { t[0], f };
                }
        }

        protected override void Tick()
        {
            var now = Files().ToDictionary(f => f[1], f => System.IO.File.GetLastAccessTimeUtc(f[1]), StringComparer.OrdinalIgnoreCase);
            var kinds = Files().ToDictionary(f => f[1], f => f[0], StringComparer.OrdinalIgnoreCase);
            var read = _access == null ? new List<string>()
                : now.Where(kv => _access.TryGetValue(kv.Key, out var before) && kv.Value > before).Select(kv => kv.Key).ToList();
            _access = now;
            if (read.Count == 0) return;
            foreach (var p in Suspects())
            {
                var alert = new SecretsAlert
                {
                    Id = Guid.NewGuid().ToString("N"), Program = p.Item1, Pid = p.Item2, Trust = "", TimeUtc = DateTime.UtcNow,
                    Read = read.Select(f => new SecretsAlert.SecretRead { Kind = kinds[f], Path = f }).ToList(),
                    FileCreatedUtc = System.IO.File.GetCreationTimeUtc(p.Item1)
                };
                var log = Load();
                log.Alerts.Insert(0, alert);
                log.Alerts = log.Alerts.Take(MaxAlerts).ToList();
                WriteJson(File, log);
                Alert("--secretsalert " + alert.Id);
            }
        }

        /// <summary>Programs started lately from outside the Windows and program folders.</summary>
        IEnumerable<Tuple<string, int>> Suspects()
        {
            var trusted = new[] { Environment.SpecialFolder.Windows, Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 }
                .Select(Environment.GetFolderPath).Where(f => f.Length > 0).ToList();
            var allowed = Load().Alerts.Where(a => a.Decision == "allowed").Select(a => a.Program).ToList();
            foreach (var p in Process.GetProcesses())
            {
                string path = null;
                try
                {
                    if (DateTime.Now - p.StartTime < NewProgram) path = p.MainModule.FileName;
                }
                catch (Exception) { }
                int id = p.Id;
                p.Dispose();
                if (path == null || allowed.Contains(path, StringComparer.OrdinalIgnoreCase)
                    || trusted.Any(t => path.StartsWith(t + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))) continue;
                yield return Tuple.Create(path, id);
            }
        }

        protected override string Answer(string op, string arg)
        {
            var log = Load();
            var alert = log.Alerts.FirstOrDefault(a => a.Id == arg);
            if (alert == null || (op != "block" && op != "allow")) return base.Answer(op, arg);
            string cut = "";
            if (op == "block")
            {
                try { using (var p = Process.GetProcessById(alert.Pid)) if (p.MainModule.FileName == alert.Program) p.Kill(); }
                catch (Exception) { }
                try
                {
                    using (var fw = Process.Start(new ProcessStartInfo("netsh", "advfirewall firewall add rule name=\"" + RulePrefix + alert.Program
                        + "\" dir=out action=block program=\"" + alert.Program + "\" enable=yes") { UseShellExecute = false, CreateNoWindow = true }))
                    {
                        fw.WaitForExit();
                        if (fw.ExitCode == 0) cut = "network";
                    }
                }
                catch (Exception e) { Log?.Warning("[" + Name + "] firewall rule", e); }
            }
            alert.Decision = op == "block" ? "blocked" : "allowed";
            WriteJson(File, log);
            return cut;
        }
    }
}
