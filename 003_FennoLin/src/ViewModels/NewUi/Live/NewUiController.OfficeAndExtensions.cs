/*
 * Builds the startup screen's rows for Office add-ins and browser extensions, and wires each row
 * so that flipping its switch writes the change on a worker task and puts the switch back if the
 * write fails. OfficeRows reads every add-in once and emits, for each app in Apps order, a header
 * row followed by that app's add-ins or an empty marker; it then passes the listed add-ins to
 * UnknownItems. ExtensionRows loads each browser's allowed and update-blocked IDs once per refresh
 * and returns the rows keyed by browser name, with ExtensionReason and StoreKey composing each
 * row's detail text. RemoveExtension confirms first, removes on a worker task and then refreshes
 * through the page key it captured at the start. ShowExtensionsTab brings the main window forward
 * before navigating.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Services.Browsers;
using Services.Localization;
using Services.Reputation;
using Services.Rescue;
using Services.TrustRating;
using FennoLin.ViewModels.NewUi.Screens;

namespace FennoLin.ViewModels.NewUi.Live
{
    /// <summary>
    /// The live new UI's Optimize catalogue: the startup rows for Office add-ins and browser
    /// extensions, read from the machine and acted on through the visible screen.
    /// </summary>
    public partial class NewUiController : Prism.Mvvm.BindableBase
    {
        // ---------- startup: Office add-ins (grouped by app) ----------

        /// <summary>
        /// One group per Office app, with its add-ins beneath it - an app without any says so.
        /// Add-ins whose own switch is off are still shown.
        /// </summary>
        private List<StartupRow> OfficeRows(out bool showLoadTimes)
        {
            // The same registry tree is used for the read below and is captured by every row's
            // switch handler for the later writes.
            var reg = new Services.StartupManager.RealRegistryTree();
            // Each add-in with its signature verdict and the load time Office recorded for it.
            var all = Services.StartupManager.OfficeAddins.Read(reg, Services.TrustRating.TrustRatingService.GetTrustRating);

            showLoadTimes = Services.StartupManager.OfficeAddins.ShowLoadTimes(all);

            var rows = new List<StartupRow>();
            // The index a becomes GroupOrder for the header, the empty marker and the add-in rows
            // alike, so all of one app's rows share a value; the second app in Apps gets 1 on each
            // of its rows.
            for (int a = 0; a < Services.StartupManager.OfficeAddins.Apps.Length; a++)
            {
                string app = Services.StartupManager.OfficeAddins.Apps[a];
                rows.Add(new StartupRow
                {
                    Name = app,
                    IsGroup = true,
                    GroupOrder = a,
                    CanToggle = false,
                    CanRemove = false,
                });
                // Only add-ins whose App matches an entry in Apps are listed, and only listed
                // add-ins reach UnknownItems below.
                var mine = all.Where(x => x.App == app).ToList();
                // Say there is nothing here - a bare "Word" header over nothing reads as a broken list.
                if (mine.Count == 0)
                {
                    rows.Add(new StartupRow
                    {
                        Name = Loc.T("Optimize.Startup.Office.NoAddins"),
                        IsGroupEmpty = true,
                        GroupOrder = a,
                        CanToggle = false,
                        CanRemove = false,
                    });
                }
                foreach (var x in mine)
                {
                    // A missing file takes precedence over any trust level. The publisher is named
                    // only for Signed or Known, and everything else, including a null Trust, reads
                    // as an unknown publisher.
                    string who = TrustDisplay.IsMissing(x.Trust) ? Loc.T("Optimize.Startup.Shell.FileMissing")
                        : x.Trust != null && (x.Trust.Level == TrustLevel.Signed || x.Trust.Level == TrustLevel.Known)
                        ? TrustDisplay.Text(x.Trust.Publisher) : Loc.T("Optimize.Startup.Services.UnknownPublisher");

                    // Kind always comes first. At most one of the Office-off note, the policy note
                    // or the file path follows, in that priority, so an add-in disabled by Office
                    // shows no path. An all-users add-in disabled by Excel reads as Kind · all
                    // users · off-by-Excel.
                    var parts = new List<string> { x.Kind };
                    if (x.AllUsers) parts.Add(Loc.T("Optimize.Startup.Office.AllUsers"));
                    if (x.DisabledByOffice)
                        // Say which app turned it off, rather than only that it is off.
                        parts.Add(Loc.F("Optimize.Startup.Office.OffByApp", x.App));
                    else if (x.ManagedByPolicy) parts.Add(Loc.T("Optimize.Startup.Office.ByPolicy"));
                    else if (!string.IsNullOrEmpty(x.File)) parts.Add(x.File);

                    // A load of a second or more counts as slow.
                    bool slow = x.LoadMs.HasValue && x.LoadMs.Value >= 1000;

                    // Load times are passed in seconds: LoadMs 1500 gives 1.5 with the slow
                    // wording and IsStale true, while 999 gives 0.999 with the plain wording. With
                    // no LoadMs, LastUsed stays null. The switch is locked whenever policy or
                    // Office controls the add-in, and ToggleNote gives that reason.
                    var row = new StartupRow
                    {
                        Data = x,
                        Name = x.Name,
                        GroupOrder = a,
                        Detail = Loc.F("Optimize.Startup.Office.Detail", who, string.Join(" · ", parts)),
                        // Office's recorded load time, when there is one.
                        LastUsed = x.LoadMs.HasValue
                            ? Loc.F(slow ? "Optimize.Startup.Office.LoadSlow" : "Optimize.Startup.Office.Load", x.LoadMs.Value / 1000d)
                            : null,
                        IsStale = slow,
                        AddonTrust = x.Trust != null ? Trust(x.Trust) : "Unknown",
                        Enabled = x.Enabled,
                        CanRemove = false, // there is no uninstaller that removes just the add-in key
                        CanToggle = !x.ManagedByPolicy && !x.DisabledByOffice,
                        ToggleNote = x.ManagedByPolicy
                            ? Loc.T("Engine.Office.Managed")
                            : x.DisabledByOffice ? Loc.F("Engine.Office.DisabledByOffice", x.App) : null,
                    };
                    // The handler hears every property change but acts only on Enabled changes
                    // made while the row is not Quiet. This stops the quiet revert below from
                    // starting another write.
                    row.PropertyChanged += (_, ev) =>
                    {
                        if (ev.PropertyName != nameof(StartupRow.Enabled) || row.Quiet) return;
                        // The new state is read here on the UI thread, so the worker writes the
                        // value the user chose even if the row changes again later.
                        bool on = row.Enabled;
                        Task.Run(() =>
                        {
                            // A null err means success. An exception is turned into its message,
                            // so a thrown failure and a reported failure are handled the same way.
                            string err;
                            // Writing this key may need administrator rights.
                            try { err = Services.StartupManager.OfficeAddins.SetOn(reg, x, on, StartupRescue()); }
                            catch (Exception ex) { err = ex.Message; }
                            // The row and any dialogs are touched only inside Run, after the
                            // worker has finished.
                            Run(() =>
                            {
                                if (err != null)
                                {
                                    // The switch goes back to its state before the click, without
                                    // firing the handler again.
                                    row.SetEnabledQuietly(!on);
                                    // Already elevated: rights were not the problem, so say what went wrong.
                                    if (IsAdminNow()) Tell(err);
                                    else AdminOrRestart("Options.Admin.MachineWide", "optimize:office", "Office add-in");
                                }
                            });
                        });
                    };
                    rows.Add(row);
                }
            }
            // Hand the listed add-ins to the unknown-items review.
            UnknownItems.Note(rows.Select(r => r.Data as Services.StartupManager.OfficeAddin).Where(x => x != null)
                .Select(x => new UnknownSeen(x.File, "Office add-in", x.Trust)).ToList());
            // Header rows, empty markers and add-in rows are returned in a single flat list, and
            // GroupOrder ties each row to its app.
            return rows;
        }

        // ---------- startup: browser extensions ----------

        /// <summary>
        /// One row per browser extension, grouped by browser. Where the switch cannot be used
        /// it is greyed out and says why.
        /// </summary>
        private Dictionary<string, List<StartupRow>> ExtensionRows()
        {
            var toggler = new Services.BrowserExtensions.BrowserExtensionToggler();

            // Which extensions each browser currently allows - loaded once for the refresh,
            // not once a switch.
            var allow = Services.BrowserExtensions.BrowserInstalls.All.ToDictionary(
                b => b, b => Services.BrowserExtensions.BrowserExtensionsService.AllowedIds(b));
            // An extension whose ID is in its browser's update-blocked set is always shown as off,
            // whatever e.Enabled says.
            var pinned = Services.BrowserExtensions.BrowserInstalls.All.ToDictionary(
                b => b, b => Services.BrowserExtensions.BrowserExtensionsService.UpdateBlockedIds(b));

            var byBrowser = new Dictionary<string, List<StartupRow>>();
            var found = Services.BrowserExtensions.BrowserExtensionsService.GetAll();
            // Grouping uses the Browser string on each extension. Because of this, a browser with
            // no extensions gets no entry in the result.
            foreach (var group in found.GroupBy(e => e.Browser))
            {
                // How many profiles a browser has decides whether a name needs saying at all.
                bool many = Services.BrowserExtensions.BrowserInstalls.ManyProfiles(group.Key);
                var def = BrowserCatalog.ByName(group.Key);
                var rows = new List<StartupRow>();
                foreach (var e in group)
                {
                    // A null Id is looked up as an empty string. A browser absent from either
                    // dictionary counts as neither allowed nor held.
                    bool allowed = allow.TryGetValue(e.Browser, out var a2) && a2.Contains(e.Id ?? "");
                    bool held = pinned.TryGetValue(e.Browser, out var p2) && p2.Contains(e.Id ?? "");
                    // A null reason is what allows the switch to be used; otherwise the reason
                    // becomes the greyed switch's note.
                    string blocked = Services.BrowserExtensions.BrowserExtensionToggler.CantToggleReason(e, allowed);
                    // Whether the row shows a switch and a delete button depends only on the
                    // browser definition, so every row in this group gets the same answer.
                    Services.BrowserExtensions.BrowserExtensionToggler.Controls(def, out bool hasSwitch, out bool hasDelete);
                    var v = new StartupRow
                    {
                        Data = e,
                        Name = e.Name,
                        // Why it sits here: store or sideloaded, which profile, when it was added,
                        // what it was granted.
                        Detail = ExtensionReason(e, many),
                        AddonTrust = Trust(e.Trust),
                        Enabled = e.Enabled && !held,
                        // Where the switch cannot be used it greys out with the reason.
                        CanToggle = blocked == null,
                        ToggleNote = blocked,
                        CanRemove = hasDelete,
                        ShowSwitch = hasSwitch,
                    };
                    // Only the switch touches anything.
                    v.PropertyChanged += (_, ev) =>
                    {
                        if (ev.PropertyName != nameof(StartupRow.Enabled) || v.Quiet) return;
                        // Only turning a shared switch off asks first. Turning it on goes straight
                        // to the write, and cancelling the question restores on.
                        bool on = v.Enabled;
                        // A switch this browser shares with another is confirmed before it is turned off.
                        if (!on && def?.SharesSwitchWith != null && !Confirm(Loc.F("Optimize.Startup.Browser.SharedConfirm", e.Name, def.Name, def.SharesSwitchWith), "DraleRel"))
                        {
                            v.SetEnabledQuietly(true); // revert without re-firing
                            return;
                        }
                        Task.Run(() =>
                        {
                            string err;
                            bool byPolicy = false;
                            // SetOff takes the opposite of the switch, so switching on passes
                            // false. byPolicy reports whether policy decided the outcome.
                            try { err = new Services.BrowserExtensions.BrowserExtensionToggler { Rescue = StartupRescue() }.SetOff(e, !on, out byPolicy); }
                            catch (Exception ex) { err = Loc.F("Optimize.Startup.Browser.ChangeFailed", ex.Message); }
                            // The result goes to the UI through the application dispatcher. If
                            // there is no current application or dispatcher, nothing is reverted
                            // or shown.
                            Application.Current?.Dispatcher?.BeginInvoke(new Action(() =>
                            {
                                if (err == null) return;
                                // When policy caused the failure, the switch is forced off instead
                                // of going back to its previous state; the error is shown either
                                // way.
                                if (byPolicy) v.SetEnabledQuietly(false);
                                else v.SetEnabledQuietly(!on);
                                Tell(err);
                            }));
                        });
                    };
                    rows.Add(v);
                }
                byBrowser[group.Key] = rows;
            }
            return byBrowser;
        }

        /// <summary>
        /// Why an extension sits in the startup table - its trust verdict or who makes it, a
        /// special permission it was granted, when it was added, which profile it belongs to
        /// and whether it is off.
        /// </summary>
        internal static string ExtensionReason(Services.BrowserExtensions.BrowserExtension e, bool showProfile)
        {
            var parts = new List<string>();
            var trust = e.Trust;
            // A reason is shown only for levels other than Signed and Known. When the reason is
            // used, the publisher is not. The first letter is upper-cased in the UI culture, so
            // displayed text "unsigned" becomes "Unsigned".
            if (trust != null && trust.Level != TrustLevel.Signed && trust.Level != TrustLevel.Known
                && !string.IsNullOrEmpty(trust.Reason))
            {
                var reason = Services.TrustRating.TrustDisplay.Text(trust.Reason);
                parts.Add(char.ToUpper(reason[0], Loc.Culture) + reason.Substring(1));
            }
            else if (trust != null && !string.IsNullOrEmpty(trust.Publisher))
            {
                // The publisher "Store" is replaced by the wording for the store that StoreKey
                // picks for this browser.
                parts.Add(trust.Publisher == "Store"
                    ? Loc.T(StoreKey(e))
                    : Services.TrustRating.TrustDisplay.Text(trust.Publisher));
            }
            // Only the first permission the manifest carries is named, and only when it is special.
            var perm = e.Permissions?.FirstOrDefault();
            // The permission is skipped when an earlier part already contains it, compared without
            // case, so the same word is not shown twice.
            if (!string.IsNullOrEmpty(perm) && e.HasSpecialPermissions
                && !parts.Any(p => p.IndexOf(perm, StringComparison.OrdinalIgnoreCase) >= 0))
                parts.Add(perm);

            // Parts always follow this order: trust or maker, permission, date added, profile,
            // then the off note.
            if (e.Installed.HasValue)
                parts.Add(Loc.F("Optimize.Startup.Browser.Added", LocDates.Medium(e.Installed.Value)));
            if (showProfile && !string.IsNullOrEmpty(e.Profile)) parts.Add(e.Profile);
            if (!e.Enabled) parts.Add(Loc.F("Optimize.Startup.Browser.OffIn", e.Browser));
            return string.Join(" · ", parts);
        }

        /// <summary>
        /// Which store a store extension comes from, named by the browser that holds it
        /// (FromThunderbird / FromFirefox / FromOpera / FromEdge / FromChrome).
        /// </summary>
        private static string StoreKey(Services.BrowserExtensions.BrowserExtension e)
        {
            var def = BrowserCatalog.ByName(e.Browser);
            // Checks run in order, so a mail client is named before the Gecko test and a Gecko
            // browser before the Opera test. An unknown browser (def null) or any unmatched one
            // falls through to the Chrome key.
            if (def != null && def.Mail) return "Optimize.Startup.Browser.FromThunderbird";
            if (def != null && def.Engine == BrowserEngine.Gecko) return "Optimize.Startup.Browser.FromFirefox";
            if (def != null && def.OperaLayout) return "Optimize.Startup.Browser.FromOpera";
            if (def != null && (def.Id == "edge" || def.SharesSwitchWith == "Edge")) return "Optimize.Startup.Browser.FromEdge";
            return "Optimize.Startup.Browser.FromChrome";
        }

        private void RemoveExtension(StartupRow r)
        {
            // Rows without a browser extension in Data, including a null row, are ignored.
            if (!(r?.Data is Services.BrowserExtensions.BrowserExtension e)) return;
            // A browser whose extensions cannot be removed from outside gets told where to do it instead.
            var def = BrowserCatalog.ByName(e.Browser);
            // A browser missing from the catalogue is treated as removable.
            if (def != null && !def.CanRemove)
            {
                Tell(def.Id == "opera"
                    ? Loc.F("Optimize.Startup.Browser.OperaRemove", e.Name)
                    : Loc.F("Optimize.Startup.Browser.CantRemove", e.Browser, def.ExtensionsPage ?? e.Browser, e.Name));
                return;
            }
            // A policy-installed extension gets its own confirmation.
            if (!Confirm(Loc.F(e.ForcedByPolicy ? "Optimize.Startup.Browser.RemoveConfirmForced" : "Optimize.Startup.Browser.RemoveConfirm", e.Name, e.Browser), "DraleRel"))
                return;
            // The page key is captured on the UI thread before the work starts, so the refresh
            // afterwards is aimed at the page the removal began from.
            string key = Current?.Key;
            Task.Run(() =>
            {
                string msg;
                try
                {
                    var r2 = new Services.BrowserExtensions.BrowserExtensionRemover { Rescue = new RescueCenter(), StartupTitle = true }.Remove(e);
                    msg = r2.Message;
                    // The policy note is added only after a removal that reports done, and the
                    // wording depends on whether the PC is managed.
                    if (r2.Done && e.ForcedByPolicy)
                        msg += "\n\n" + Services.BrowserExtensions.BrowserExtensionToggler.PolicyRemoveNote(e,
                            Services.BrowserExtensions.BrowserExtensionToggler.IsManagedPc());
                }
                catch (Exception ex) { Log("[Optimize] extension remove", ex); msg = Loc.F("Optimize.Startup.Browser.RemoveFailed", ex.Message); }
                // An empty message shows nothing, but RefreshIf runs after every removal, whether
                // it succeeded or failed.
                Run(() => { if (!string.IsNullOrEmpty(msg)) Tell(msg); RefreshIf(key); });
            });
        }

        /// <summary>
        /// Bring the main window up - shown, restored and active - and go to the page for the key.
        /// </summary>
        internal void ShowExtensionsTab(string key)
        {
            Run(() =>
            {
                var w = Application.Current?.MainWindow;
                // With no main window, the navigation below still happens.
                if (w != null)
                {
                    if (!w.IsVisible) w.Show();
                    if (w.WindowState == WindowState.Minimized) w.WindowState = WindowState.Normal;
                    w.Activate();
                }
                // The key passes through RedirectKey before Go, so the page opened can differ from
                // the key the caller gave.
                Go(RedirectKey(key), clearBack: true);
            });
        }
    }
}
