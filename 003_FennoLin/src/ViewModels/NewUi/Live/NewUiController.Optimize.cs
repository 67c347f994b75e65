/*
 * Builds the Optimize screen's view-model and fills it in the background. The tab set is fixed
 * (Windows, services, scheduled tasks, right-click menu), plus an Office tab when Office is
 * detected and one tab per installed browser. The method returns the view-model at once with empty
 * tabs. Each tab's rows are then read by its own Task.Run, and the result is handed to Run, which
 * applies it with SetRows. The row builders attach PropertyChanged handlers that write a toggle in
 * the background and, on failure, put the switch back through SetEnabledQuietly and report the
 * error with Tell.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Prism.Mvvm;
using Services;
using Services.BrowserExtensions;
using Services.Browsers;
using Services.Localization;
using Services.Reputation;
using Services.Rescue;
using Services.StartupManager;
using Services.StartupOptimizer;
using Services.TrustRating;
using Services.Usage;
using System.Threading.Tasks;
using System.Windows.Input;
using FennoLin.ViewModels.NewUi.Screens;

namespace FennoLin.ViewModels.NewUi.Live
{
    /// <summary>
    /// Adapts the existing screen view-models for the New UI window: it
    /// drives the old VMs' state and mirrors it on the new screens.
    /// </summary>
    public partial class NewUiController : BindableBase
    {
        /// <summary>
        /// Returns before any rows are read, so every tab starts empty and fills as its task
        /// finishes; h is only used to recognise this screen when the active tab changes.
        /// </summary>
        private object BuildOptimizeScreen(string tabKey, ScreenHolder h)
        {
            var vm = new OptimizeViewModel();
            var win = OptimizeViewModel.WindowsTab();
            vm.Tabs.Add(win);
            var svcTab = OptimizeViewModel.ServicesTab();
            vm.Tabs.Add(svcTab);
            var tasksTab = OptimizeViewModel.TasksTab();
            vm.Tabs.Add(tasksTab);
            var shellTab = OptimizeViewModel.ShellTab();
            vm.Tabs.Add(shellTab);
            // Staying null means no Office tab is added and no Office load task is started further
            // down.
            OptimizeTab officeTab = null;
            if (OfficeInstalled())
            {
                officeTab = OptimizeViewModel.OfficeTab();
                vm.Tabs.Add(officeTab);
            }
            List<string> installed;
            // A failure while listing browsers yields no browser tabs instead of failing the whole
            // screen.
            try { installed = BrowserInstalls.Installed(); }
            catch (Exception) { installed = new List<string>(); }
            // Read once, so each tab's note and the decision to read extensions always agree for
            // the life of this screen.
            var extOn = FeatureFlags.IsOn("extensions");
            var browserTabs = installed.Select(OptimizeViewModel.BrowserTab).ToList();
            foreach (var bt in browserTabs)
            {
                vm.Tabs.Add(bt);
                // BrowserNote returns null when BrowserCatalog.ByName finds no entry, leaving the
                // tab without a note.
                bt.Note = extOn
                    ? BrowserNote(BrowserCatalog.ByName(bt.Name))
                    : Loc.F("Optimize.Startup.Browser.FeatureOff",
                        FeatureFlags.NameOf("extensions"));
            }
            // "browsers" names a group rather than a tab, so it resolves to the first browser
            // tab's Key; with no browser installed it falls back to "windows".
            if (tabKey == "browsers")
                tabKey = browserTabs.FirstOrDefault()?.Key ?? "windows";
            // A null or empty key also opens the Windows tab.
            vm.Select(string.IsNullOrEmpty(tabKey) ? "windows" : tabKey);
            // Follow clicks made inside the page so the breadcrumb leaf
            // (= the active tab's label) keeps up.
            vm.TabChanged = k =>
            {
                // Current may be null, hence the null-conditional check; for example, a click on
                // the tab with key "services" sets the breadcrumb key to "optimize:services".
                if (Current == h || Current?.Screen == vm)
                    Current.Key = "optimize:" + k;
            };

            // Windows: rows and the remove command come from the legacy
            // Optimize screen.
            Task.Run(() =>
            {
                // Both stay null if the legacy build throws, so SetRows receives null and Remove
                // becomes a no-op through remove?.Execute.
                List<StartupRow> rows = null;
                ICommand remove = null;
                try
                {
                    // The legacy Optimize view-model is built on the worker task only to borrow
                    // its row list and its remove command.
                    var legacy = (OptimizeViewModel)BuildOptimize();
                    rows = legacy.AllRows;
                    remove = legacy.RemoveCommand;
                }
                catch (Exception ex) { Log("[Optimize] windows", ex); win.EmptyText = Loc.T("Optimize.Startup.Windows.ReadFailed"); }
                Run(() =>
                {
                    // The tab's Remove forwards the clicked row unchanged to the legacy command.
                    win.Remove = r => remove?.Execute(r);
                    vm.SetRows(win, rows);
                });
            });

            // Services: a service picked in the old startup optimizer
            // becomes the search once the rows are in.
            Task.Run(() =>
            {
                List<StartupRow> rows = null;
                try { rows = ServiceRows(); }
                catch (Exception ex) { Log("[Optimize] services", ex); svcTab.EmptyText = Loc.T("Optimize.Startup.Services.ReadFailed"); }
                Run(() =>
                {
                    vm.SetRows(svcTab, rows);
                    // The hand-off applies only if the services tab is active when the rows
                    // arrive; clearing SelectedServiceName makes it apply just once.
                    var focus = _shell?.StartupOptimizerVM?.SelectedServiceName;
                    if (!string.IsNullOrEmpty(focus) && vm.Active == svcTab)
                    {
                        _shell.StartupOptimizerVM.SelectedServiceName = null;
                        vm.Search = focus;
                    }
                });
            });

            // Scheduled tasks.
            Task.Run(() =>
            {
                List<StartupRow> rows = null;
                try { rows = TaskRows(); }
                catch (Exception ex) { Log("[Optimize] tasks", ex); tasksTab.EmptyText = Loc.T("Optimize.Startup.Tasks.ReadFailed"); }
                Run(() => vm.SetRows(tasksTab, rows));
            });

            // Context menu: entries whose file is gone raise the tab's alert.
            Task.Run(() =>
            {
                List<StartupRow> rows = null;
                try { rows = ShellRows(); }
                catch (Exception ex) { Log("[Optimize] shell", ex); shellTab.EmptyText = Loc.T("Optimize.Startup.Shell.ReadFailed"); }
                // Counted on the worker. When the read fails, rows is null, the count becomes 0,
                // and the alert is cleared.
                var missing = rows?.Count(r => r.IsMissing) ?? 0;
                Run(() =>
                {
                    shellTab.Alert = missing > 0
                        ? Loc.P("Optimize.Startup.Shell.Missing", missing) : null;
                    vm.SetRows(shellTab, rows);
                });
            });

            // Office: the info header stays only when load times were read.
            if (officeTab != null)
            {
                Task.Run(() =>
                {
                    List<StartupRow> rows = null;
                    bool loadTimes = false;
                    try { rows = OfficeRows(out loadTimes); }
                    catch (Exception ex) { Log("[Optimize] office", ex); officeTab.EmptyText = Loc.T("Optimize.Startup.Office.ReadFailed"); }
                    // loadTimes also stays false when OfficeRows throws, so a failed read drops
                    // the header as well.
                    Run(() => { if (!loadTimes) officeTab.InfoHeader = null; vm.SetRows(officeTab, rows); });
                });
            }

            // Browsers: extensions are read only while the feature is on.
            if (browserTabs.Count > 0)
            {
                Task.Run(() =>
                {
                    // Starts empty, so with the feature off or a failed read every browser tab
                    // gets an empty list.
                    var rows = new Dictionary<string, List<StartupRow>>();
                    if (extOn)
                    {
                        try { rows = ExtensionRows(); }
                        catch (Exception ex) { Log("[Optimize] extensions", ex); foreach (var bt in browserTabs) bt.EmptyText = Loc.T("Optimize.Startup.Browser.ReadFailed"); }
                    }
                    Run(() =>
                    {
                        // Install names already match the tab ids.
                        foreach (var bt in browserTabs)
                        {
                            // A browser with no entry in the dictionary gets an empty list rather
                            // than null.
                            vm.SetRows(bt, rows.TryGetValue(bt.Name, out var rs) ? rs : new List<StartupRow>());
                            bt.Remove = RemoveExtension;
                        }
                    });
                });
            }
            return vm;
        }

        /// <summary>The note line for a browser's Optimize tab.</summary>
        private static string BrowserNote(BrowserDef b)
        {
            if (b == null) return null;
            if (b.Mail) return Loc.T("Optimize.Startup.Browser.ThunderbirdNote");
            if (b.Portable)
                return Loc.F("Optimize.Startup.Browser.RatingOnlyAddonsNote", b.Name, b.ExtensionsPage);
            if (b.Engine == BrowserEngine.Gecko)
            {
                // A Gecko browser that cannot remove extensions gets the same rating-only add-ons
                // note as a portable browser.
                if (!b.CanRemove)
                    return Loc.F("Optimize.Startup.Browser.RatingOnlyAddonsNote", b.Name, b.ExtensionsPage);
                return b.Id == "firefox" ? Loc.T("Optimize.Startup.Browser.FirefoxNote")
                                         : Loc.F("Optimize.Startup.Browser.GeckoNote", b.Name);
            }
            if (b.Id == "opera")
                return Loc.T("Optimize.Startup.Browser.OperaNote");
            // Without a switch, the note names the extensions page only when the catalog gives
            // one.
            if (!b.CanSwitch)
                return b.ExtensionsPage == null ? Loc.F("Optimize.Startup.Browser.RatingOnlyNoPage", b.Name)
                    : Loc.F("Optimize.Startup.Browser.RatingOnlyNote", b.Name, b.ExtensionsPage);
            if (b.SharesSwitchWith != null)
                return Loc.F("Optimize.Startup.Browser.SharedNote", b.Name, b.SharesSwitchWith);
            // Lists the browsers that share this one's switch; for example, two entries whose
            // SharesSwitchWith equals b.Name are joined as "A, B" into the channels variant.
            var shared = BrowserCatalog.All.Where(x => x.SharesSwitchWith == b.Name)
                                            .Select(x => x.Name).ToList();
            return shared.Count == 0 ? Loc.F("Optimize.Startup.Browser.PolicyNote", b.Name)
                : Loc.F("Optimize.Startup.Browser.PolicyNoteChannels", b.Name, string.Join(", ", shared));
        }

        /// <summary>
        /// Cheap "is Office here" probe: Click-to-Run registers its config,
        /// classic MSIs register a 16.0/15.0 install root, or the user has
        /// add-in lists. Any throw counts as "not installed".
        /// </summary>
        private static bool OfficeInstalled()
        {
            try
            {
                // Any exception from the registry reads is caught below and counts as not
                // installed.
                var reg = new RealRegistryTree();
                foreach (var path in new[]
                         {
                             @"SOFTWARE\Microsoft\Office\ClickToRun\Configuration",
                             @"SOFTWARE\Microsoft\Office\16.0\Common\InstallRoot",
                             @"SOFTWARE\WOW6432Node\Microsoft\Office\16.0\Common\InstallRoot",
                             @"SOFTWARE\Microsoft\Office\15.0\Common\InstallRoot",
                             @"SOFTWARE\WOW6432Node\Microsoft\Office\15.0\Common\InstallRoot",
                         })
                {
                    // A key counts as present when it has at least one value name; the first hit
                    // returns true without checking the remaining paths.
                    if (((RealRegistry)reg).ValueNames("HKLM", path).Any())
                        return true;
                }
                // HKCU Addins = the user's Options > Add-ins list.
                return OfficeAddins.Apps.Any(a => reg.SubKeyNames("HKCU", @"Software\Microsoft\Office\" + a + @"\Addins").Any());
            }
            catch (Exception) { return false; }
        }

        // -- Optimize tabs ---------------------------------------------

        /// <summary>
        /// Startup services; switching one off asks first, and any change
        /// needs admin rights.
        /// </summary>
        private List<StartupRow> ServiceRows()
        {
            // Rows are not removable; toggling is blocked for the app's own services, which show a
            // note explaining why.
            var items = new List<StartupRow>();
            foreach (var s in StartupServices.List())
            {
                var row = new StartupRow
                {
                    Data = s,
                    Name = s.DisplayName,
                    Detail = Loc.F("Optimize.Startup.Services.Detail",
                        string.IsNullOrEmpty(s.Publisher) ? Loc.T("Optimize.Startup.Services.UnknownPublisher") : s.Publisher, s.Path),
                    Info = s.StartText,
                    Enabled = s.StartsWithWindows,
                    CanRemove = false,
                    CanToggle = !s.IsOurs,
                    ToggleNote = s.IsOurs ? Loc.T("Optimize.Startup.Services.OursNote") : null,
                };
                // Subscribe after the initial value is set, so mount
                // seeding never fires a service write.
                row.PropertyChanged += (o, e) =>
                {
                    // Returns early when Quiet is set or when any property other than Enabled
                    // changes; the rollbacks below go through SetEnabledQuietly.
                    if (e.PropertyName != nameof(StartupRow.Enabled) || row.Quiet) return;
                    var on = row.Enabled;
                    // Only switching a service off asks first; declining puts the switch back on.
                    if (!on && !Confirm(Loc.F("Optimize.Startup.Services.ConfirmStop", s.DisplayName),
                            "DraleRel"))
                    { row.SetEnabledQuietly(true); return; }
                    // Refusing the admin step restores the value the row had before the click.
                    if (!AdminOrRestart("Options.Admin.MachineWide", "optimize:services",
                            "Startup service " + s.DisplayName))
                    { row.SetEnabledQuietly(!on); return; }
                    Task.Run(() =>
                    {
                        string err;
                        try { err = StartupSwitches.SetService(StartupRescue(), s, on); }
                        catch (Exception ex) { err = ex.Message; }
                        Run(() =>
                        {
                            // If the write failed and the service's StartsWithWindows still
                            // differs from the request, the switch rolls back and the error is
                            // shown. For example, a request to turn off (on=false) that fails
                            // while StartsWithWindows is still true sets the row back to on. If
                            // the state already matches, only the error is shown.
                            if (err != null && s.StartsWithWindows != on)
                            { row.SetEnabledQuietly(!on); Tell(err); }
                            else if (err != null)
                                Tell(err);
                        });
                    });
                };
                items.Add(row);
            }
            // Every row here holds a StartupServiceItem in Data, so the cast holds; each service
            // path is recorded with the kind "service".
            UnknownItems.Note(items.Select(r => (StartupServiceItem)r.Data)
                .Select(x => new UnknownSeen(x.Path, "service")).ToList());
            return items;
        }

        /// <summary>
        /// Scheduled tasks; the publisher falls back to the task's author
        /// when the program carries no trusted signer.
        /// </summary>
        private List<StartupRow> TaskRows()
        {
            // The same source is used both to list the tasks and, in the toggle handler, to write
            // them.
            var source = new RealTaskSource();
            var items = new List<StartupRow>();
            foreach (var t in ScheduledTasks.List(source.All(), TrustRatingService.GetTrustRating))
            {
                // Publisher order: trusted publisher text, then the task author unless it is blank
                // or starts with "$(", then the unknown-publisher text.
                var pub = !string.IsNullOrEmpty(t.Publisher) ? TrustDisplay.Text(t.Publisher)
                    : (!string.IsNullOrWhiteSpace(t.Task.Author) && !t.Task.Author.StartsWith("$(")
                        ? t.Task.Author : Loc.T("Optimize.Startup.Services.UnknownPublisher"));
                var trig = ScheduledTasks.TriggerSummary(t.Task);
                var row = new StartupRow
                {
                    Data = t,
                    Name = t.Task.Name,
                    Detail = Loc.F("Optimize.Startup.Tasks.Detail",
                        pub, string.IsNullOrEmpty(trig) ? t.Command : (trig + " · " + t.Command)),
                    LastUsed = t.Task.LastRun.HasValue ? LastUsedRules.Ago(t.Task.LastRun, DateTime.Now) : Loc.T("Optimize.Startup.Tasks.NeverRan"),
                    LastUsedAt = t.Task.LastRun,
                    IsStale = !t.Task.LastRun.HasValue && t.Trust != TrustLevel.Signed,
                    Enabled = t.Enabled,
                    CanRemove = false,
                    CanToggle = !t.IsOurs,
                    ToggleNote = t.IsOurs ? Loc.T("Engine.Tasks.Ours") : null,
                };
                row.PropertyChanged += (o, e) =>
                {
                    if (e.PropertyName != nameof(StartupRow.Enabled) || row.Quiet) return;
                    var on = row.Enabled;
                    // Tasks toggle without a confirmation or an admin prompt; any error rolls the
                    // switch back and is shown.
                    Task.Run(() =>
                    {
                        string err;
                        try { err = ScheduledTasks.SetEnabled(source, t, on, StartupRescue()); }
                        catch (Exception ex) { err = ex.Message; }
                        Run(() =>
                        {
                            if (err != null) { row.SetEnabledQuietly(!on); Tell(err); }
                        });
                    });
                };
                items.Add(row);
            }
            UnknownItems.Note(items.Select(r => (StartupTask)r.Data)
                .Select(x => new UnknownSeen(x.Program, "task")).ToList());
            return items;
        }

        /// <summary>
        /// Right-click menu entries, trust-checked; entries whose file is
        /// missing are flagged instead of rated.
        /// </summary>
        private List<StartupRow> ShellRows()
        {
            // The same registry tree is used to read the entries and, in the handler, to write
            // them with SetOff.
            var reg = new RealRegistryTree();
            var items = new List<StartupRow>();
            foreach (var e in ShellMenu.ForTab(ShellMenu.Read(reg,
                         null, TrustRatingService.GetTrustRating, null, true)))
            {
                var where = ShellMenu.WhereText(e);
                var bits = new List<string>();
                if (!string.IsNullOrEmpty(where)) bits.Add(where);
                if (e.Is32) bits.Add(Loc.T("Optimize.Startup.Shell.Is32"));
                if (e.Root == "HKCU") bits.Add(Loc.T("Optimize.Startup.Shell.ThisUser"));
                // For example, a where text plus Is32 and an HKCU root gives " · where · Is32 text
                // · ThisUser text"; with no bits it stays empty.
                var extra = bits.Count > 0 ? (" · " + string.Join(" · ", bits)) : "";
                // A null Trust or any level other than Signed shows the not-signed text.
                var publisher = e.Trust?.Level == TrustLevel.Signed ? TrustDisplay.Text(e.Trust.Publisher)
                    : Loc.T("Optimize.Startup.Shell.NotSigned");
                var row = new StartupRow
                {
                    Data = e,
                    Name = e.Name,
                    IsMissing = e.FileMissing,
                    Detail = e.FileMissing
                        ? (Loc.F("Optimize.Startup.Shell.DetailMissing", e.File) + extra)
                        : (Loc.F("Optimize.Startup.Shell.Detail", publisher, e.File) + extra),
                    Trust = e.FileMissing ? ShellMenu.BadgeToken(e) : Trust(e.Trust),
                    TrustLabel = e.FileMissing ? Loc.T("Optimize.Startup.Shell.FileMissing") : null,
                    Enabled = !e.Off,
                    CanRemove = false,
                };
                row.PropertyChanged += (o, e2) =>
                {
                    if (e2.PropertyName != nameof(StartupRow.Enabled) || row.Quiet) return;
                    var on = row.Enabled;
                    Task.Run(() =>
                    {
                        string err;
                        try { err = ShellMenu.SetOff(reg, e, !on, StartupRescue()); }
                        catch (Exception ex) { err = ex.Message; }
                        Run(() =>
                        {
                            if (err != null)
                            {
                                row.SetEnabledQuietly(!on);
                                // Without admin rights, offer the elevated
                                // restart instead of the error.
                                if (IsAdminNow()) Tell(err);
                                else AdminOrRestart("Options.Admin.MachineWide",
                                    "optimize:shell", "Right-click menu entry");
                            }
                        });
                    });
                };
                items.Add(row);
            }
            // Entries with a missing file are left out; the rest are recorded with their file and
            // trust result.
            UnknownItems.Note(items.Where(r => !((ShellMenuEntry)r.Data).FileMissing)
                .Select(r => (ShellMenuEntry)r.Data)
                .Select(x => new UnknownSeen(x.File, "shell extension", x.Trust)).ToList());
            return items;
        }
    }
}
