/*
 * The registry scan: walks the keys the registry rules name and reports the entries that point at
 * files, folders or keys that no longer exist, and keys left empty. Ignored keys and values are
 * skipped. Each scanner runs one scan; its findings are published per rule as they are found.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Services.AppScanner;
using Services.Interfaces;
using Services.Models;
using Services.Utils;

namespace Services.Scanning
{
    public class RegistryScanner : ScanEngine, IRegistryScanner
    {
        private readonly Publisher<RegistryScanProgressStatus> _status = new Publisher<RegistryScanProgressStatus>();
        private readonly RegistryRepairUtils _registry;
        private uint _scannedKeys;
        private uint _errors;

        public RegistryScanner(ILog logger, ScanExclusions exclusions) : base(logger, exclusions)
        {
            _registry = new RegistryRepairUtils(logger);
        }

        public IDisposable Subscribe(IObserver<RegistryScanProgressStatus> observer) => _status.Subscribe(observer);

        public Task<IEnumerable<RegistryFix>> Scan(IScannerSettings settings, List<RegistryScanRule> rules, CancellationToken cancellationToken)
        {
            return Task.Run(() =>
            {
                var all = new List<RegistryFix>();
                var active = (rules ?? new List<RegistryScanRule>()).Where(r => r.IsActive && IsOptionOn(settings, r.Setting)).ToList();
                for (int i = 0; i < active.Count && !cancellationToken.IsCancellationRequested; i++)
                {
                    var found = new List<RegistryFix>();
                    try
                    {
                        ScanRule(active[i], found, cancellationToken);
                    }
                    catch (Exception ex)
                    {
                        // an unreadable key (no rights, or removed meanwhile) ends that rule only
                        Logger?.Error("[Registry scan] " + active[i].Key, ex);
                    }
                    all.AddRange(found);
                    var live = settings?.progressStatus?.liveStatistics;
                    if (live != null) System.Threading.Interlocked.Add(ref live.live_RegistryErrors, found.Count);
                    StatisticsEngine.CountFound(found);
                    if (found.Count > 0)
                    {
                        Found.Publish(found.Cast<IFix>().ToList());
                        Live.Publish(new LiveStatisticsScanProgressStatus { LiveRegistryErrors = _errors });
                    }
                    Progress.Publish(new ProgressBarScanProgress { ScanProgress = 100f * (i + 1) / active.Count });
                }
                return (IEnumerable<RegistryFix>)all;
            });
        }

        private void ScanRule(RegistryScanRule rule, List<RegistryFix> found, CancellationToken token)
        {
            using (var key = _registry.OpenSubKeyByString(rule.Key, false))
            {
                if (key == null) return;
                switch (rule.Check)
                {
                    case RegistryCheck.ValuesPointToFiles:
                    case RegistryCheck.ValueNamesPointToFiles:
                        Report(rule.Key, rule);
                        foreach (var name in key.GetValueNames())
                        {
                            var target = rule.Check == RegistryCheck.ValueNamesPointToFiles ? name : key.GetValue(name) as string;
                            if (IsMissing(PathOf(target)))
                                Add(found, rule, rule.Key, name, target);
                        }
                        break;
                    default:
                        foreach (var subName in key.GetSubKeyNames())
                        {
                            if (token.IsCancellationRequested) return;
                            var subPath = rule.Key.TrimEnd('\\') + "\\" + subName;
                            Report(subPath, rule);
                            using (var sub = key.OpenSubKey(subName, false))
                            {
                                if (sub == null) continue;
                                var target = sub.GetValue(rule.ValueName ?? "") as string;
                                bool invalid;
                                switch (rule.Check)
                                {
                                    case RegistryCheck.EmptySubKeys:
                                        invalid = sub.ValueCount == 0 && sub.SubKeyCount == 0;
                                        break;
                                    case RegistryCheck.SubKeysPointToKeys:
                                        invalid = !string.IsNullOrEmpty(target) && !KeyExists(target);
                                        break;
                                    default:
                                        invalid = IsMissing(PathOf(target));
                                        break;
                                }
                                if (invalid)
                                    Add(found, rule, subPath, null, target);
                            }
                        }
                        break;
                }
            }
        }

        private void Add(List<RegistryFix> found, RegistryScanRule rule, string key, string valueName, string target)
        {
            if (Exclusions.IsKeyIgnored(key, valueName)) return;
            _errors++;
            found.Add(new RegistryFix(rule.Category, key, valueName, rule.Name ?? ErrorModel.NameOf(rule.Category), target));
            Report(key, rule);
        }

        private void Report(string key, RegistryScanRule rule)
        {
            _status.Publish(new RegistryScanProgressStatus
            {
                CurrentKey = key,
                CurrentlyScannedCategory = rule.Name ?? ErrorModel.NameOf(rule.Category),
                ScannedKeys = ++_scannedKeys,
                ErrorsCount = _errors
            });
        }

        private static bool KeyExists(string progId)
        {
            using (var k = Registry.ClassesRoot.OpenSubKey(progId, false))
                return k != null;
        }

        /// <summary>
        /// The file a registry string names: quoted paths are unquoted, a command line is cut after
        /// the program's extension, an icon or resource index after a comma is dropped. Null when no
        /// full local path can be read from it, so entries like "rundll32.exe" are never reported.
        /// </summary>
        public static string PathOf(string data)
        {
            var s = Environment.ExpandEnvironmentVariables(data ?? "").Trim();
            if (s.StartsWith("\""))
            {
                var end = s.IndexOf('"', 1);
                s = end > 0 ? s.Substring(1, end - 1) : s.Trim('"');
            }
            else
            {
                var m = Regex.Match(s, @"^(.+?\.(exe|dll|ocx|sys|cpl|scr|com|bat|cmd|lnk|hlp|chm|ttf|otf|fon|ttc|wav|msi|ico|vbs|js))(?=$|[\s,])", RegexOptions.IgnoreCase);
                if (m.Success) s = m.Groups[1].Value;
                else if (s.IndexOf(',') > 0) s = s.Substring(0, s.IndexOf(','));
            }
            if (s.StartsWith(@"\??\")) s = s.Substring(4);
            if (s.Length == 0 || s.IndexOfAny(Path.GetInvalidPathChars()) >= 0) return null;
            try
            {
                if (!Path.IsPathRooted(s)) return null;
            }
            catch (ArgumentException) { return null; }
            return s;
        }

        private static bool IsMissing(string path)
        {
            // a network path is never reported: the share may just be offline
            if (path == null || PathProbe.IsNetwork(path)) return false;
            try
            {
                return !File.Exists(path) && !Directory.Exists(path);
            }
            catch (Exception) { return false; }
        }

        public override void Dispose()
        {
            _status.Complete();
            base.Dispose();
        }
    }
}
