/*
 * Reads the installed programs from the uninstall registry keys (machine 64- and 32-bit, and the
 * current user) and the store apps from the package repository, runs their uninstall, modify or
 * repair commands, and finds what a removed program left behind: its folders and the executables
 * recorded while it was installed, its keys under the user's (or the machine's) Software key and
 * Run values that still start it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Services.Definitions;
using Services.Interfaces;
using Services.Interfaces.Uninstaller;
using Services.Model.Uninstaller;
using Services.Models;
using Services.Models.AdvancedTools.HardwareMonitor;
using Services.Reporsitories;
using Services.Reporsitories.Interfaces;
using Services.Usage;
using Services.Utils;

namespace Services.Uninstaller
{
    /// <summary>
    /// The uninstaller's work without program icons, so the service can load it where there is no
    /// WPF; AppUninstallerService adds the icons for the desktop program.
    /// </summary>
    public class UninstallerService
    {
        public const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
        const string PackagesKey = @"Software\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\AppModel\Repository\Packages";
        const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        /// <summary>Separates a key path from a value name in a registry leftover.</summary>
        public const string ValueSeparator = "|&*%|";
        /// <summary>The name the installer gives the removal-watching service.</summary>
        public const string WatcherServiceName = "DraleRel Uninstaller";

        static readonly TimeSpan UninstallTimeout = TimeSpan.FromMinutes(30);
        static readonly TimeSpan KeyGoneGrace = TimeSpan.FromSeconds(60);

        private readonly ICleanHistroyRepository _cleanHistroyRepository;
        /// <summary>The executables found in each program's folder while it was installed.</summary>
        private readonly Dictionary<InstalledAppModel, List<string>> _appExes = new Dictionary<InstalledAppModel, List<string>>();

        public event EventHandler<UninstallAppsProgressUpdatedEventArgs> UninstallAppsProgressUpdated;

        public UninstallerService(ICleanHistroyRepository cleanHistroyRepository)
        {
            _cleanHistroyRepository = cleanHistroyRepository;
        }

        #region Installed programs

        public List<InstalledAppModel> GetInstalledApps()
        {
            var apps = new List<InstalledAppModel>();
            ReadUninstallKeys(RegistryHive.LocalMachine, RegistryView.Registry64, apps);
            ReadUninstallKeys(RegistryHive.LocalMachine, RegistryView.Registry32, apps);
            ReadUninstallKeys(RegistryHive.CurrentUser, RegistryView.Default, apps);
            // Both machine views are the same key on a 32-bit system.
            return apps.Distinct().ToList();
        }

        private static void ReadUninstallKeys(RegistryHive hive, RegistryView view, List<InstalledAppModel> apps)
        {
            try
            {
                using (var baseKey = RegistryKey.OpenBaseKey(hive, view))
                using (var uninstall = baseKey.OpenSubKey(UninstallKey))
                {
                    if (uninstall == null) return;
                    foreach (var name in uninstall.GetSubKeyNames())
                    {
                        try
                        {
                            using (var key = uninstall.OpenSubKey(name))
                            {
                                var app = key == null ? null : ReadApp(key);
                                if (app == null) continue;
                                app.RegistryKey = baseKey.Name + "\\" + UninstallKey + "\\" + name;
                                app.RegistryView = view;
                                apps.Add(app);
                            }
                        }
                        catch (Exception) { }
                    }
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// An entry the Programs list would show: it has a name and an uninstall command, and is
        /// neither a system component nor an update of another entry.
        /// </summary>
        internal static InstalledAppModel ReadApp(RegistryKey key)
        {
            var name = (key.GetValue("DisplayName") as string)?.Trim();
            var uninstallString = key.GetValue("UninstallString") as string;
            if (string.IsNullOrEmpty(name) || string.IsNullOrWhiteSpace(uninstallString)) return null;
            if (AsInt(key.GetValue("SystemComponent")) == 1 || key.GetValue("ParentKeyName") != null) return null;

            bool msi = AsInt(key.GetValue("WindowsInstaller")) == 1;
            var installLocation = Unquote(key.GetValue("InstallLocation") as string);
            var iconPath = IconFile(key.GetValue("DisplayIcon") as string);
            var uninstallInfo = UninstallExeInfo.Parse(uninstallString);
            var app = new InstalledAppModel
            {
                Name = name,
                Version = key.GetValue("DisplayVersion") as string,
                Publisher = (key.GetValue("Publisher") as string)?.Trim(),
                InstallLocation = installLocation,
                IconPath = iconPath,
                InstallDate = InstallDateOf(key.GetValue("InstallDate") as string),
                Description = key.GetValue("Comments") as string,
                Website = (key.GetValue("URLInfoAbout") as string) ?? (key.GetValue("HelpLink") as string),
                // EstimatedSize is in kilobytes.
                Size = Math.Max(0L, (long)(uint)AsInt(key.GetValue("EstimatedSize")) * 1024L),
                UninstallString = uninstallString,
                UninstallInfo = uninstallInfo,
                RealUninstallPath = uninstallInfo?.UninstallExePath,
            };
            var code = msi ? ProductCode(uninstallString) ?? ProductCode(key.Name) : null;
            if (code != null)
            {
                app.UninstallInfo = new UninstallExeInfo { UninstallExePath = "MsiExec.exe", UninstallParams = "/X" + code };
                app.ModifyInfo = new UninstallExeInfo { UninstallExePath = "MsiExec.exe", UninstallParams = "/I" + code };
                app.RepairInfo = new UninstallExeInfo { UninstallExePath = "MsiExec.exe", UninstallParams = "/fa" + code };
            }
            else
            {
                app.ModifyInfo = UninstallExeInfo.Parse(key.GetValue("ModifyPath") as string);
            }
            app.CanModify = AsInt(key.GetValue("NoModify")) != 1 && app.ModifyInfo != null;
            app.CanRepair = AsInt(key.GetValue("NoRepair")) != 1 && app.RepairInfo != null;
            app.Path = !string.IsNullOrEmpty(installLocation) ? installLocation.TrimEnd('\\')
                : FolderOf(iconPath) ?? FolderOf(app.RealUninstallPath);
            return app;
        }

        public List<InstalledAppModel> GetInstalledMetroApps()
        {
            var apps = new List<InstalledAppModel>();
            try
            {
                using (var packages = Registry.CurrentUser.OpenSubKey(PackagesKey))
                {
                    if (packages == null) return apps;
                    foreach (var fullName in packages.GetSubKeyNames())
                    {
                        using (var key = packages.OpenSubKey(fullName))
                        {
                            var name = key?.GetValue("DisplayName") as string;
                            var folder = key?.GetValue("PackageRootFolder") as string;
                            // Frameworks and system packages have no folder of their own under WindowsApps.
                            if (string.IsNullOrEmpty(folder) || folder.IndexOf("WindowsApps", StringComparison.OrdinalIgnoreCase) < 0) continue;
                            var parts = fullName.Split('_');
                            if (string.IsNullOrEmpty(name) || name.StartsWith("@")) name = parts[0];
                            apps.Add(new InstalledAppModel
                            {
                                Name = name,
                                Version = parts.Length > 1 ? parts[1] : null,
                                Publisher = parts.Length > 4 ? parts[parts.Length - 1] : null,
                                InstallLocation = folder,
                                Path = folder,
                                IsMetroApp = true,
                                RegistryKey = fullName,
                                InstallDate = SafeCreationTime(folder),
                                UninstallString = "powershell.exe -NoProfile -Command Remove-AppxPackage -Package " + fullName,
                                UninstallInfo = new UninstallExeInfo { UninstallExePath = "powershell.exe", UninstallParams = "-NoProfile -Command Remove-AppxPackage -Package " + fullName },
                            });
                        }
                    }
                }
            }
            catch (Exception) { }
            return apps;
        }

        /// <summary>The last use the evidence shows, where it shows one.</summary>
        public static void FillLastUse(List<InstalledAppModel> apps, LastUsedSources sources = null)
        {
            try
            {
                sources = sources ?? LastUsedSources.Load();
                foreach (var app in apps)
                    app.LastUseTime = sources.Decide(sources.For(app.Path, false, false)).When;
            }
            catch (Exception) { }
        }

        public List<WindowsService> GetInstalledServices()
        {
            return ServiceController.GetServices()
                .Select(s => new WindowsService { Name = s.DisplayName, Status = s.Status })
                .ToList();
        }

        /// <summary>The bytes of every file below a folder; folders that cannot be read count as empty.</summary>
        public static long ComputeSize(string path)
        {
            long size = 0;
            if (string.IsNullOrEmpty(path) || !Directory.Exists(path)) return 0;
            var pending = new Stack<string>();
            pending.Push(path);
            while (pending.Count > 0)
            {
                var dir = pending.Pop();
                try
                {
                    foreach (var f in new DirectoryInfo(dir).EnumerateFiles()) size += f.Length;
                    foreach (var d in Directory.EnumerateDirectories(dir)) pending.Push(d);
                }
                catch (Exception) { }
            }
            return size;
        }

        #endregion

        #region Uninstall

        public Task UninstallApps(List<InstalledAppModel> apps, Operation operation, UninstallOperationType operationType, CancellationToken token, ILog logger, IApplicationSettings settings, Func<bool> askForceRemoval)
        {
            return Task.Run(() =>
            {
                for (int i = 0; i < apps.Count; i++)
                {
                    if (token.IsCancellationRequested) break;
                    var app = apps[i];
                    Report(app, i + 1, apps.Count, UninstallAppStatus.Uninstalling);
                    var status = RunCommand(app, operation, token, logger);

                    if (operation != Operation.Uninstall)
                    {
                        Report(app, i + 1, apps.Count, status);
                        continue;
                    }
                    // A full uninstall whose uninstaller failed may remove the entry by force, if the user agrees.
                    if (status == UninstallAppStatus.UninstallingFailed && operationType == UninstallOperationType.FullUninstall
                        && !token.IsCancellationRequested && askForceRemoval != null && askForceRemoval())
                    {
                        status = Uninstall(app.Path, app.RealUninstallPath, app.Name) ? UninstallAppStatus.Uninstalled : status;
                    }
                    Report(app, i + 1, apps.Count, status);
                    if (status != UninstallAppStatus.Uninstalled) continue;

                    var leftovers = ScanUninstalledApp(app);
                    Report(app, i + 1, apps.Count, UninstallAppStatus.Cleaning, app.Path, leftovers);
                    if (operationType == UninstallOperationType.FullUninstall)
                        RemoveLeftovers(app, i + 1, apps.Count, leftovers, settings?.FileDeleteOption ?? ShredType.SimpleDeletion, logger, token);
                }
            });
        }

        /// <summary>Runs the program's own command and waits for it, and for an uninstall, for its entry to go.</summary>
        private UninstallAppStatus RunCommand(InstalledAppModel app, Operation operation, CancellationToken token, ILog logger)
        {
            var info = operation == Operation.Modify ? app.ModifyInfo : operation == Operation.Repair ? app.RepairInfo : app.UninstallInfo;
            if (info == null || string.IsNullOrEmpty(info.UninstallExePath)) return UninstallAppStatus.UninstallingFailed;
            var started = DateTime.UtcNow;
            try
            {
                using (var process = Process.Start(new ProcessStartInfo(info.UninstallExePath, info.UninstallParams ?? "") { UseShellExecute = true }))
                {
                    while (process != null && !process.WaitForExit(1000))
                    {
                        if (token.IsCancellationRequested) return UninstallAppStatus.UninstallingFailed;
                        if (DateTime.UtcNow - started > UninstallTimeout) return UninstallAppStatus.UninstalledTimeout;
                    }
                    if (operation != Operation.Uninstall)
                        return process == null || process.ExitCode == 0 ? UninstallAppStatus.Uninstalled : UninstallAppStatus.UninstallingFailed;
                }
            }
            catch (Exception e)
            {
                logger?.Error("[Uninstaller] could not start " + info.UninstallExePath, e);
                return UninstallAppStatus.UninstallingFailed;
            }
            // Many uninstallers hand over to a copy of themselves and exit at once, so the entry
            // is watched a while longer.
            var exited = DateTime.UtcNow;
            while (IsInstalled(app))
            {
                if (token.IsCancellationRequested || DateTime.UtcNow - exited > KeyGoneGrace) return UninstallAppStatus.UninstallingFailed;
                Thread.Sleep(2000);
            }
            return UninstallAppStatus.Uninstalled;
        }

        private bool IsInstalled(InstalledAppModel app)
        {
            return (app.IsMetroApp ? GetInstalledMetroApps() : GetInstalledApps()).Contains(app);
        }

        private void RemoveLeftovers(InstalledAppModel app, int current, int total, List<FileFix> leftovers, ShredType shredType, ILog logger, CancellationToken token)
        {
            var shredder = new FileShred.FileShredService();
            shredder.Subscribe(p => Report(app, current, total, UninstallAppStatus.CleaningFile, p.CurrentFile));
            var fileRepair = new FileErrorRepairUtils(logger, shredder, _cleanHistroyRepository);
            foreach (var fix in leftovers)
            {
                if (token.IsCancellationRequested) break;
                try
                {
                    fileRepair.genericDeleteFile(new FileErrorItem
                    {
                        ErrorId = (int)fix.ErrorType, Issue = "Application Files", Category = "Application Files", RootCategory = "Uninstaller",
                        FileName = fix.FileName, FolderName = fix.FolderName, IncludeSubFolders = fix.IncludeSubFolders, ShouldFix = true,
                    }, false, shredType);
                }
                catch (Exception e) { logger?.Error("[Uninstaller] leftover not removed: " + fix.FolderName, e); }
            }
            if (token.IsCancellationRequested) return;
            var history = new List<ScanCleanHistoryItem>();
            var registryRepair = new RegistryRepairUtils(logger);
            foreach (var key in ScanAppRegistryLeftovers(app, null, true, true))
            {
                try
                {
                    var parts = key.Split(new[] { ValueSeparator }, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length == 2) registryRepair.DeleteRegistryValue(parts[0], parts[1]);
                    else registryRepair.DeleteRegistryKey(key);
                    history.Add(new ScanCleanHistoryItem { Type = ScanCleanHistoryItemType.Registry, Name = key, Category = "Application Files", RootCategory = "Uninstaller" });
                }
                catch (Exception e) { logger?.Error("[Uninstaller] registry leftover not removed: " + key, e); }
            }
            try { if (history.Count > 0) _cleanHistroyRepository?.InsertCleanItems(history); }
            catch (Exception e) { logger?.Error("[Uninstaller] clean history not saved", e); }
        }

        private void Report(InstalledAppModel app, int current, int total, UninstallAppStatus status, string cleanFile = null, List<FileFix> fixes = null)
        {
            UninstallAppsProgressUpdated?.Invoke(this, new UninstallAppsProgressUpdatedEventArgs
            {
                App = app,
                CurrentApp = current,
                TotalApps = total,
                Status = status,
                CleanOnly = status == UninstallAppStatus.Cleaning || status == UninstallAppStatus.CleaningFile,
                CurrentCleanFile = cleanFile,
                FileFixes = fixes,
            });
        }

        /// <summary>
        /// Forced removal: deletes the uninstall entries of the named program that live in the
        /// given folder or start the given uninstaller. Its files are left where they are.
        /// </summary>
        public bool Uninstall(string installPath, string uninstallPath, string name)
        {
            bool removed = false;
            foreach (var app in GetInstalledApps().Where(a => a.Name == name))
            {
                bool samePlace = (!string.IsNullOrEmpty(installPath) && SamePath(app.Path, installPath))
                    || (!string.IsNullOrEmpty(uninstallPath) && SamePath(app.RealUninstallPath, uninstallPath))
                    || (string.IsNullOrEmpty(installPath) && string.IsNullOrEmpty(uninstallPath));
                if (!samePlace) continue;
                var hive = app.RegistryKey.StartsWith("HKEY_CURRENT_USER", StringComparison.OrdinalIgnoreCase) ? RegistryHive.CurrentUser : RegistryHive.LocalMachine;
                try
                {
                    using (var baseKey = RegistryKey.OpenBaseKey(hive, app.RegistryView))
                        baseKey.DeleteSubKeyTree(app.RegistryKey.Substring(app.RegistryKey.IndexOf('\\') + 1), false);
                    removed = true;
                }
                catch (Exception) { }
            }
            return removed;
        }

        /// <summary>Runs the program's own uninstaller and tells whether its entry is gone afterwards.</summary>
        public bool GetAppModuleFromUninstaller(InstalledAppModel app, string name)
        {
            var target = app ?? GetInstalledApps().FirstOrDefault(a => a.Name == name);
            return target != null && RunCommand(target, Operation.Uninstall, CancellationToken.None, null) == UninstallAppStatus.Uninstalled;
        }

        public void StartUninstallerService()
        {
            using (var service = new ServiceController(WatcherServiceName))
            {
                if (service.Status == ServiceControllerStatus.Stopped || service.Status == ServiceControllerStatus.StopPending)
                    service.Start();
            }
        }

        /// <summary>Stops the watching service; one that is not installed or already stopped is left alone.</summary>
        public void StopUninstallerService()
        {
            try
            {
                using (var service = new ServiceController(WatcherServiceName))
                {
                    if (service.Status == ServiceControllerStatus.Running || service.Status == ServiceControllerStatus.StartPending)
                        service.Stop();
                }
            }
            catch (Exception) { }
        }

        #endregion

        #region Leftovers

        /// <summary>Records the executables in the program's folder, so they can be looked for once it is removed.</summary>
        public void SetAppExiles(InstalledAppModel app)
        {
            var exes = new List<string>();
            if (!string.IsNullOrEmpty(app.Path) && Directory.Exists(app.Path))
            {
                try { exes.AddRange(Directory.EnumerateFiles(app.Path, "*.exe", SearchOption.TopDirectoryOnly)); }
                catch (Exception) { }
            }
            if (!string.IsNullOrEmpty(app.IconPath) && app.IconPath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                exes.Add(app.IconPath);
            lock (_appExes) _appExes[app] = exes.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// The folders a removed program left: its install folder, the folders of its recorded
        /// executables, and folders named after it (or its publisher and it) in the program and
        /// data folders. Each folder that still exists becomes one fix with its files and size.
        /// </summary>
        public List<FileFix> ScanUninstalledApp(InstalledAppModel app)
        {
            var folders = new List<string>();
            Action<string> add = f =>
            {
                if (string.IsNullOrEmpty(f)) return;
                f = f.Trim().TrimEnd('\\', '/');
                if (IsProtectedFolder(f) || !Directory.Exists(f)) return;
                // A folder inside one already listed is covered by it.
                if (folders.Any(o => SamePath(o, f) || IsBelow(f, o))) return;
                folders.RemoveAll(o => IsBelow(o, f));
                folders.Add(f);
            };
            add(app.InstallLocation);
            add(app.Path);
            List<string> exes;
            lock (_appExes) _appExes.TryGetValue(app, out exes);
            foreach (var exe in exes ?? new List<string>())
                if (File.Exists(exe)) add(Path.GetDirectoryName(exe));
            foreach (var root in DataRoots())
                foreach (var name in NamesOf(app))
                {
                    add(Path.Combine(root, name));
                    if (!string.IsNullOrEmpty(app.Publisher)) add(Path.Combine(root, SafeName(app.Publisher), name));
                }

            return folders.Select(f =>
            {
                uint count = 0;
                try { count = (uint)Directory.EnumerateFiles(f, "*", SearchOption.AllDirectories).Count(); }
                catch (Exception) { }
                return new FileFix(ErrorTypes.LeftoverFile, "*.*", f, "Application Files", app.Name + " leftover folder", count, (ulong)ComputeSize(f), true);
            }).ToList();
        }

        /// <summary>
        /// The keys a removed program left under Software (HKEY_USERS\userHive, or the current user
        /// when no hive is named; and the machine, 64- and 32-bit), and the Run values that still
        /// start a file in its folder, as "key|&amp;*%|value".
        /// </summary>
        public List<string> ScanAppRegistryLeftovers(InstalledAppModel app, string userHiveName, bool scanUser, bool scanMachine)
        {
            var found = new List<string>();
            if (scanUser)
            {
                if (string.IsNullOrEmpty(userHiveName))
                    ScanSoftwareKey(Registry.CurrentUser, "Software", app, found);
                else
                    ScanSoftwareKey(Registry.Users, userHiveName + "\\Software", app, found);
            }
            if (scanMachine)
            {
                ScanSoftwareKey(Registry.LocalMachine, "SOFTWARE", app, found);
                ScanSoftwareKey(Registry.LocalMachine, @"SOFTWARE\WOW6432Node", app, found);
            }
            return found.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        private static void ScanSoftwareKey(RegistryKey root, string softwarePath, InstalledAppModel app, List<string> found)
        {
            try
            {
                using (var software = root.OpenSubKey(softwarePath))
                {
                    if (software == null) return;
                    var prefix = root.Name + "\\" + softwarePath + "\\";
                    var names = NamesOf(app).ToList();
                    foreach (var name in names)
                        using (var k = software.OpenSubKey(name))
                            if (k != null) found.Add(prefix + name);
                    if (!string.IsNullOrEmpty(app.Publisher))
                    {
                        var publisher = SafeName(app.Publisher);
                        using (var pk = software.OpenSubKey(publisher))
                        {
                            if (pk != null)
                                foreach (var name in names)
                                    using (var k = pk.OpenSubKey(name))
                                        if (k != null) found.Add(prefix + publisher + "\\" + name);
                        }
                    }
                    var folder = app.Path;
                    if (string.IsNullOrEmpty(folder)) return;
                    using (var run = software.OpenSubKey(RunKey.Substring("Software\\".Length)))
                    {
                        if (run == null) return;
                        foreach (var valueName in run.GetValueNames())
                        {
                            var command = run.GetValue(valueName) as string;
                            var exe = UninstallExeInfo.Parse(command)?.UninstallExePath;
                            if (!string.IsNullOrEmpty(exe) && (IsBelow(exe, folder) || SamePath(Path.GetDirectoryName(exe), folder)))
                                found.Add(prefix + RunKey.Substring("Software\\".Length) + ValueSeparator + valueName);
                        }
                    }
                }
            }
            catch (Exception) { }
        }

        #endregion

        #region Helpers

        /// <summary>The names a program's folders and keys go by: its name, and its name without version or bitness.</summary>
        internal static IEnumerable<string> NamesOf(InstalledAppModel app)
        {
            var name = SafeName(app.Name);
            if (string.IsNullOrEmpty(name)) yield break;
            yield return name;
            var shortName = Regex.Replace(name, @"\s*\(.*?\)", "");
            shortName = Regex.Replace(shortName, @"\s+v?\d+(\.\d+)*\S*$", "", RegexOptions.IgnoreCase).Trim();
            if (shortName.Length > 1 && shortName != name) yield return shortName;
        }

        private static IEnumerable<string> DataRoots()
        {
            var folders = new[]
            {
                Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86,
                Environment.SpecialFolder.CommonApplicationData, Environment.SpecialFolder.ApplicationData,
                Environment.SpecialFolder.LocalApplicationData,
            };
            return folders.Select(Environment.GetFolderPath).Where(p => !string.IsNullOrEmpty(p)).Distinct();
        }

        /// <summary>Drive roots, the data roots themselves and the Windows and user folders are never leftovers.</summary>
        private static bool IsProtectedFolder(string folder)
        {
            var full = SafeFull(folder);
            if (full == null || Path.GetPathRoot(full) == full || Path.GetPathRoot(full).TrimEnd('\\', '/') == full) return true;
            var roots = DataRoots().Concat(new[]
            {
                Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                Environment.GetFolderPath(Environment.SpecialFolder.System),
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles),
            });
            return roots.Any(r => !string.IsNullOrEmpty(r) && (SamePath(r, full) || IsBelow(r, full)));
        }

        private static string SafeName(string name)
        {
            if (name == null) return null;
            foreach (var c in Path.GetInvalidFileNameChars()) name = name.Replace(c.ToString(), "");
            return name.Trim();
        }

        private static string SafeFull(string path)
        {
            try { return Path.GetFullPath(path).TrimEnd('\\', '/'); }
            catch (Exception) { return null; }
        }

        private static bool SamePath(string a, string b)
        {
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return false;
            return string.Equals(SafeFull(a), SafeFull(b), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>True when path lies inside folder (not the folder itself).</summary>
        private static bool IsBelow(string path, string folder)
        {
            var p = SafeFull(path);
            var f = SafeFull(folder);
            if (p == null || f == null) return false;
            return p.Length > f.Length + 1 && p.StartsWith(f, StringComparison.OrdinalIgnoreCase)
                && (p[f.Length] == Path.DirectorySeparatorChar || p[f.Length] == '\\' || p[f.Length] == '/');
        }

        private static string FolderOf(string file)
        {
            if (string.IsNullOrEmpty(file)) return null;
            try { return Path.GetDirectoryName(file); }
            catch (Exception) { return null; }
        }

        /// <summary>"\"C:\x\app.exe\",0" gives C:\x\app.exe.</summary>
        protected internal static string IconFile(string displayIcon)
        {
            if (string.IsNullOrWhiteSpace(displayIcon)) return null;
            var s = displayIcon.Trim();
            int comma = s.LastIndexOf(',');
            if (comma > 0 && int.TryParse(s.Substring(comma + 1).Trim(), out _)) s = s.Substring(0, comma);
            return Unquote(s);
        }

        private static string Unquote(string s)
        {
            return string.IsNullOrWhiteSpace(s) ? null : s.Trim().Trim('"').Trim();
        }

        private static string ProductCode(string text)
        {
            var m = Regex.Match(text ?? "", @"\{[0-9A-Fa-f\-]{36}\}");
            return m.Success ? m.Value : null;
        }

        private static DateTime InstallDateOf(string yyyymmdd)
        {
            DateTime d;
            return DateTime.TryParseExact(yyyymmdd ?? "", "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out d) ? d : DateTime.MinValue;
        }

        private static DateTime SafeCreationTime(string folder)
        {
            try { return Directory.GetCreationTime(folder); }
            catch (Exception) { return DateTime.MinValue; }
        }

        private static int AsInt(object value)
        {
            if (value is int i) return i;
            int parsed;
            return int.TryParse(value as string, out parsed) ? parsed : 0;
        }

        #endregion
    }
}
