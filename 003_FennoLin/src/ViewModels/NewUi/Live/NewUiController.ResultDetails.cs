/*
 * Keeps the scan-results screen, its tiles and its detail pages showing the same numbers. Every
 * result row carries its category key in Data, and RowNumbersOf turns a row into counts and bytes
 * that tiles, totals and buttons all read. Checkbox changes on detail rows are written back to the
 * underlying items (ShouldFix or Checked), and UpdateSelected then recomputes the totals. A
 * category retry runs RunExtras on a pool thread and hands its result back through Run. The shared
 * _retrying flag and the captured scan ticket stop overlapping retries and drop results that
 * belong to an older scan.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Input;
using Prism.Commands;
using Prism.Mvvm;
using Services.Localization;
using Services.QuickCheck;
using FennoLin.ViewModels.NewUi.Screens;

namespace FennoLin.ViewModels.NewUi.Live
{
    public partial class NewUiController : BindableBase
    {
        private void RetryCategory(string key)
        {
            if (_retrying || _results == null || IsOldCategory(key))
                return;
            // The ticket is captured before the background work starts, so the continuation can
            // tell whether a newer scan replaced these results while the retry ran.
            var ticket = _scanTicket;
            if (!_scanGuard.IsCurrent(ticket))
                return;
            // _retrying is cleared only in the continuation, and a plain ContinueWith fires
            // whether RunExtras completed or threw, so the flag cannot stay stuck; any retry
            // requested meanwhile is ignored.
            _retrying = true;
            var row = _results.Categories.FirstOrDefault(r => (string) r.Data == key);
            // The existing row shows the retrying text and loses its retry button at once, and the
            // totals are recomputed with its new state.
            if (row != null)
            {
                row.Description = Loc.T("Scan.Results.Retrying");
                row.CanRetry = false;
                UpdateSelected(_results);
            }
            Services.Utils.ScanWatchdog.Forget(key);
            // For spyware the watchdog also forgets the spywareextras key; for any other key both
            // calls pass the same key.
            Services.Utils.ScanWatchdog.Forget(key == "spyware" ? "spywareextras" : key);
            _notCheckedReported.Remove(key);
            List<ExtraItem> removed;
            // The previous extra items for the key are dropped before the rerun; TryRemove does
            // nothing when the key is absent.
            _extras.TryRemove(key, out removed);
            // A drivers retry also clears the optional-drivers entry.
            if (key == "drivers")
                _extras.TryRemove(OptionalDriversCat.Key, out removed);
            Task.Run(() => RunExtras(ticket, key)).ContinueWith(_ => Run(() =>
            {
                _retrying = false;
                // If the results screen was closed or another scan began, the retried data is
                // discarded here.
                if (_results == null || !_scanGuard.IsCurrent(ticket))
                    return;
                var cat = Cats.FirstOrDefault(c => c.Key == key);
                int index = _results.Categories.FindIndex(r => (string) r.Data == key);
                var fresh = cat == null ? null : BuildResultRow(cat);
                // Nothing is replaced when the category is no longer listed or its row has gone.
                if (index < 0 || fresh == null)
                    return;
                // The fresh row is hooked before it takes the old row's place, so its checkbox
                // changes reach the totals.
                HookResultRow(_results, fresh);
                _results.Categories[index] = fresh;
                // OrderBy is stable, so rows with equal state keep their relative order; the list
                // is then cleared and refilled in place, keeping the same collection object.
                var ordered = _results.Categories.OrderBy(r => Services.Utils.ResultRows.Order(r.State)).ToList();
                _results.Categories.Clear();
                _results.Categories.AddRange(ordered);
                BuildTiles(_results);
                UpdateSelected(_results);
                // The results screen is re-entered only when it is the one showing.
                if (Current?.Screen == _results)
                    Go("results", false, false);
            }));
        }

        /// <summary>
        /// Only IsChecked changes matter. The optional drivers row pushes its check to every
        /// Windows Update driver, and the separate software row sets SelectAll on the software
        /// updates. The _syncingOptRow and _syncingSoftwareRow flags suppress that push while those
        /// lists set the row themselves. During a batch the per-row recompute is skipped and
        /// BatchDone recomputes once.
        /// </summary>
        private void HookResultRow(FennoLin.ViewModels.NewUi.Screens.ResultsViewModel vm, FennoLin.ViewModels.NewUi.Screens.ResultRow row)
        {
            row.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName != "IsChecked")
                    return;
                if (row.IsOptional && (string) row.Data == "drivers" && !_syncingOptRow)
                    foreach (var item in WindowsUpdateDrivers())
                        item.Checked = row.IsChecked;
                if (row.SelectableSeparate && (string) row.Data == "software" && !_syncingSoftwareRow)
                {
                    var su = EnsureSoftwareUpdates();
                    if (su != null)
                        su.SelectAll = row.IsChecked;
                }
                if (vm.Batching) return;
                UpdateSelected(vm);
            };
            // Every hooked row assigns an equivalent callback, so the last assignment is the one
            // that runs.
            vm.BatchDone = () => UpdateSelected(vm);
        }

        /// <summary>
        /// If MorePlaces throws, the count is Pro's list size for empty inputs minus the Quick list
        /// length; for example, 40 Pro places and 12 Quick ones give 28.
        /// </summary>
        private int SafeMorePlaces()
        {
            try { return ScanLocations.MorePlaces(null); }
            catch (Exception) { return ScanLocations.Pro(new string[0], new string[0]).Count - ScanLocations.Quick.Length; }
        }

        /// <summary>
        /// Only old categories, Windows cleanup and more-clean carry sizes; spyware and every other
        /// key give 0. With selectedOnly, old items are narrowed to those marked ShouldFix.
        /// </summary>
        private long RowBytes(string key, bool selectedOnly)
        {
            if (key == "spyware")
                return 0;
            if (IsOldCategory(key))
                return Bytes(selectedOnly ? OldItems(key).Where(i => i.ShouldFix) : OldItems(key));
            if (key == WinCleanupKey)
                return WinCleanupBytes(selectedOnly);
            if (key == MoreCleanKey)
                return MoreCleanBytes(selectedOnly);
            return 0;
        }

        //One row's counts once, so tiles, the right column, the bar and the buttons all read the same numbers.
        private Services.Utils.ResultRows.RowNumbers RowNumbersOf(FennoLin.ViewModels.NewUi.Screens.ResultRow r)
        {
            var key = (string) r.Data;
            // The drivers headline comes from the row state and the driver count; other rows count
            // only when found or separate, so a not-found row adds 0.
            int shown = key == "drivers" ? Services.Utils.ResultRows.DriversHeadlineCount(r.State, CountOf("drivers"))
                : (r.IsFound || r.IsSeparate) ? CountOf(key) : 0;
            return new Services.Utils.ResultRows.RowNumbers
            {
                State = r.State,
                Checked = r.IsChecked,
                Selectable = r.IsSelectable && !r.IsPro,
                Shown = shown,
                Selected = SelectedCountOf(key),
                Bytes = r.IsFound ? RowBytes(key, false) : 0,
                SelectedBytes = RowBytes(key, true)
            };
        }

        /// <summary>
        /// Tile sizes use Bytes of found rows and tile counts use Shown, both through RowNumbersOf,
        /// and the selection totals are refreshed afterwards.
        /// </summary>
        private void BuildTiles(FennoLin.ViewModels.NewUi.Screens.ResultsViewModel vm)
        {
            vm.BuildTiles(r => r.IsFound ? RowNumbersOf(r).Bytes : 0, r => RowNumbersOf(r).Shown, FormatBytes);
            UpdateSelected(vm);
        }

        private void UpdateSelected(FennoLin.ViewModels.NewUi.Screens.ResultsViewModel vm)
        {
            //Snapshot the off-thread applied results: coming-soon cookies and not-checked categories.
            int cookies = _subCookies;
            // Copying the fields into locals fixes one set of values for the lambda, even if they
            // are replaced later.
            var names = _subNames;
            bool notChecked = _subNotChecked;
            vm.UseNumbers(RowNumbersOf, FormatBytes, t => Services.Utils.ResultRows.TotalLines(t, FormatBytes, cookies, names, notChecked));
        }

        /// <summary>
        /// Thresholds are binary: 1610612736 bytes gives 1.5 GB with one decimal, 5242880 gives 5
        /// MB with none, and 500 gives 1 KB because Math.Max lifts 500/1024 = 0. Zero or negative
        /// input gives 0 MB. Loc.Culture sets the decimal separator.
        /// </summary>
        public static string FormatBytes(long b)
        {
            if (b >= 1024L * 1024 * 1024)
                return Loc.F("Common.Units.GB", (b / (1024.0 * 1024 * 1024)).ToString("0.0", Loc.Culture));
            if (b >= 1024L * 1024)
                return Loc.F("Common.Units.MB", (b / (1024.0 * 1024)).ToString("0", Loc.Culture));
            return b > 0
                ? Loc.F("Common.Units.KB", Math.Max(1, (b / 1024)).ToString(Loc.Culture))
                : Loc.F("Common.Units.MB", 0.ToString(Loc.Culture));
        }

        /// <summary>
        /// An unknown key or a missing scan falls back to the whole results screen. Otherwise rows
        /// come from old-category items, the Quick Check spyware list, driver groups, or extra
        /// items. Every key except drivers, old categories included, also gets its Extra(key) rows
        /// appended.
        /// </summary>
        private object BuildDetail(string key)
        {
            var cat = Cats.FirstOrDefault(c => c.Key == key);
            if (cat == null || _scan == null)
                return BuildResults();
            var vm = new FennoLin.ViewModels.NewUi.Screens.ResultDetailViewModel { Title = cat.Name, Description = cat.Description };
            var rows = new List<FennoLin.ViewModels.NewUi.Screens.ResultDetailRow>();
            if (IsOldCategory(key))
            {
                //Detected Spyware is a premium perk: never read the infections without access.
                if (key != "spyware" || IsPro)
                    rows.AddRange(GroupedRows(OldItems(key), null));
            }
            if (key == "quickcheck" && !IsPro)
            {
                //Only the places Quick Check actually scans show here, and it also tells how many more places there are.
                rows.AddRange(OldItems("spyware").Take(300).Select(i =>
                {
                    var row = new FennoLin.ViewModels.NewUi.Screens.ResultDetailRow
                    {
                        Data = i,
                        Name = i.Issue,
                        Path = i.Description,
                        Detection = DetectionOf(i),
                        Items = Loc.T("Scan.Detail.QuickCheck.Files"),
                        Size = Loc.T("Scan.Detail.QuickCheck.Spyware"),
                        IsChecked = i.ShouldFix
                    };
                    row.PropertyChanged += (s, e) =>
                    {
                        if (e.PropertyName == "IsChecked") i.ShouldFix = row.IsChecked;
                    };
                    return row;
                }));
            }
            if (key == "drivers")
            {
                var groups = DriverGroups();
                //When there's only one group, its children stand alone.
                if (groups.Count == 1)
                {
                    // The single group's children are shown flat with IsChild cleared, and its
                    // note is appended to the description on a new line.
                    var only = groups[0];
                    foreach (var child in only.Children ?? new List<FennoLin.ViewModels.NewUi.Screens.ResultDetailRow>())
                    {
                        child.IsChild = false;
                        rows.Add(child);
                    }
                    if (!string.IsNullOrEmpty(only.Path))
                        vm.Description = string.IsNullOrEmpty(vm.Description) ? only.Path : vm.Description + "\n" + only.Path;
                }
                else
                {
                    rows.AddRange(groups);
                }
                vm.ShowColumns = false;
                vm.ShowSafeLine = false;
                // SelectableRows always holds every child of every group. When the children are
                // shown flat they are the same objects, so select-all still covers them.
                vm.SelectableRows = groups.SelectMany(r => r.Children ?? new List<FennoLin.ViewModels.NewUi.Screens.ResultDetailRow>()).ToList();
                foreach (var c in vm.SelectableRows)
                    c.PropertyChanged += (s, e) =>
                    {
                        if (e.PropertyName == "IsChecked") vm.RefreshSelectAll();
                    };
                //Offer the setting only when there are Windows Update driver updates.
                vm.ShowAlwaysInclude = WindowsUpdateDrivers().Count > 0;
                // The stored setting seeds the checkbox, and each change is saved and logged.
                vm.AlwaysInclude = Services.DriversUpdater.DriverUpdatesSetting.AlwaysInclude;
                vm.AlwaysIncludeChanged = v =>
                {
                    Services.DriversUpdater.DriverUpdatesSetting.Set(v);
                    Log("[drivers] always include driver updates: " + v, null);
                };
            }
            else
            {
                rows.AddRange(Extra(key).Take(300).Select(x =>
                {
                    var row = new FennoLin.ViewModels.NewUi.Screens.ResultDetailRow
                    {
                        Data = x,
                        Name = x.Name,
                        Path = x.Detail,
                        Size = x.Size,
                        IsLocked = x.Manual,
                        LockedNote = x.Manual ? Loc.T("Engine.Clean.ManualRemoval") : null,
                        Detection = x.Detection
                    };
                    // A manual-removal item is locked and never starts checked, and the write-back
                    // also ANDs with !Manual, so its item is never marked.
                    row.IsChecked = x.Checked && !x.Manual;
                    row.PropertyChanged += (s, e) =>
                    {
                        if (e.PropertyName == "IsChecked") x.Checked = row.IsChecked && !x.Manual;
                    };
                    return row;
                }));
            }
            // For drivers, the item count combines the found drivers with the Windows Update
            // drivers.
            int count = key == "drivers" ? Services.Utils.ResultRows.DriversItems(CountOf(key), WindowsUpdateDrivers().Count) : CountOf(key);
            vm.Rows = rows;
            long freeToFix = IsOldCategory(key) ? Bytes(OldItems(key)) : 0;
            // For example, 12 items with 350 MB to free use CountSize, 12 items with no size use
            // Count, and 0 shows the nothing-found text.
            vm.Count = count == 0 ? Loc.T("Scan.Detail.NothingFound")
                : freeToFix > 0 ? Loc.P("Scan.Detail.CountSize", count, FormatBytes(freeToFix))
                : Loc.P("Scan.Detail.Count", count);
            if (key == "quickcheck" && !IsPro)
                vm.Description = Loc.F(count == 0 ? "Scan.Detail.QuickCheck.Clean" : "Scan.Detail.QuickCheck.Found", ScanLocations.UpsellLine(SafeMorePlaces()));
            // The note counts extra items beyond the 300 listed: a count of 450 with 300 rows
            // reports 150 more. Old categories and drivers never show it.
            vm.More = !IsOldCategory(key) && key != "drivers" && count > rows.Count ? Loc.P("Scan.Detail.MoreItems", count - rows.Count) : null;
            vm.SelectedSummary = _results?.SelectedSummary;
            vm.BackCommand = new DelegateCommand(() => Go("results", false, false));
            vm.CleanCommand = new DelegateCommand(Clean);
            // Only rows with a detection can be reported. When the dialog is acknowledged or a
            // report is sent, the row is unchecked, marked reported, and the totals are refreshed.
            vm.NotSpywareCommand = new DelegateCommand<FennoLin.ViewModels.NewUi.Screens.ResultDetailRow>(row =>
            {
                if (row?.Detection == null)
                    return;
                var result = FennoLin.Views.NewUi.NotSpywareWindow.Ask(System.Windows.Application.Current?.MainWindow, row.Detection, Loc.T("Engine.FalsePositive.Dialog.Scan"));
                if (result == Services.Reputation.FpResult.Acknowledged || result == Services.Reputation.FpResult.ReportSent)
                {
                    row.IsChecked = false;
                    row.Reported = true;
                    RefreshSelected();
                }
            });
            // Only rows whose Data is an IErrorItem can be ignored. A failing ignore is logged,
            // and the current page is rebuilt either way.
            vm.IgnoreCommand = new DelegateCommand<FennoLin.ViewModels.NewUi.Screens.ResultDetailRow>(row =>
            {
                if (!(row?.Data is Services.Models.IErrorItem item))
                    return;
                try
                {
                    if (_scan.IgnoreResultItemCommand.CanExecute(item))
                        _scan.IgnoreResultItemCommand.Execute(item);
                }
                catch (Exception ex) { Log("ignore", ex); }
                Go(Current.Key, false, false);
            });
            return vm;
        }

        /// <summary>
        /// Broken drivers are the non-optional extras, and the Windows Update drivers come from
        /// their own list; each group is added only when ShowDriverGroup allows its count.
        /// </summary>
        private List<FennoLin.ViewModels.NewUi.Screens.ResultDetailRow> DriverGroups()
        {
            var groups = new List<FennoLin.ViewModels.NewUi.Screens.ResultDetailRow>();
            var broken = Extra("drivers").Where(x => !x.Optional).ToList();
            var optional = WindowsUpdateDrivers();
            if (Services.Utils.ResultRows.ShowDriverGroup(broken.Count))
                groups.Add(DriverGroup(Services.Utils.ResultRows.DriversBrokenGroupName(broken.Count), Loc.T("Scan.Detail.Drivers.Group.BrokenNote"), broken, false));
            if (Services.Utils.ResultRows.ShowDriverGroup(optional.Count))
                groups.Add(DriverGroup(Services.Utils.ResultRows.DriversWindowsUpdateGroupName(optional.Count), Loc.T("Scan.Detail.OptionalDrivers.Description"), optional, true));
            return groups;
        }

        /// <summary>
        /// At most 300 child rows are built, and the group keeps the whole item list in Data. The
        /// group is checked when any item is checked, and GroupState gives the partial state. The
        /// syncing flag is shared by the child and group handlers, so followItems setting the
        /// group's check does not re-enter the group handler.
        /// </summary>
        private FennoLin.ViewModels.NewUi.Screens.ResultDetailRow DriverGroup(string name, string note, List<ExtraItem> items, bool windowsUpdate)
        {
            var kids = items.Take(300).Select(x => new FennoLin.ViewModels.NewUi.Screens.ResultDetailRow
            {
                Data = x, IsChild = true, NoIgnore = true, Name = x.Name, Path = x.Detail, Size = x.Size, IsChecked = x.Checked
            }).ToList();
            var group = new FennoLin.ViewModels.NewUi.Screens.ResultDetailRow
            {
                Data = items,
                Name = name,
                Path = note,
                Children = kids,
                IsExpanded = true,
                NoIgnore = true,
                IsChecked = items.Any(x => x.Checked),
                IsPartial = FennoLin.ViewModels.NewUi.Screens.ResultDetailRow.GroupState(items.Count(x => x.Checked), items.Count).Item2,
                ChildrenMore = items.Count > kids.Count ? Loc.P("Scan.Detail.ChildrenMore", items.Count - kids.Count) : null
            };
            bool syncing = false;
            //Keep the parent's check+count in step with a child toggle; clears to none-selected.
            Action followItems = () =>
            {
                if (syncing) return;
                syncing = true;
                var (c, p) = FennoLin.ViewModels.NewUi.Screens.ResultDetailRow.GroupState(items.Count(x => x.Checked), items.Count);
                group.IsChecked = c;
                group.IsPartial = p;
                syncing = false;
            };
            foreach (var kid in kids)
            {
                kid.PropertyChanged += (s, e) =>
                {
                    if (e.PropertyName != "IsChecked")
                        return;
                    var x = kid.Data as ExtraItem;
                    if (x == null)
                        return;
                    x.Checked = kid.IsChecked;
                    followItems();
                };
            }
            group.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName != "IsChecked" || syncing)
                    return;
                syncing = true;
                // Only the Windows Update group pushes its check down to its items.
                if (windowsUpdate) foreach (var x in items) x.Checked = group.IsChecked;
                int d = 0;
                foreach (bool b in items.Select(x => x.Checked)) if (b) d++;
                // Partial is recomputed from the group's checked items against all of its items
                // before the account change is raised.
                group.IsPartial = d > 0 && d < items.Count;
                RaiseAccountChanged();
                syncing = false;
            };
            return group;
        }

        /// <summary>
        /// Every dlls extra item is expected to carry a MissingDll in Data; the casts throw
        /// otherwise. The count label counts fixable items only.
        /// </summary>
        private object BuildDlls()
        {
            var items = Extra("dlls");
            int fixable = items.Count(i => ((Services.MissingDlls.MissingDll) i.Data).Fixable);
            var vm = new FennoLin.ViewModels.NewUi.Screens.DllsDetailViewModel
            {
                Count = fixable == 0 ? Loc.T("Scan.Results.Clean.Dlls") : Loc.P("Scan.Dlls.Count", fixable)
            };
            foreach (var item in items)
            {
                var dll = (Services.MissingDlls.MissingDll) item.Data;
                var row = new FennoLin.ViewModels.NewUi.Screens.DllRow
                {
                    Data = item,
                    Program = dll.Program,
                    Dll = dll.Dll,
                    Fixable = dll.Fixable,
                    IsChecked = item.Checked && dll.Fixable,
                    Detail = dll.Source == "logged"
                        ? (dll.LastSeen.HasValue
                            ? Loc.P("Scan.Dlls.FailedToStartLast", dll.Count, FennoLin.ViewModels.NewUi.Screens.CameraViewModel.When(dll.LastSeen.Value.ToUniversalTime()))
                            : Loc.P("Scan.Dlls.FailedToStart", dll.Count))
                        : Loc.T("Scan.Dlls.CantStart"),
                    Fix = dll.Fixable ? dll.FixLabel : null,
                    LinkText = dll.Fixable ? null : dll.FixLabel
                };
                row.PropertyChanged += (s, e) =>
                {
                    if (e.PropertyName == "IsChecked") item.Checked = row.IsChecked;
                };
                vm.Rows.Add(row);
            }
            vm.SelectedSummary = _results?.SelectedSummary;
            vm.BackCommand = new DelegateCommand(() => Go("results", false, false));
            vm.CleanCommand = new DelegateCommand(Clean);
            // Unchecking goes through each row's IsChecked, so the handlers clear the items too.
            vm.UncheckAllCommand = new DelegateCommand(() => { foreach (var r in vm.Rows) r.IsChecked = false; });
            vm.LinkCommand = new DelegateCommand<FennoLin.ViewModels.NewUi.Screens.DllRow>(r =>
            {
                var dll = (r?.Data as ExtraItem)?.Data as Services.MissingDlls.MissingDll;
                if (dll == null)
                    return;
                // Read-only repairs open the repair screen, and any other fix opens the Windows
                // apps settings page.
                if (dll.Fix == Services.MissingDlls.DllFixKind.ReadOnlyRepair)
                    Go("repair", true, false);
                else
                    OpenUrl("ms-settings:appsfeatures", null);
            });
            return vm;
        }
    }
}
