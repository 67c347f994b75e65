/*
 * Builds the Options screen's view model again on each visit and connects it to the classic shell,
 * the quarantine, the rescue list and several settings services. Each command is a closure over
 * locals made during that build, such as the quarantine dictionary, the classic settings instance
 * and the shared "saved" action, so it sees those values until Options is built again. The
 * subscription card reads the local activation code first and then fetches the account's computers
 * on a worker thread. Results come back through Run and are dropped if the user has left Options.
 * Removing a computer, or this PC, runs off-thread, reports the server's answer, and then
 * refreshes the list or switches the app to Free through SetActivated. The computer-list cache
 * fields, _licenseRefreshPending and _licenseTimer carry state from one build to the next.
 */
namespace FennoLin.ViewModels.NewUi.Live
{
    using System;
    using System.Linq;
    using System.Windows;
    using Services.Localization;

    public partial class NewUiController : Prism.Mvvm.BindableBase {
        /// <summary>Options, built fresh per visit: rescue list,
        /// ignored items, subscription, update tab, settings cards
        /// and schedule.  settings is the classic's SettingsViewModel
        /// when the shell has one, null otherwise — everything that
        /// needs a classic setting checks for it.</summary>
        private object BuildOptions(string tab)
    {
        // Starts from CreateSample(IsPro). Later steps clear and refill its collections and
        // overwrite its fields, so any value not set below keeps what CreateSample gave it
        // (Version, for example, falls back to it).
        var vm = ViewModels.NewUi.Screens.OptionsViewModel.CreateSample(IsPro);
        vm.GetProCommand = GetProFor("options-scheduler");
        // Free users see the subscription section only when their seats are full. WireSubscription
        // mirrors this and returns before loading computers when the app is neither Pro nor out of
        // seats.
        vm.ShowSubscriptionForFree = !IsPro && _seatsFull;
        vm.Tab = Services.Utils.SubscriptionTab.TabFor(tab);
        // Both casts give null when there is no shell or the shell holds another type. Every later
        // use of settings is null-guarded, so cards and the schedule that need it are simply left
        // out.
        var settings = _shell?.SettingsVM as SettingsViewModel;
        var registration = _shell?.RegisterVM as RegisterViewModel;
        // Version of the running app.
        try { vm.Version = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? vm.Version; } catch (System.Exception) { }
        // Update history.
        vm.UpdateStatus = "";
        // Rescue.
        vm.Rescue.Clear();
        try
        {
            // The rescue center is listed again inside the commands below, so those commands see
            // the rescue state at click time, not at build time.
            var rc = new Services.Rescue.RescueCenter(null);
            rc.Legacy = LegacyRescueEntries;
            // The quarantine item behind each row, when there is one.
            var quarantine = Services.Antispyware.QuarantineService.Default;
            // Keys are "quarantine-" plus the item's Id, matching the form of rescue entry Ids. A
            // quarantine item with Id 7 is stored under "quarantine-7", and the rescue row with
            // that Id gets its detection. The dictionary is filled once per build.
            var quarantined = new System.Collections.Generic.Dictionary<string, Services.Antispyware.QuarantineService.Item>();
            // This has its own try so that a failing quarantine listing leaves the dictionary
            // empty while the rescue rows are still listed, just without detections.
            try
            {
                // The indexer assigns rather than adds, so a repeated key keeps the last item
                // instead of throwing.
                foreach (var q in quarantine.List()) { quarantined["quarantine-" + q.Id] = q; }
            }
            catch (System.Exception ex) { Log("quarantine list", ex); }
            // Rows still isolated (not undone), newest first; a row whose item is in the quarantine carries its detection.
            foreach (var entry in rc.List().Where(e => !e.Undone).OrderByDescending(e => e.WhenUtc))
            {
                // The detection is null when the entry has no Id or its item is not in the
                // quarantine. Such a row has nothing for the Not-spyware command to act on.
                Services.Antispyware.QuarantineService.Item q; Services.Reputation.DetectionRef detection =
                    entry.Id != null && quarantined.TryGetValue(entry.Id, out q) ? new Services.Reputation.DetectionRef
                    { Name = q.ThreatName, Path = q.OriginalPath, QuarantineId = q.Id, Source = "quarantine" } : null;
                // Each row keeps the rescue entry in Data, which the Undo and Removed commands
                // read back later.
                vm.Rescue.Add(new ViewModels.NewUi.Screens.RescueEntry
                {
                    Data = entry,
                    When = ViewModels.NewUi.Screens.LocDates.MonthDayTime(entry.WhenUtc.ToLocalTime()),
                    What = entry.DisplayTitle,
                    How = entry.DisplayHow,
                    Detection = detection,
                });
            }
            // Builds the removed list when clicked, from the rescue center's current entries
            // checked against the quarantine dictionary made at build time. An entry not undone
            // whose Id "quarantine-3" is missing from the dictionary counts as gone for good. An
            // entry still in the dictionary is left out because it is still isolated.
            vm.SeeRemovedCommand = new Prism.Commands.DelegateCommand<object>(o =>
            {
                // "Removed" counts both ways: restored (Undone) and gone for good (the item left the quarantine).
                var removed = rc.List()
                    .Select(e => (Id: e.Id,
                                  Title: e.DisplayTitle, How: e.DisplayHow, When: e.WhenUtc, Undone: e.Undone,
                                  GoneForGood: !e.Undone && (e.Id == null || !quarantined.ContainsKey(e.Id))))
                    .Where(r => r.Undone || r.GoneForGood).ToList();
                // The first command restores by id from the removed list. The second opens the
                // Rules section and then tries to bring the named rescue window forward.
                var w = new ViewModels.NewUi.Screens.RemovedItemsViewModel(removed,
                    new Prism.Commands.DelegateCommand<string>(id =>
                    {
                        // The null id becomes "" because Dictionary.TryGetValue throws on a null
                        // key. With no matching item, Undo gets a null component.
                        var component = quarantined.TryGetValue(id ?? "", out var item)
                            ? new Services.Antispyware.Component { Name = item.ThreatName, Path = item.OriginalPath }
                            : null;
                        // Undo gets a row built around the rescue entry with the same id, the same
                        // shape the main list's Undo command passes.
                        Undo(new ViewModels.NewUi.Screens.RescueEntry { Data = rc.List().First(e => e.Id == id) }, component);
                    }),
                    // Fix your settings: open Options on its Rules section.
                    new Prism.Commands.DelegateCommand<string>(which => { Go("options:rules", true, true); if (!ViewModels.NewUi.Live.RescueLive.BringToFront(which)) Tell(Loc.T("Scan.FixYourSettings.WindowMissing")); }));
                // Shows the removed-items window over this controller's window.
                ViewModels.NewUi.Live.RescueLive.ShowRemovedList(Window(), w);
            });
            // Either a row or a bare detection is accepted. The null-coalescing picks whichever
            // form the argument has.
            vm.NotSpywareCommand = new Prism.Commands.DelegateCommand<object>(o =>
            {
                // The card's row command passes the row; the button's passes the detection directly.
                var d = (o as ViewModels.NewUi.Screens.RescueEntry)?.Detection ?? o as Services.Reputation.DetectionRef;
                // Rows without a detection, and arguments of any other type, do nothing.
                if (d == null) { return; }
                // Taken from the quarantine: the dialog says so.
                Views.NewUi.NotSpywareWindow.Ask(Application.Current?.MainWindow, d,
                    d.QuarantineId != null ? Loc.T("Engine.FalsePositive.Dialog.Quarantine") : null);
            });
            // Forgets the false-positive record and then refreshes the classic settings, so the
            // lists built from them show the change.
            vm.RestoreIgnoreCommand = new Prism.Commands.DelegateCommand<Services.Reputation.DetectionRef>(d =>
            {
                // A null detection skips the forget step but still triggers the refresh.
                if (d != null) { Views.NewUi.NotSpywareWindow.Reporter.Forget(d); }
                settings?.Refresh();
            });
            // Same lookup as the removed list: the row's Id finds its quarantine item, and the
            // item's name and original path go to Undo.
            vm.UndoCommand = new Prism.Commands.DelegateCommand<ViewModels.NewUi.Screens.RescueEntry>(d =>
            {
                // The quarantine item behind the row, by its id.
                var id = (d.Data as Services.Rescue.RescueEntry)?.Id;
                var component = id != null && quarantined.TryGetValue(id, out var item)
                    ? new Services.Antispyware.Component { Name = item.ThreatName, Path = item.OriginalPath }
                    : null;
                // Undo receives a null component when the row has no quarantine item.
                Undo(d, component);
            });
        }
        catch (System.Exception ex) { Log("rescue list", ex); }
        // Ignored items: the same rows the classic Options window
        // draws ("never scanned").
        vm.Ignored.Clear();
        // The ignored list is filled only from the classic settings. Without them it stays empty
        // after the Clear above.
        if (settings?.IgnoredItems != null)
            foreach (var it in settings.IgnoredItems)
                vm.Ignored.Add(new ViewModels.NewUi.Screens.IgnoreEntry
                {
                    Data = it, Type = ViewModels.NewUi.Screens.IgnoreEntry.TypeLabel(it.Type),
                    Item = it.Path, Rule = Services.Localization.Loc.T("Options.Ignore.NeverScanned"),
                });
        // AddIgnore receives settings even when it is null. The add, drop and remove commands all
        // share this one instance.
        vm.AddIgnoreCommand = new Prism.Commands.DelegateCommand<string>(p => AddIgnore(settings, p));
        vm.DropIgnoreCommand = new Prism.Commands.DelegateCommand<string[]>(paths =>
        {
            // A drop of several paths is handled as that many single adds, in the order given.
            foreach (var p in paths) AddIgnore(settings, p);
        });
        // RemoveIgnored redraws the ignore page, so the removed row leaves the screen.
        vm.RemoveIgnoreCommand = new Prism.Commands.DelegateCommand<ViewModels.NewUi.Screens.IgnoreEntry>(d => RemoveIgnored(settings, d));
        // History, subscription, upgrade, activation paste and the update tab are each wired by
        // their own helper into the same vm.
        LoadHistory(vm);
        WireSubscription(vm, settings);
        WireUpgrade(vm, registration);
        WirePasteActivation(vm, registration);
        // The lost-code and download links both pass "options" as their second argument.
        vm.LostCodeCommand = new Prism.Commands.DelegateCommand(() => OpenUrl("https://www.dralerel.example/lost-code", "options"));
        WireUpdateTab(vm);
        vm.DownloadCommand = new Prism.Commands.DelegateCommand(() => OpenUrl("https://www.dralerel.example/download", "options"));
        // Every classic Options setting, as the cards the design has.
        // Each reads and writes the classic flag.
        var submit = new Services.FileSubmission.FileSubmissionService();
        vm.Settings.Clear();
        // saved stays null until every card is built and is assigned further down. Card handlers
        // read it when they run, so a toggle after the build uses the assigned action, and the
        // null-conditional covers any earlier call.
        System.Action saved = null;
        System.Action saveOld = () => (Application.Current?.MainWindow as Views.ShellView)?.Show(
            Services.Localization.Loc.T("Shell.Applying.Global"), "Shell.Applying.Global");
        // Each card's Changed handler first applies the new state through set (skipped when set is
        // null) and then shows the Saved label.
        Action<string, string, string, Func<bool>, Action<bool>, string> add = (card, label, note, get, set, aid) =>
            vm.Settings.Add(new ViewModels.NewUi.Screens.SettingCheck(card, label, note)
            { Get = get, AutomationId = aid, Changed = c =>
            {
                set?.Invoke(c.IsChecked);
                saved?.Invoke();
            } });
        // Notification settings are loaded once here. Their getters read this snapshot, and their
        // toggles are rewired further down to save through it.
        var ns = Services.Settings.NotifySettings.Load();
        if (settings != null)
        {
            // The classic automatic-update flag. The change is saved to disk at once.
            add("general", Services.Localization.Loc.T("Options.Settings.AutoInstall"), null,
                () => settings.EnableAutoUpdate,
                v => { settings.EnableAutoUpdate = v; SaveSettingsQuietly(settings); },
                "Settings_autoInstall");
        }
        // "Update programs automatically" — the same global switch the
        // Software Updater's own checkbox sets.
        add("general", Services.Localization.Loc.T("Options.Settings.AutoUpdatePrograms"),
            Services.Localization.Loc.T("Options.Settings.AutoUpdatePrograms.Note"),
            () => Services.SoftwareUpdater.AutoUpdatePrograms.IsOn,
            v => Services.SoftwareUpdater.AutoUpdatePrograms.Set(v),
            "Settings_autoUpdatePrograms");
        // Drivers and program updates are read and set through their own statics, so these cards
        // appear even without classic settings.
        add("general", Services.Localization.Loc.T("Options.Settings.AlwaysIncludeDrivers"),
            Services.Localization.Loc.T("Options.Settings.AlwaysIncludeDrivers.Note"),
            () => Services.DriversUpdater.DriverUpdatesSetting.AlwaysInclude,
            v => Services.DriversUpdater.DriverUpdatesSetting.Set(v),
            "Settings_alwaysIncludeDrivers");
        // The right-click menu entries exist only in the classic settings, so they depend on it.
        if (settings != null)
        {
            // The right-click entries.
            add("windows", Services.Localization.Loc.T("Options.Settings.ShredMenu"), null,
                () => settings.ShredContextIsRegistered, v => settings.ShredContextIsRegistered = v, "Settings_shredMenu");
            add("windows", Services.Localization.Loc.T("Options.Settings.UninstallMenu"), null,
                () => settings.UninstallerContextIsRegistered, v => settings.UninstallerContextIsRegistered = v, "Settings_uninstallMenu");
        }
        // The no-prompt start card is offered only when AdminSplit is false. Its setter is given
        // the running app's file location.
        if (!Services.Utils.ElevatedStart.AdminSplit)
        {
            add("windows", Services.Localization.Loc.T("Options.Settings.StartWithoutPrompt"),
                Services.Localization.Loc.T("Options.Settings.StartWithoutPrompt.Note"),
                () => Services.Utils.ElevatedStart.IsOn, v => Services.Utils.ElevatedStart.Set(v, System.Reflection.Assembly.GetEntryAssembly().Location),
                "Settings_startWithoutPrompt");
        }
        // Notifications.
        add("notifications", Services.Localization.Loc.T("Options.Settings.Notify.Protection"),
            Services.Localization.Loc.T("Options.Settings.Notify.Protection.Note"),
            () => ns.ProtectionStatusAlert,
            null, "Settings_notifyProtection");
        // Scan and uninstall notifications keep writing classic flags. The rewiring loop below
        // excludes their two ids for that reason.
        if (settings != null)
        {
            add("notifications", Services.Localization.Loc.T("Options.Settings.NotifyScan"),
                Services.Localization.Loc.T("Options.Settings.NotifyScan.Note"),
                () => settings.EnableScanNotifications, v => settings.EnableScanNotifications = v, "Settings_notifyScan");
            add("notifications", Services.Localization.Loc.T("Options.Settings.NotifyUninstalled"),
                Services.Localization.Loc.T("Options.Settings.NotifyUninstalled.Note"),
                () => settings.EnableUninstallProgramNotification, v => settings.EnableUninstallProgramNotification = v, "Settings_notifyUninstalled");
        }
        // Like the protection card, this one has no setter. The loop below gives it its only way
        // to save.
        add("notifications", Services.Localization.Loc.T("Options.Settings.NotifyUpdates"),
            Services.Localization.Loc.T("Options.Settings.NotifyUpdates.Note"),
            () => ns.WhatsNewAlert,
            null, "Settings_notifyWhatsNew");
        // Subscription alerts are read from the same snapshot and saved by the loop below.
        add("notifications", Services.Localization.Loc.T("Options.Settings.Notify.Subscription"),
            Services.Localization.Loc.T("Options.Settings.Notify.Subscription.Note"),
            () => ns.SubscriptionAlert,
            null, "Settings_notifySubscription");
        // The offers card is shown to Free users only.
        if (!IsPro)
        {
            add("notifications", Services.Localization.Loc.T("Options.Settings.Notify.Offers"),
                Services.Localization.Loc.T("Options.Settings.Notify.Offers.Note"),
                () => ns.OffersAlert,
                null, "Settings_notifyOffers");
        }
        // The last notification card that saves through NotifySettings.
        add("notifications", Services.Localization.Loc.T("Options.Settings.Notify.Problems"),
            Services.Localization.Loc.T("Options.Settings.Notify.Problems.Note"),
            () => ns.ProblemsAlert,
            null, "Settings_notifyProblems");
        // The notification-settings toggles save through NotifySettings.
        foreach (var s in vm.Settings.Where(x => x.Card == "notifications" && x.AutomationId != "Settings_notifyScan" && x.AutomationId != "Settings_notifyUninstalled").ToList())
        {
            // The id is copied now, so each handler saves under the id its own card had when it
            // was wired.
            var id = s.AutomationId;
            // This replaces the handler set by add, which had a null setter for these cards.
            // Turning off Settings_notifyOffers, for example, calls
            // ns.Save("Settings_notifyOffers", false) and then shows Saved.
            s.Changed = c =>
            {
                ns.Save(id, c.IsChecked);
                saved?.Invoke();
            };
        }
        // Privacy
        if (settings != null)
        {
            // Bug reports need the classic settings. The other privacy cards do not.
            add("privacy", Services.Localization.Loc.T("Options.Settings.BugReports"),
                Services.Localization.Loc.T("Options.Settings.BugReports.Note"),
                () => settings.EnableSilentBugReporting,
                v => settings.EnableSilentBugReporting = v, "Settings_bugReports");
        }
        // The fingerprint card appears only when the file-submission flag is on and file uploads
        // are off.
        if (Services.FeatureFlags.IsOn("filesubmission") && !Services.FileSubmission.FileSubmissionService.FileUploadsEnabled)
            add("privacy", Services.Localization.Loc.T("Options.Settings.FileSubmission.Fingerprints"),
                null, () => submit.SubmitUnknownFiles,
                v => submit.SubmitUnknownFiles = v, "Settings_fingerprints");
        // Usage stats read and write through their own static, whatever the shell holds.
        add("privacy", Services.Localization.Loc.T("Options.Settings.UsageStats"),
            Services.Localization.Loc.T("Options.Settings.UsageStats.Note"),
            () => Services.Utils.UsageStats.Enabled,
            v => Services.Utils.UsageStats.SetEnabled(v), "Settings_usageStats");
        // Raised once, after every card has been added, so the view picks up the complete set.
        vm.RaiseSettingCards();
        // An inline "Saved" at each save, gone after a couple of seconds.
        var savedTimer = new System.Windows.Threading.DispatcherTimer { Interval = System.TimeSpan.FromSeconds(2) };
        // The timer fires once per save and clears the label.
        savedTimer.Tick += (s, e) => { savedTimer.Stop(); vm.SettingsSaved = ""; };
        // Stopping and restarting resets the two-second wait. Saves made a second apart keep
        // "Saved" on screen until two seconds after the last one.
        saved = () => { vm.SettingsSaved = Services.Localization.Loc.T("Options.SavedNow"); savedTimer.Stop(); savedTimer.Start(); };
        // Appearance applies at once and is saved too.
        vm.AppearanceIndex = (int)Views.NewUi.Palette.Load();
        // The selected index is cast straight to Palette.Appearance, so the list order must match that
        // enum's order.
        vm.AppearanceChanged = i =>
        {
            Views.NewUi.Palette.Save((Views.NewUi.Palette.Appearance)i);
        };
        // App language: applied and saved at once.
        vm.LanguageChanged = c =>
        {
            // Applies the chosen language synchronously on the UI dispatcher. A choice without a
            // code opens the help article instead.
            if (c?.Code != null) Application.Current.Dispatcher.Invoke(() => Services.Localization.Loc.ApplyWithoutWorkerThreadOnThread(@in: c.Code, forElement: this, onWorkerThreadJustStarted: null));
            else OpenUrl("https://support.dralerel.example/hc/articles/21029786636061");  // guidance
        };
        if (settings != null)
        {
            // The settings index and the file-delete type are converted both ways by ShredTypes,
            // so the shown choice and the saved type stay paired.
            vm.DeletionIndex = Services.ShredTypes.SettingsIndexOf(settings.FileDeleteOption);
            vm.DeletionChanged = i =>
            {
                // Shows Saved but does not save here; SaveCommand saves the classic
                // settings.
                settings.FileDeleteOption = Services.ShredTypes.FileDeleteTypeForSettingsIndex(i);
                saved?.Invoke();
            };
        }
        // Scheduled scans.
        {
            // Every schedule field comes from the classic settings. Without them the view model
            // keeps whatever CreateSample set.
            if (settings != null)
            {
                vm.SchedMode = settings.IsCustomSchedule ? "custom" : "auto";
                // The registry value defaults to false when it is absent.
                vm.SchedUsesManual = Services.Utils.RegistryUtils.GetRegistrySettingValue("ScheduledScanUsesManual", false);
                vm.SchedBrowserIndex = (int)Services.Cleaning.ScheduledBrowsers.Load();
                // The scan action is mapped to a list index by ScheduleDefaults, not used as the
                // raw value.
                vm.SchedActionIndex = Services.Settings.ScheduleDefaults.IndexForAction(settings.AutoScanAction);
                vm.SchedOnlyIdle = settings.AutoScanWhenIdle;
                // The choice boxes are built in the machine's culture.
                var culture = System.Globalization.CultureInfo.CurrentCulture;
                // Start choices are built from today and the saved start date. The selected start
                // is derived from the same two values.
                vm.SchedStartChoices = Services.Settings.ScheduleChoices.StartChoices(System.DateTime.Today, settings.AutoScanStartDate, culture);
                vm.SchedStart = Services.Settings.ScheduleChoices.StartFor(System.DateTime.Today, settings.AutoScanStartDate);
                // Hour, minute and AM/PM become one minute value. That value both seeds the time
                // choices and becomes the selected time.
                var atMinutes = Services.Settings.ScheduleChoices.ToMinutes(settings.SelectedScanHour, settings.SelectedScanMinute, settings.SelectedScanAMPM);
                vm.SchedTimeChoices = Services.Settings.ScheduleChoices.TimeChoices(atMinutes, culture);
                vm.SchedTime = atMinutes;
                // The interval choices are given the saved interval, as the start and time choices
                // are given their saved values.
                vm.SchedEveryChoices = Services.Settings.ScheduleChoices.IntervalChoices(settings.AutoScanDaysInterval);
                // An interval below 1 is shown as 7. A saved 0 gives 7, and a saved 3 stays 3.
                vm.SchedEvery = settings.AutoScanDaysInterval >= 1 ? settings.AutoScanDaysInterval : 7;
                vm.SchedRunMissed = Services.Settings.ScheduleChoices.RunsAfterStartup(settings.AutoScanMissedTaskAction);
                // Task toggles.
                vm.SchedUpdate = settings.EnableAutoUpdate;
                // Scan, shredder and uninstaller toggles each map to a separate classic flag.
                vm.SchedScan = settings.IsScanSchedulingEnabled;
                vm.SchedDriveShredder = settings.IsShredSchedulingEnabled;
                vm.SchedUninstaller = settings.EnableUninstallCleanProgramNotification;
            }
        }
        // Stores the schedule choices and saves the classic settings; SaveSchedule tells whether
        // it was saved.
        vm.SaveCommand = new Prism.Commands.DelegateCommand(() => SaveSchedule(settings, vm));
        return vm;
    }

        /// <summary>This machine's activation code (the classic
        /// SubscriptionUtils read), null if absent.</summary>
        private static string SafeActivationCode()
    {
        // Any exception from reading the code is logged and treated as no code.
        try
        {
            var c = new Services.SubscriptionUtils().getActivationCode();
            // Blank or whitespace-only codes become null, and others are trimmed, so callers only
            // have to test for null.
            return string.IsNullOrWhiteSpace(c) ? null : c.Trim();
        }
        catch (System.Exception ex) { Log("[Subscription] read code", ex); return null; }
    }

        /// <summary>The subscription card: code and PIN copy, computer
        /// removal, account link, renewal date and the computer list.</summary>
        private void WireSubscription(ViewModels.NewUi.Screens.OptionsViewModel vm, SettingsViewModel settings)
    {
        // Copies the full code without spaces.
        vm.CopyCodeCommand = new Prism.Commands.DelegateCommand(() =>
        {
            // The full form of the code is copied with every space removed.
            try { System.Windows.Clipboard.SetText(Services.Utils.SubscriptionView.Full(vm.ActivationCode).Replace(" ", "")); }
            catch (System.Exception ex) { Log("[Subscription] copy", ex); }
            // The label changes to Copied even when the clipboard call failed and was only logged.
            vm.CopyLabel = Services.Localization.Loc.T("Options.Subscription.Copied");
            // Without _ui no timer is started, so the label stays Copied.
            if (_ui == null) return;
            // Each click starts its own two-second timer, and each timer restores the label once
            // and then stops.
            var t = new System.Windows.Threading.DispatcherTimer { Interval = System.TimeSpan.FromSeconds(2) };
            t.Tick += (s, e) => { t.Stop(); vm.CopyLabel = Services.Localization.Loc.T("Options.Subscription.Copy"); };
            t.Start();
        });
        // The account PIN — same copy-on-click.
        vm.CopyPinCommand = new Prism.Commands.DelegateCommand(() =>
        {
            // A missing PIN copies an empty string.
            try { System.Windows.Clipboard.SetText(vm.AccountPin ?? ""); }
            catch (System.Exception ex) { Log("[Subscription] copy PIN", ex); }
            vm.CopyPinLabel = Services.Localization.Loc.T("Options.Subscription.Copied");
            if (_ui == null) return;
            var t = new System.Windows.Threading.DispatcherTimer { Interval = System.TimeSpan.FromSeconds(2) };
            t.Tick += (s, e) => { t.Stop(); vm.CopyPinLabel = Services.Localization.Loc.T("Options.Subscription.CopyPin"); };
            t.Start();
        });
        // This-PC removal: Pro only, and only while the remove-this-pc flag is on.
        vm.CanRemoveThisPc = IsPro && Services.FeatureFlags.IsOn("removethispc");
        // The same RemoveThisPc is used by the dedicated button and by this machine's row in the
        // list.
        vm.RemoveThisPcCommand = new Prism.Commands.DelegateCommand(RemoveThisPc);
        // Remove any computer: this one or another of the account's.
        vm.RemoveComputerCommand = new Prism.Commands.DelegateCommand<ViewModels.NewUi.Screens.ComputerRow>(r =>
        {
            // A this-PC row is removed only while CanRemoveThisPc is set. Otherwise the click does
            // nothing.
            if (r == null) return;
            if (r.IsThisPc) { if (vm.CanRemoveThisPc) RemoveThisPc(); }
            else RemoveOtherPc(vm, r);
        });
        // Setting the flag makes the next build of Options check the license once.
        vm.ManageSubscriptionCommand = new Prism.Commands.DelegateCommand(() =>
        {
            // What's licensed may change on the account site: re-check when Options is built again.
            _licenseRefreshPending = true;
            OpenUrl(Services.Definitions.Constants.MY_ACCOUNT_URL, "options");
        });
        // Without a shell the commands are still wired, but no account data is read.
        if (_shell == null) return;  // sample-data Options
        // The pending flag is cleared before the check starts, so each visit to the account site
        // triggers one check.
        if (_licenseRefreshPending)
        {
            _licenseRefreshPending = false;
            // Just came back from the account site: one off-thread check.
            Services.Utils.TaskExt.Forget(System.Threading.Tasks.Task.Run(() =>
            {
                // A new SubscriptionUtils per check. The online result is applied before the
                // registration status is read, so the Pro/Free answer reflects it.
                var su = new Services.SubscriptionUtils();
                var ol = su.DoOnlineCheck();
                su.ApplyBackgroundOnlineCheckResult(ol);
                bool pro = su.getRegistrationStatus("", false) == Services.Definitions.RegistrationResponseTypes.RegisteredPaid;
                Log($"[Subscription] license re-checked after My Account: {ol} -> {(pro ? "Pro" : "Free")}");
                // Shell and card changes go through Run, not the worker thread.
                Run(() =>
                {
                    // A seat change changes the list shown, so the next line fetch isn't a cache hit.
                    _computersLineAt = System.DateTime.MinValue;
                    // Flip when the tier changed; otherwise refresh the computers.
                    if (_shell.IsActivated != pro) _shell.IsActivated = pro;
                    else LoadComputers(vm, true);
                });
            }), "subscription refresh");
        }
        // No code becomes "", which LoadComputers treats as having no account.
        vm.ActivationCode = SafeActivationCode() ?? "";
        if (IsPro)
        {
            // The stored account details are keyed by the activation code. With nothing stored,
            // Email and Pin become null.
            var pro = Services.Utils.ProAccountStore.Load(vm.ActivationCode);
            vm.AccountEmail = pro?.Email;
            vm.AccountPin = pro?.Pin;
        }
        // The renewal, computers and list fields are reset before the early return, so a Free view
        // shows nothing left over from sample data.
        vm.RenewsOn = "";
        vm.Computers = "";
        vm.ComputersLine = null;
        vm.ComputerList = new System.Collections.Generic.List<ViewModels.NewUi.Screens.ComputerRow>();
        // Free users with seats still free stop here. Free users with full seats go on to load
        // computers but skip the renewal date.
        if (!IsPro && !_seatsFull) return;
        // Renewal date — "renews on" when still ahead.
        if (IsPro)
        {
            try
            {
                // The expiry value is read as DateTime ticks. A value outside DateTime's range
                // throws and leaves RenewsOn empty.
                long e = new Services.SubscriptionUtils().getExpirationDate("SerialExpiryDate");
                var d = new System.DateTime(e);
                // Only a date after today is shown. Today or earlier gives "".
                vm.RenewsOn = d.Date > System.DateTime.Today ? ViewModels.NewUi.Screens.LocDates.Long(d) : "";
            }
            catch (System.Exception) { /* no date */ }
        }
        // Not forced, so a recent answer for the same code can fill the card at once.
        LoadComputers(vm, false);
    }

        /// <summary>The account's computers line and list.  force
        /// bypasses the short cache.</summary>
        private void LoadComputers(ViewModels.NewUi.Screens.OptionsViewModel vm, bool force)
        {
            // Pro and Free-with-full-seats both reach here. Both need a code.
            var code = (vm.ActivationCode ?? "").Trim();
            if (code.Length == 0) return;  // Free: no account
            // The cache is per activation code and kept for ten minutes.
            var fresh = !force && _computersLineCode == code && System.DateTime.UtcNow - _computersLineAt < System.TimeSpan.FromMinutes(10);
            // The cached values fill the card right away. The fetch below still runs in both cases
            // and overwrites them when its answer arrives.
            if (fresh)
            {
                vm.ComputersLine = _computersLineCache;
                // The list and seat counts are restored only when a whole answer is cached.
                if (_computersCache != null)
                {
                    vm.ComputerList = Rows(_computersCache, vm.CanRemoveThisPc);
                    vm.SeatsTotal = _computersCache.Total ?? 0;
                    vm.SeatsUsed = _computersCache.Computers.Count;
                }
            }
            // Later changes to ComputersSource do not affect a fetch already started.
            var source = ComputersSource;  // snapshot before the network step
            Services.Utils.TaskExt.Forget(System.Threading.Tasks.Task.Run(() =>
            {
                var answer = source.Fetch(code);
                string line = null;
                // line stays null when the fetch gave no answer or an empty list.
                if (answer != null && answer.Computers.Count > 0)
                {
                    var builder = new System.Text.StringBuilder();
                    foreach (var c in answer.Computers)
                    {
                        // A separator goes before every name except the first. Two computers "A"
                        // and "B" give A, the separator, then B, inside the
                        // Options.Subscription.On format.
                        if (builder.Length > 0) builder.Append(Loc.T("Options.Subscription.ComputersSep"));
                        // A computer with no name shows the Unnamed text.
                        builder.Append(string.IsNullOrEmpty(c.Name) ? Loc.T("Options.Subscription.Computer.Unnamed") : c.Name);
                    }
                    line = string.Format(Loc.T("Options.Subscription.On"), builder.ToString());
                }

                Run(() =>
                {
                    // No late card update once the user has left this Options screen.
                    if (!ReferenceEquals(Current?.Screen, vm)) return;
                    // A null answer keeps both caches and the current list, but the line below is
                    // still set to null.
                    if (answer != null)
                    {
                        // The line and its code are cached only when there was a line, so an empty
                        // list never replaces a cached line.
                        if (line != null) { _computersLineCode = code; _computersLineCache = line; }
                        _computersCache = answer;
                    }
                    // Set in every case, so a failed or empty fetch clears the computers line.
                    vm.ComputersLine = line;
                    if (answer != null)
                    {
                        // Rows are rebuilt with the CanRemoveThisPc value at the time the answer
                        // arrives.
                        vm.ComputerList = Rows(answer, vm.CanRemoveThisPc);
                        vm.SeatsTotal = answer.Total ?? 0;
                        vm.SeatsUsed = answer.Computers.Count;
                    }
                });
            }), "subscription computers");
        }

        /// <summary>A server answer's computers as the card's rows —
        /// THIS machine first.  Remove on this machine's row only
        /// while canRemoveThisPc.</summary>
        private static System.Collections.Generic.List<ViewModels.NewUi.Screens.ComputerRow> Rows(
            Services.Utils.ComputersAnswer a, bool canRemoveThisPc)
            => a.Computers.OrderByDescending(p => p.IsThisPc).Select(p => new ViewModels.NewUi.Screens.ComputerRow
            {
                Data = p,
                Name = string.IsNullOrEmpty(p.Name) ? Services.Localization.Loc.T("Options.Subscription.Computer.Unnamed") : p.Name,
                IsThisPc = p.IsThisPc,
                ShowRemoveThis = p.IsThisPc && canRemoveThisPc,
                Detail = WithShortId(ViewModels.NewUi.Screens.ComputerRow.DetailFor(
                    p.IsThisPc, p.ActivatedUtc?.ToLocalTime(), p.LastSeenUtc?.ToLocalTime()), p.MachineIdShort),
            }).ToList();

        /// <summary>Adds the machine's short id to a row's detail, or
        /// the short id alone when there is no detail.  An empty id
        /// leaves the detail alone.</summary>
        private static string WithShortId(string detail, string shortId)
        {
            // A missing short id returns the detail unchanged, even when the detail is null or
            // empty.
            if (string.IsNullOrEmpty(shortId)) return detail;
            // A detail and an id "ab12" give the combined form. No detail and the same id give the
            // short-id text alone.
            return string.IsNullOrEmpty(detail)
                ? Loc.F("Options.Subscription.ShortId", shortId)
                : Loc.F("Options.Subscription.DetailWithShortId", detail, shortId);
        }

        /// <summary>Removes one of the account's OTHER computers on the
        /// server, then refreshes the list.</summary>
        private void RemoveOtherPc(ViewModels.NewUi.Screens.OptionsViewModel vm, ViewModels.NewUi.Screens.ComputerRow r)
        {
            // Rows whose Data is not a SubscriptionComputer, and calls without a shell, do
            // nothing.
            var pc = r?.Data as Services.Utils.SubscriptionComputer;
            if (pc == null || _shell == null) return;
            // Cancelling the confirmation leaves the server and the list as they were.
            if (!Confirm(Loc.F("Options.Subscription.ConfirmRemoveOther", r.Name), "DraleRel")) return;
            var code = (vm.ActivationCode ?? "").Trim();
            // Snapshot before the async step.
            var source = ComputersSource;
            // Sends the trimmed code, this machine's license-server id and the row's RemoveId. The
            // continuation runs even when the task faulted.
            System.Threading.Tasks.Task.Run(() => source.Remove(code, new Services.SubscriptionUtils().MachineIdForLicenseServer(), pc.RemoveId))
                .ContinueWith(t => Run(() =>
                {
                    // A faulted task reads as offline.
                    var answer = t.IsFaulted ? Services.Utils.RemoveAnswer.Failed : t.Result;
                    // The answer is logged before the message is shown, whatever it is.
                    Log("[Subscription] remove other computer: " + answer);
                    switch (answer)
                    {
                        // A Free user gets the wording that says the app is now Free.
                        case Services.Utils.RemoveAnswer.Removed:
                            Tell(IsPro
                                ? Loc.F("Options.Subscription.RemovedOther", r.Name)
                                : Loc.F("Options.Subscription.RemovedOtherNowFree", r.Name));
                            break;
                        // The server no longer has that computer on the account.
                        case Services.Utils.RemoveAnswer.NotFound:
                            Tell(Loc.F("Options.Subscription.NotOnIt", r.Name));
                            break;
                        // The server refused the removal.
                        case Services.Utils.RemoveAnswer.Forbidden:
                            Tell(Loc.T("Options.Subscription.RemoveRefused"));
                            break;
                        // The server does not know the activation code.
                        case Services.Utils.RemoveAnswer.UnknownCode:
                            Tell(Loc.T("Options.Subscription.UnknownCode"));
                            break;
                        // A server-side problem: the message names the computer and asks the user
                        // to try later.
                        case Services.Utils.RemoveAnswer.Problem:
                            Tell(Loc.F("Options.Subscription.RemoveTryLater", r.Name));
                            break;
                        // The busy message comes from ServerBusy, as it does for this-PC removal.
                        case Services.Utils.RemoveAnswer.Busy:
                            Tell(Services.Utils.ServerBusy.Message());
                            break;
                        // Failed, which a faulted task also becomes, and any other answer are
                        // reported as offline.
                        default:
                            Tell(Loc.T("Options.Subscription.Offline"));
                            break;
                    }
                    LoadComputers(vm, force: true);   // refresh the seat line and the list where the user sees it
                }));
        }

        /// <summary>Remove This PC: on success the local subscription
        /// data goes and the app goes back to Free here.</summary>
        private void RemoveThisPc()
    {
        // Only Pro with a shell can release this PC.
        if (!IsPro || _shell == null) return;
        // Cancelling leaves the license untouched.
        if (!Confirm(Loc.T("Options.Subscription.ConfirmRemoveThis"), "DraleRel")) return;
        // Written on the worker in the finally block and read in the continuation, which runs only
        // after that task has finished.
        bool busy = false;
        System.Threading.Tasks.Task.Run(() =>
        {
            var su = new Services.SubscriptionUtils();
            try
            {
                // ThisPcRemoval.Run is given the release call, the Free downgrade, a still-Pro
                // check and a logger, and returns the outcome.
                return Services.Utils.ThisPcRemoval.Run(
                    () => su.ReleaseThisPc(out _),
                    () => su.RemoveSubscriptionInfromation(false),   // Free downgrade
                    () => su.getRegistrationStatus("", false) == Services.Definitions.RegistrationResponseTypes.RegisteredPaid,
                    m => Log(m));
            }
            finally { busy = su.LastReleaseServerBusy; }  // read inside the same task: the flag lives on the instance just used
        }).ContinueWith(t => Run(() =>
        {
            // An exception in the removal task becomes Error, which ends up in the default branch.
            var outcome = t.IsFaulted ? Services.Utils.ThisPcRemoval.Outcome.Error : t.Result;
            switch (outcome)
            {
                // The app switches to Free everywhere first, then tells the user, then reopens the
                // subscription tab.
                case Services.Utils.ThisPcRemoval.Outcome.Removed:
                    SetActivated(false);
                    Tell(Loc.T("Options.Subscription.RemovedThis"));
                    Go("options:subscription", true, true);
                    break;
                // Offline or busy: nothing changed anywhere.
                case Services.Utils.ThisPcRemoval.Outcome.Offline:
                    // The busy flag picks the busy message over the plain offline one.
                    Tell(busy ? Services.Utils.ServerBusy.Message() : Loc.T("Options.Subscription.Offline"));
                    break;
                default:
                    // Server said no — changed nothing on either side.
                    Tell(Loc.T("Options.Subscription.RemoveThisFailed"));
                    break;
            }
        }));
    }

        /// <summary>Applies Pro or Free everywhere the shell reads
        /// it: the classic view models, the window title and the
        /// shell's own flag.</summary>
        private void SetActivated(bool pro)
    {
        // Without a shell there is nothing to switch.
        if (_shell == null) return;
        try
        {
            // Classic view models of another type, or missing ones, are skipped.
            var scanRepair = _shell.ScanRepairVM as ScanRepairViewModel;
            if (scanRepair != null) scanRepair.IsActivated = pro;
            var settings = _shell.SettingsVM as SettingsViewModel;
            if (settings != null) settings.IsActivated = pro;
            // The Pro title is a fixed string. The Free title is localized.
            _shell.Title = pro ? "DraleRel Pro" : Services.Localization.Loc.T("Options.License.WindowTitleFree");
            // The shell's own flag is set last, after the view models and the title.
            _shell.IsActivated = pro;
        }
        catch (System.Exception ex) { Log("[license] switch", ex); }
    }

        /// <summary>Checks the license a minute after start, then
        /// every LicenseCheckEvery.</summary>
        private void StartLicenseWatch()
    {
        // Without a shell or a UI there is nothing to watch.
        if (_shell == null || _ui == null) return;
        // One-shot timer: the first check passes false, and the repeating checks below pass true.
        var first = new System.Windows.Threading.DispatcherTimer { Interval = System.TimeSpan.FromMinutes(1) };
        first.Tick += (s, e) => { first.Stop(); CheckLicenseNow(false); };
        first.Start();
        // The repeating timer is kept in _licenseTimer and starts at the same moment as the
        // one-minute timer.
        _licenseTimer = new System.Windows.Threading.DispatcherTimer { Interval = LicenseCheckEvery };
        _licenseTimer.Tick += (s, e) => CheckLicenseNow(true);
        _licenseTimer.Start();
    }
    }
}
