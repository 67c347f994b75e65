/*
 * Builds the view models for five tool screens: Bloatware Remover, File Recovery, Anti-Tracking,
 * File Shredder and Drive Shredder. Each Build method returns a view model whose commands close
 * over a service instance and local variables. Slow work such as scans, removals and shredding
 * runs through Task.Run or RunLow, and its results are passed to Run before they touch view models
 * or Current. Outcomes are reported with Tell and followed by a call to Refresh. The fields
 * _autostart, _bloatSizes and _shredFiles outlive a single build, so later opens reuse what
 * earlier ones gathered.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Prism.Commands;
using Services;
using Services.Antispyware;
using Services.FileRecovery;
using Services.Bloatware;
using Services.Interfaces;
using Services.Localization;
using Services.Models;
using Services.AntiTracking;
using FennoLin.ViewModels.NewUi.Live;
using FennoLin.ViewModels.NewUi.Screens;

namespace FennoLin.ViewModels.NewUi.Live
{
    public partial class NewUiController
    {
        // Bloatware Remover: lists the preinstalled apps, then refreshes the
        // start-up and size details in the background.
        private object BuildBloatware()
        {
            // This first, fast scan reads only cached data, so nothing slow runs before the screen
            // appears.
            var svc = new BloatwareService();
            List<string> known = _autostart;                                   // empty until the scan has run
            svc.StartupFiles = () => known ?? new List<string>();
            // A null folder, or a folder not yet in _bloatSizes, counts as 0 bytes, so a first
            // open can show zero sizes until the background pass below fills them in.
            svc.FolderSize = f => f != null && _bloatSizes.TryGetValue(f, out var b) ? b : 0;
            var apps = svc.Scan();
            _bloatCount = apps.Count;

            // The summary figures come from the first scan; the background pass later overwrites
            // StartWithWindows and Space.
            var vm = new BloatwareViewModel
            {
                BackCommand     = BackCommand,
                NeverOpened     = apps.Count(a => a.LastUsed == null).ToString(),
                Space           = FormatBytes(apps.Sum(a => a.SizeBytes)),
                StartWithWindows = apps.Count(a => a.StartsWithWindows).ToString(),
            };

            // Each row is paired with its group key so BloatGroup.Build can sort rows into groups;
            // a size of 0 shows as an empty cell rather than "0".
            var rows    = apps.Select(a => new KeyValuePair<string, BloatRow>(a.Group, new BloatRow
            {
                Data       = a,
                Name       = a.Name,
                Detail     = a.Detail,
                Source     = BloatSource(a.Source),
                LastUsed   = a.LastUsed == null ? Loc.T("Tools.Bloatware.NeverOpened") : Ago(a.LastUsed),
                Size       = a.SizeBytes > 0 ? FormatBytes(a.SizeBytes) : "",
            })).ToList();

            vm.Groups = BloatGroup.Build(rows);
            // The loop below works over this list, not over vm.Apps, so it touches exactly the
            // rows built here.
            var bloatRows = vm.Apps.ToList();                                  // kept so the recount sees fresh numbers

            // The autostart list and the folder sizes are slow to read, so they
            // are fetched off the UI thread and kept for later opens.
            RunLow(ThreadPriority.BelowNormal, () =>
            {
                List<string> fresh;
                // If reading the autostart list throws, the error is logged and nothing changes:
                // _autostart and the rows keep their earlier values.
                try { fresh = AutostartTargets.Get(false).ToList(); }
                catch (Exception e) { Log("bloatware autostart", e); return; }
                _autostart = fresh;

                // Matched to the rows by name and source rather than by index.
                var again = new BloatwareService
                {
                    StartupFiles = () => fresh,
                    FolderSize   = BloatFolderSize,
                }.Scan();

                // The second scan's results are copied into the same BloatApp objects held in
                // Data, so a later Remove works on the fresh start-up and size values. An app
                // missing from the second scan keeps its old values, and if two apps share a name
                // and source, the first match wins.
                Run(() =>
                {
                    foreach (var r in bloatRows)
                    {
                        var old = (BloatApp)r.Data;
                        var now = again.FirstOrDefault(x => x.Name == old.Name && x.Source == old.Source);
                        if (now == null) continue;
                        old.StartsWithWindows = now.StartsWithWindows;
                        old.Detail            = now.Detail;
                        old.SizeBytes         = now.SizeBytes;
                        r.Detail = now.Detail;
                        r.Size   = now.SizeBytes > 0 ? FormatBytes(now.SizeBytes) : "";
                    }

                    // The totals are recounted from the rows. For example, sizes of 200 MB, 0 and
                    // 50 MB give a Space of 250 MB.
                    vm.StartWithWindows = bloatRows.Count(r => ((BloatApp)r.Data).StartsWithWindows).ToString();
                    vm.Space            = FormatBytes(bloatRows.Sum(r => ((BloatApp)r.Data).SizeBytes));
                });
            });

            vm.RemoveCommand = new DelegateCommand(() =>
            {
                // Only checked rows are removed. With none checked, or if the confirmation is
                // declined, nothing happens.
                var sel = vm.Apps.Where(r => r.IsChecked).Select(r => (BloatApp)r.Data).ToList();
                if (sel.Count == 0) return;
                if (!Confirm(Loc.P("Tools.Bloatware.RemoveConfirm", sel.Count), "DraleRel")) return;

                // Desktop programs are removed machine-wide and need admin rights.
                if (sel.Any(a => !a.IsStore) && !AdminOrRestart("Options.Admin.MachineWide", "bloatware", "Bloatware Remover desktop programs")) return;

                // Removal uses the service from the first scan. If the task faults, every selected
                // app counts as failed; otherwise each result whose Item2 is false counts. For
                // example, 5 selected with 2 false gives SomeFailed(2, 3).
                Task.Run(() => svc.Remove(sel)).ContinueWith(t => Run(() =>
                {
                    var failed = t.IsFaulted ? sel.Count : t.Result.Count(x => !x.Item2);
                    Tell(failed == 0
                        ? Loc.P("Tools.Bloatware.Removed", sel.Count)
                        : Loc.P("Tools.Bloatware.SomeFailed", failed, sel.Count - failed));
                    Refresh();
                }));
            });

            return vm;
        }

        /// <summary>
        /// Only the two known source tokens are translated; any other token is shown unchanged.
        /// </summary>
        private static string BloatSource(string token)
        {
            switch (token)
            {
                case "PC maker": return Loc.T("Tools.Bloatware.Source.PcMaker");
                case "Windows":  return Loc.T("Tools.Bloatware.Source.Windows");
            }
            return token;
        }

        // File Recovery: scans an NTFS drive for deleted files and writes the
        // chosen ones to a folder on another drive.
        private object BuildFileRecovery()
        {
            var vm = new FileRecoveryViewModel { BackCommand = BackCommand };
            // Only drives that are ready, NTFS, and fixed or removable are offered, named without
            // the trailing backslash, for example "C:".
            vm.Drives = DriveInfo.GetDrives()
                .Where(d => d.IsReady && d.DriveFormat == "NTFS" &&
                            (d.DriveType == DriveType.Fixed || d.DriveType == DriveType.Removable))
                .Select(d => d.Name.TrimEnd('\\')).ToList();
            vm.Filters.Add(new TabInfo { Name = Loc.T("Tools.Recovery.Filter.All"), IsActive = true });
            vm.ScanCommand = new DelegateCommand(() =>
            {
                if (vm.Drives.Count == 0) return;
                // DriveIndex is clamped into range. With two drives, an index of 5 selects the
                // second drive and an index of -1 selects the first.
                var letter = vm.Drives[Math.Max(0, Math.Min(vm.DriveIndex, vm.Drives.Count - 1))];
                var progress = new ScanningViewModel
                {
                    Heading         = Loc.T("Tools.Recovery.Looking"),
                    CurrentCategory = Loc.F("Tools.Recovery.Category", letter),
                    Categories      = new List<ScanCategoryRow>(),
                };
                var cts = new System.Threading.CancellationTokenSource();
                // Cancel sets the token and returns to the drive screen at once, without waiting
                // for the scan to stop.
                progress.CancelCommand = new DelegateCommand(() => { cts.Cancel(); Go("filerecovery", false, false); });
                Current = new ScreenHolder { Key = "filerecovery", Screen = progress };

                // The service is created and disposed inside the task. A progress of 0.473 is
                // shown as 47. The scan also receives 100000 as its last argument.
                Task.Run(() =>
                {
                    using (var svc = new NtfsRecoveryService(letter))
                        return svc.ScanDeleted(cts.Token,
                            p  => Run(() => progress.Percent = Math.Round(p * 100)),
                            100000);
                }).ContinueWith(t => Run(() =>
                {
                    // A result is dropped if the scan was cancelled or the user has moved to
                    // another screen, so a late result never replaces a screen the user chose.
                    if (cts.IsCancellationRequested || !ReferenceEquals(Current?.Screen, progress)) return;
                    if (t.IsFaulted)
                    {
                        Go("filerecovery", false, false);
                        Tell(Loc.F("Tools.Recovery.ReadFailed", letter, t.Exception?.InnerException?.Message));
                        return;
                    }
                    // The results screen is a new view model that carries over the drive list,
                    // index and scan command, so a new scan can start from it.
                    var res = new FileRecoveryViewModel { BackCommand = BackCommand, Drives = vm.Drives, DriveIndex = vm.DriveIndex, ScanCommand = vm.ScanCommand };
                    res.Filters.Add(new TabInfo { Name = Loc.T("Tools.Recovery.Filter.All"), Count = t.Result.Count.ToString(), IsActive = true });
                    // The files are ordered by Chance ascending, then by newest Modified first,
                    // and only the first 2000 are listed. The filter count still shows the full
                    // number found.
                    foreach (var f in t.Result.OrderBy(f => f.Chance).ThenByDescending(f => f.Modified).Take(2000))
                        res.Files.Add(new RecoverRow
                        {
                            Data      = f,
                            Name      = f.Name,
                            Folder    = f.Folder,
                            Size      = FormatBytes(f.Size),
                            Deleted   = f.Modified == null ? "" : ToolsDate(f.Modified.Value),
                            ChanceKind = f.Chance.ToString(),
                            Chance    = ChanceText(f.Chance.ToString()),
                        });
                    res.RecoverCommand = new DelegateCommand(() =>
                    {
                        var rows = res.Files.Where(x => x.IsChecked).Select(x => (DeletedFile)x.Data).ToList();
                        if (rows.Count == 0) return;
                        // The chosen folder must pass IsSafeTarget against the scanned drive's
                        // root, for example "C:\"; otherwise the user is told to pick another
                        // drive and nothing is written.
                        using (var dlg = new System.Windows.Forms.FolderBrowserDialog { Description = Loc.F("Tools.Recovery.ChooseTarget", letter) })
                        {
                            if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
                            if (!NtfsRecoveryService.IsSafeTarget(letter + "\\", dlg.SelectedPath)) { Tell(Loc.T("Tools.Recovery.OtherDrive")); return; }
                            // Each file is recovered on its own, so a failure skips only that
                            // file. A null result or an exception counts as not recovered, and the
                            // message reports the chosen count, the recovered count and the
                            // folder.
                            int done = 0;
                            using (var svc = new NtfsRecoveryService(letter))
                                foreach (var f in rows)
                                    try { if (svc.Recover(f, dlg.SelectedPath) != null) done++; }
                                    catch (Exception) { }
                            Tell(Loc.P("Tools.Recovery.Recovered", rows.Count, done, dlg.SelectedPath));
                        }
                    });
                    Current = new ScreenHolder { Key = "filerecovery", Screen = res };
                }));
            });
            return vm;
        }

        /// <summary>
        /// Like BloatSource: the three known tokens are translated and any other token is shown
        /// unchanged.
        /// </summary>
        private static string ChanceText(string token)
        {
            switch (token)
            {
                case "Excellent":   return Loc.T("Tools.Recovery.Chance.Excellent");
                case "Partial":     return Loc.T("Tools.Recovery.Chance.Partial");
                case "Overwritten": return Loc.T("Tools.Recovery.Chance.Overwritten");
            }
            return token;
        }

        // Items under HKLM or the common Startup folder apply to every user.
        private static bool MachineWideStartup(StartupItem item)
        {
            // A null item or a null path becomes "", which matches neither the registry prefixes
            // nor the folder test, so the result is false.
            string path = item?.Path ?? "";
            if (path.StartsWith("HKEY_LOCAL_MACHINE", StringComparison.OrdinalIgnoreCase) || path.StartsWith("HKLM", StringComparison.OrdinalIgnoreCase)) return true;
            try
            {
                string common = Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup);
                // The length check matters because every path starts with "", so an empty common
                // Startup path would otherwise mark every item as machine-wide.
                return common.Length > 0 && path.StartsWith(common, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception) { return false; }
        }

        // Anti-Tracking: one switch per protection that applies to this machine,
        // split into Windows and browser tables; the settings lock is Pro only.
        private object BuildAntiTrack()
        {
            var svc = new AntiTrackingService();
            // Protections that do not apply to this machine get no switch.
            var states = svc.GetStates().Where(p => p.Applies).ToList();
            var lockState = svc.LoadLock();
            var vm = new AntiTrackViewModel
            {
                BackCommand = BackCommand,
                IsFree = !IsPro,
                LockSettings = lockState.Locked && IsPro,
                GetProCommand = GetProFor("antitrack"),
            };

            // Free users' lock toggles are ignored, and a failure to lock is only logged.
            vm.LockChanged = on =>
            {
                if (!IsPro) return;
                try { svc.Lock(on); } catch (Exception e) { Log("antitrack lock", e); }
            };

            // Re-applies the lock after a change while it is switched on.
            Action rememberWanted = () =>
            {
                if (!IsPro || !vm.LockSettings) return;
                try { svc.Lock(true); } catch (Exception e) { Log("antitrack lock", e); }
            };

            // The changed-back notice is set only when the count is positive; otherwise
            // ChangedBack keeps its default.
            int back = svc.ChangedBackThisMonth();
            if (back > 0) vm.ChangedBack = Loc.P("Tools.AntiTrack.ChangedBack", back);

            foreach (var p in states)
            {
                var row = new Protection
                {
                    Key         = p.Def.Id,
                    Name        = p.Def.Name,
                    Description = p.Def.Description,
                    Where       = p.Where,
                    On          = p.On,
                };
                // A protection with a setting under HKEY_LOCAL_MACHINE needs admin rights.
                bool machineWide = p.Def.Settings.Any(x => x.Root == "HKLM");
                // A switch refused for want of the account level is put back to
                // what it was, which raises PropertyChanged again; the flag keeps
                // that second turn from being answered with a second refusal or a
                // second restart offer.
                bool reverting = false;
                // Only changes to On are handled. If svc.Set throws, the error is logged and the
                // switch stays where the user put it.
                row.PropertyChanged += (s, e) =>
                {
                    if (e.PropertyName != nameof(Protection.On) || reverting) return;
                    if (machineWide && !AdminOrRestart("Options.Admin.AntiTrack", "antitrack", "Anti-Tracking " + row.Key))
                    { reverting = true; row.On = !row.On; reverting = false; return; }
                    // After a successful change the lock is applied again, if it is on.
                    try { svc.Set(new[] { row.Key }, row.On, null); rememberWanted(); }
                    catch (Exception ex) { Log("antitrack", ex); }
                };
                (p.Def.IsWindows ? vm.Windows : vm.Browser).Add(row);
            }

            // With admin rights every protection is turned on in one call. Without them, for
            // example, if 5 are off and 3 have no HKLM setting, those 3 are set and a restart is
            // offered for the other 2. If the offer is refused, the screen refreshes and the
            // method returns.
            vm.TurnAllOnCommand = new DelegateCommand(() =>
            {
                // Without admin rights only the protections outside HKLM are
                // turned on, then the user is offered a restart as admin.
                if (IsAdminNow()) { svc.TurnAllOn(); }
                else
                {
                    var off = svc.GetStates().Where(p => p.Applies && !p.On).ToList();
                    var doable = off.Where(p => !p.Def.Settings.Any(x => x.Root == "HKLM")).Select(p => p.Def.Id).ToList();
                    if (doable.Count > 0) svc.Set(doable, true, "Anti-Tracking: all protections turned on");
                    rememberWanted();
                    if (off.Count > doable.Count && !AdminOrRestart("Options.Admin.AntiTrack", "antitrack", "Anti-Tracking turn all on")) { Refresh(); return; }
                }
                rememberWanted();
                Refresh();
            });

            return vm;
        }

        // Every file under a folder, skipping reparse points and folders that
        // cannot be read.
        private static IEnumerable<string> FilesUnder(string root)
        {
            // The walk uses an explicit stack, which avoids recursion and visits folders
            // depth-first. Because it yields lazily, a caller's Take stops the walk early.
            var todo = new Stack<string>();
            todo.Push(root);
            while (todo.Count > 0)
            {
                string dir = todo.Pop();
                string[] files = null, dirs = null;
                // GetFiles runs first, so a folder whose subfolders cannot be listed still yields
                // its files; a folder that cannot be listed at all yields nothing.
                try { files = Directory.GetFiles(dir); dirs = Directory.GetDirectories(dir); } catch (Exception) { }
                if (files != null) foreach (var f in files) yield return f;
                if (dirs != null)
                    foreach (var d in dirs)
                    {
                        // A folder that is a reparse point, or whose attributes cannot be read, is
                        // skipped, so junctions are not followed into other folders.
                        try { if ((new DirectoryInfo(d).Attributes & FileAttributes.ReparsePoint) != 0) continue; }
                        catch (Exception) { continue; }
                        todo.Push(d);
                    }
            }
        }

        // File Shredder: a list of files to shred, filled by browsing or by
        // dropping files and folders; files that are gone after the shred leave
        // the list.
        private object BuildFileShredder()
        {
            var vm = new FileShredderViewModel { BackCommand = BackCommand };
            // The list outlives the screen, and sizes are read at build time; a path that no
            // longer exists shows an empty size.
            _shredFiles = _shredFiles ?? new List<string>();
            foreach (var p in _shredFiles)
                vm.Files.Add(new ShredFile { Path = p, Size = File.Exists(p) ? FormatBytes(new FileInfo(p).Length) : "" });
            vm.BrowseCommand = new DelegateCommand(() =>
            {
                using (var dlg = new System.Windows.Forms.OpenFileDialog { Multiselect = true, Title = Loc.T("Tools.Shredder.ChooseFiles") })
                    if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK) { _shredFiles.AddRange(dlg.FileNames.Except(_shredFiles)); Refresh(); }
            });
            vm.RemoveCommand = new DelegateCommand<ShredFile>(f => { if (f != null) { _shredFiles.Remove(f.Path); Refresh(); } });
            // A dropped folder adds at most 10000 of its files. The log line counts the net growth
            // of the list, measured before and after the drop.
            vm.AddPaths = paths =>
            {
                int before = _shredFiles.Count;
                foreach (var path in paths)
                    try
                    {
                        if (File.Exists(path)) AddShredFile(path);
                        else if (Directory.Exists(path))
                            foreach (var f in FilesUnder(path).Take(10000)) AddShredFile(f);
                    }
                    catch (Exception e) { Log("shredder drop", e); }
                Log($"[shredder] drop added {_shredFiles.Count - before} file(s)", null);
                Refresh();
            };
            vm.ShredCommand = new DelegateCommand(() =>
            {
                // The shred runs on a snapshot, so later edits to the list do not change the
                // running job. It passes CancellationToken.None, so it cannot be cancelled from
                // here.
                if (_shredFiles.Count == 0) return;
                if (!Confirm(Loc.P("Tools.Shredder.Confirm", _shredFiles.Count), "DraleRel")) return;
                var svc    = Get<IFileShredService>();
                var method = ShredTypes.ForShredderIndex(vm.PassesIndex);
                var files  = _shredFiles.ToList();
                svc.ShredAsync(files, (ulong)files.Count, method, System.Threading.CancellationToken.None)
                   .ContinueWith(x => Run(() =>
                   {
                       // Only files that are gone afterwards leave the list, so any file that
                       // survived (in use, read-only) stays for another try and is not counted.
                       _shredFiles.RemoveAll(f => !File.Exists(f));
                       int left = files.Count(File.Exists);
                       Tell(Loc.P("Tools.Shredder.Done", files.Count - left) + (x.IsFaulted || left > 0 ? " " + Loc.T("Tools.Shredder.SomeFailed") : ""));
                       Refresh();
                   }));
            });
            return vm;
        }

        // Drive Shredder: the drive list is loaded now and kept current while
        // the screen is open.
        private object BuildDriveShredder()
        {
            var vm = new DriveShredderViewModel { BackCommand = BackCommand };
            // A reload only sets the list, which the screen shows as it changes: refreshing here would
            // build this screen again, which reloads again, without end.
            Action reload = () => { try { ReadDrives(vm); } catch (Exception e) { Log("driveshredder drives", e); } };
            reload();

            // A drive the user plugs in or pulls out while this screen is open
            // changes the drop-down's list from under them, so the list is
            // re-read every two seconds while the screen is shown.
            Func<string> letters = () =>
            {
                // The joined drive names act as a signature. If listing throws, the empty string
                // differs from the last signature and triggers a reload.
                try { return string.Join(",", DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed || d.DriveType == DriveType.Removable).Select(d => d.Name)); }
                catch (Exception) { return ""; }
            };
            string seen = letters();
            var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            timer.Tick += (s, e) => Run(() =>
            {
                // Once this screen is no longer shown (left, or built again), its timer stops.
                if (!ReferenceEquals(Current?.Screen, vm)) { timer.Stop(); return; }
                string now = letters();
                if (now == seen) return;
                seen = now;
                // The selected drive and index are saved before the reload, so the user can be
                // warned if the drive left and the index can be clamped. For example, an index of
                // 3 with two drives left becomes 1, and no drives gives 0.
                string gone = vm.SelectedDrive;
                int was = vm.DriveIndex;
                reload();
                if (gone != null && !vm.Drives.Select(d => d.Name).Contains(gone))
                    Tell(Loc.F("Tools.Shredder.DriveGone", gone.TrimEnd('\\')));
                vm.DriveIndex = Math.Min(was, Math.Max(0, vm.Drives.Count - 1));
            });
            timer.Start();

            return vm;
        }
    }
}
