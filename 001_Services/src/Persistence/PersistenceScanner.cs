/*
 * Lists the ways programs make themselves start again: the Run and RunOnce values (per user, all
 * users, 32-bit), the Startup folders, scheduled tasks and automatic services outside Windows.
 * Each entry gets flags for what stands out in its command and a trust level: two warning signs
 * make it Dangerous and one Suspicious, whatever signs the program; otherwise the program's own
 * rating counts. Run values, Startup-folder files and tasks can be removed, each kept in the
 * Rescue Center first; a service is left to manual removal.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32.TaskScheduler;
using Services.Models;
using Services.Rescue;
using Services.Scanning;
using Services.StartupManager;
using Services.TrustRating;

namespace Services.Persistence
{
    public class PersistenceScanner
    {
        public const string RunKey = "run key";
        public const string RunOnceKey = "run once";
        public const string StartupFolder = "startup folder";
        public const string Task = "task";
        public const string Service = "service";

        public const string FlagMissing = "Broken entry: the program file is missing";
        public const string FlagTemp = "Runs from a temporary folder";
        public const string FlagScriptHost = "Starts a script host";
        public const string FlagHidden = "Runs in a hidden window";
        public const string FlagEncoded = "Runs an encoded command";

        private static readonly string[][] RunPlaces =
        {
            new[] { "HKCU", @"Software\Microsoft\Windows\CurrentVersion\Run", RunKey },
            new[] { "HKCU", @"Software\Microsoft\Windows\CurrentVersion\RunOnce", RunOnceKey },
            new[] { "HKLM", @"Software\Microsoft\Windows\CurrentVersion\Run", RunKey },
            new[] { "HKLM", @"Software\Microsoft\Windows\CurrentVersion\RunOnce", RunOnceKey },
            new[] { "HKLM", @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Run", RunKey },
        };

        private const string ServicesKey = @"SYSTEM\CurrentControlSet\Services";

        private static readonly string[] ScriptHosts = { "wscript.exe", "cscript.exe", "mshta.exe", "powershell.exe", "pwsh.exe", "regsvr32.exe" };

        public RealRegistryTree Registry { get; set; } = new RealRegistryTree();

        public string[] StartupFolders { get; set; } =
        {
            Environment.GetFolderPath(Environment.SpecialFolder.Startup),
            Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup),
        };

        public bool IncludeTasks { get; set; } = true;

        /// <summary>Where a program that starts with Windows has no business being.</summary>
        public string[] TempFolders { get; set; } =
        {
            Path.GetTempPath(),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Temp"),
        };

        public Func<string, TrustResult> Rate { get; set; } = TrustRatingService.GetTrustRating;

        public List<PersistenceItem> Scan()
        {
            var items = new List<PersistenceItem>();
            foreach (var place in RunPlaces)
                foreach (var name in Registry.ValueNames(place[0], place[1]))
                    items.Add(Item(name, place[2], Registry.GetValue(place[0], place[1], name)?.ToString(), place[0] + "\\" + place[1]));
            foreach (var folder in StartupFolders.Where(f => !string.IsNullOrEmpty(f) && Directory.Exists(f)))
                foreach (var file in Directory.GetFiles(folder).Where(f => !Path.GetFileName(f).Equals("desktop.ini", StringComparison.OrdinalIgnoreCase)))
                    items.Add(Item(Path.GetFileName(file), StartupFolder, file, file));
            if (IncludeTasks)
                items.AddRange(Tasks());
            items.AddRange(Services());
            return items;
        }

        /// <summary>Whether the entry can be removed here; the others are left to the user.</summary>
        public static bool HasRemoval(PersistenceItem item)
        {
            return item != null && (item.Category == RunKey || item.Category == RunOnceKey || item.Category == StartupFolder || item.Category == Task);
        }

        public FixResult RemoveChecked(PersistenceItem item, RescueCenter rescue)
        {
            if (!HasRemoval(item)) return FixResult.Not(CleanSkipReason.ManualRemoval);
            RescueTransaction tx = null;
            try
            {
                tx = rescue?.Begin("spyware", item.Name);
                bool removed;
                if (item.Category == StartupFolder)
                {
                    removed = File.Exists(item.Location);
                    if (removed) { tx?.KeepFile(item.Location); File.Delete(item.Location); }
                }
                else if (item.Category == Task)
                {
                    using (var ts = new TaskService())
                    {
                        var task = ts.GetTask(item.Location);
                        removed = task != null;
                        if (removed) { tx?.Note(item.Location, task.Xml); ts.RootFolder.DeleteTask(item.Location, false); }
                    }
                }
                else
                {
                    int cut = item.Location.IndexOf('\\');
                    string hive = item.Location.Substring(0, cut), path = item.Location.Substring(cut + 1);
                    removed = Registry.GetValue(hive, path, item.Name) != null;
                    if (removed) { tx?.KeepRegistryValue(Registry.FullPath(hive, path), item.Name); Registry.DeleteValue(hive, path, item.Name); }
                }
                if (!removed) { tx?.Discard(); return FixResult.Not(CleanSkipReason.AlreadyClean); }
                tx?.Commit();
                return FixResult.Ok();
            }
            catch (Exception e) when (e is UnauthorizedAccessException || e is System.Security.SecurityException)
            {
                tx?.Discard();
                return FixResult.Not(CleanSkipReason.NeedsAdmin, e.Message);
            }
            catch (Exception e) when (e is IOException || e is ArgumentException || e is TSNotSupportedException)
            {
                tx?.Discard();
                return FixResult.Not(CleanSkipReason.InUse, e.Message);
            }
        }

        private IEnumerable<PersistenceItem> Tasks()
        {
            var found = new List<PersistenceItem>();
            try
            {
                using (var ts = new TaskService())
                    foreach (var t in ts.AllTasks)
                    {
                        if (t.Path.StartsWith(@"\Microsoft\", StringComparison.OrdinalIgnoreCase)) continue;
                        var exec = t.Definition.Actions.OfType<ExecAction>().FirstOrDefault();
                        if (exec == null) continue;
                        found.Add(Item(t.Name, Task, (exec.Path ?? "") + (string.IsNullOrEmpty(exec.Arguments) ? "" : " " + exec.Arguments), t.Path));
                    }
            }
            catch (Exception) { }
            return found;
        }

        // Automatic services (Start 2) of their own or a shared process whose program is outside Windows.
        private IEnumerable<PersistenceItem> Services()
        {
            var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            foreach (var name in Registry.SubKeyNames("HKLM", ServicesKey))
            {
                var key = ServicesKey + "\\" + name;
                if (!(Registry.GetValue("HKLM", key, "Start") is int start) || start != 2) continue;
                if (!(Registry.GetValue("HKLM", key, "Type") is int type) || (type & 0x30) == 0) continue;
                var image = Registry.GetValue("HKLM", key, "ImagePath")?.ToString();
                if (string.IsNullOrEmpty(image)) continue;
                var file = RegistryScanner.PathOf(image);
                if (file != null && !string.IsNullOrEmpty(windows) && file.StartsWith(windows, StringComparison.OrdinalIgnoreCase)) continue;
                yield return Item(name, Service, image, name);
            }
        }

        private PersistenceItem Item(string name, string category, string command, string location)
        {
            var item = new PersistenceItem { Name = name, Category = category, Command = command, Location = location };
            item.File = category == StartupFolder ? location : RegistryScanner.PathOf(command);
            var cmd = (command ?? "").ToLowerInvariant();
            var fileName = item.File == null ? "" : Path.GetFileName(item.File).ToLowerInvariant();
            int warnings = 0;
            if (item.File != null && InTemp(item.File)) { item.Flags.Add(FlagTemp); warnings++; }
            if (ScriptHosts.Contains(fileName)) { item.Flags.Add(FlagScriptHost); warnings++; }
            if (cmd.Contains("-w hidden") || cmd.Contains("-windowstyle hidden") || cmd.Contains("//b")) { item.Flags.Add(FlagHidden); warnings++; }
            if (cmd.Contains(" -enc") || cmd.Contains("-encodedcommand") || cmd.Contains("frombase64string")) { item.Flags.Add(FlagEncoded); warnings++; }
            TrustResult rating = null;
            if (item.File != null)
            {
                rating = Rate?.Invoke(item.File);
                if (rating != null && rating.FileMissing) item.Flags.Add(FlagMissing);
            }
            item.Trust = warnings >= 2 ? TrustLevel.Dangerous
                : warnings == 1 ? (rating?.Level == TrustLevel.Dangerous ? TrustLevel.Dangerous : TrustLevel.Suspicious)
                : rating?.Level ?? TrustLevel.Unknown;
            if (item.Flags.Count > 0) item.Note = string.Join(" · ", item.Flags);
            return item;
        }

        private bool InTemp(string file)
        {
            return TempFolders.Any(t => !string.IsNullOrEmpty(t) && t.TrimEnd('\\', '/').Length > 0
                && file.StartsWith(t.TrimEnd('\\', '/') + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase));
        }
    }
}
