/*
 * Drives the live main-window screens. Security status is gathered in background work, cached as
 * "text|tone" strings, and later split onto the Secure screen's cards by ShowSecureStatus. Row
 * actions remove notification sites, switch browser extensions and edit the ignore list; each ends
 * by redrawing a screen through Go. Settings handlers store values as soon as they change and undo
 * a check box when approval is refused. Schedule, restore and undo flows confirm first and report
 * through Tell. The Computers page shows cached seat data at once and replaces it when a
 * background pull finishes, with the cache tied to the subscription code.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Threading;
using Prism.Mvvm;
using Services;
using Services.Admin;
using Services.Antispyware;
using Services.AntiTracking;
using Services.BrowserExtensions;
using Services.Browsers;
using Services.Cleaning;
using Services.FileSubmission;
using Services.Localization;
using Services.RegistryBackup;
using Services.Reputation;
using Services.Rescue;
using Services.SecurityExtras;
using Services.Settings;
using Services.Utils;
using FennoLin.ViewModels.NewUi.Screens;
using FennoLin.Views.NewUi;

namespace FennoLin.ViewModels.NewUi.Live
{
    public partial class NewUiController : BindableBase
    {
        /// <summary>Fills the camera, notifications and anti-tracking cards of the Secure screen from the cached status strings ("text|tone").</summary>
        private static void ShowSecureStatus(SecureViewModel vm, string[] st)
        {
            // A null array means nothing has been gathered yet, so the cards keep what they
            // already show.
            if (st == null)
                return;

            // Indexes 0 to 2 match the slots GatherSecureStatus fills, so the array must hold at
            // least three entries or this throws.
            var pairs = new[]
            {
                Tuple.Create("camera", st[0]),
                Tuple.Create("notifications", st[1]),
                Tuple.Create("antitrack", st[2])
            };
            foreach (var pair in pairs)
            {
                // A tool missing from the screen is skipped, so a layout without one of these
                // cards still works.
                var card = vm.Tools.FirstOrDefault(t => t.Key == pair.Item1);
                if (card == null)
                    continue;
                // A null entry becomes empty. For example "3 sites|2" gives the text "3 sites" and
                // the tone "2", which sets StatusWarn. An empty string gives one empty part, so
                // Status becomes null and both flags stay false.
                var parts = (pair.Item2 ?? "").Split('|');
                card.Status = parts[0].Length > 0 ? parts[0] : null;
                // Only "1" and "2" set a flag, so any other tone value, or a missing one, leaves
                // both flags false.
                card.StatusGood = parts.Length > 1 && parts[1] == "1";
                card.StatusWarn = parts.Length > 1 && parts[1] == "2";
            }
        }

        /// <summary>Gathers the camera / notifications / anti-tracking status off the UI thread, caches it with its language and repaints the Secure screen when it changed.</summary>
        private void GatherSecureStatus(SecureViewModel vm, string lang)
        {
            // When camera support is absent, slot 0 stays null, and ShowSecureStatus treats that
            // like an empty string.
            var st = new string[3];
            // Joins the text and the tone's integer value with a bar. Null text gives an empty
            // string, so that card shows no status.
            Func<string, SecureStatus.Tone, string> pack = (t, tone) => t != null ? t + "|" + ((int)tone).ToString() : "";

            try
            {
                if (CameraMic.Supported)
                {
                    var uses = new CameraMic { Trust = _ => null }.Read(null);
                    // Uninstalled apps are dropped. Then an app in use sorts ahead of an idle one,
                    // and ties go to the latest start, so the first element is the app to report.
                    var last = uses.Where(u => !u.NoLongerInstalled).ToList()
                        .OrderByDescending(u => u.InUse)
                        .ThenByDescending(u => u.LastStart)
                        .FirstOrDefault();
                    // Packaged apps show their package name; others show the file name without its
                    // extension, so a path ending in cam.exe shows cam.
                    st[0] = last == null
                        ? ""
                        : pack(SecureStatus.Camera(last.Packaged ? CameraViewModel.PackageName(last.App) : Path.GetFileNameWithoutExtension(last.App), last.LastStart, last.InUse, DateTime.UtcNow), SecureStatus.Tone.Neutral);
                }
            }
            catch (Exception)
            {
                // A failure blanks only the camera slot, so the other two checks still run.
                st[0] = "";
            }

            try
            {
                var sites = new NotificationSpam().Read(null, null, false);
                int total = sites.Count;
                // Only sites rated exactly "Spam" count, compared case-sensitively.
                int spam = sites.Count(x => x.Rating == "Spam");
                int firefoxTotal, firefoxSpam;
                // The extra counts are added only when this call returns true. For example, 4
                // sites with 1 spam plus 2 sites with 2 spam gives a total of 6 with 3 spam.
                bool firefox = SecureStatus.FirefoxNotifLast(out firefoxTotal, out firefoxSpam);
                if (firefox)
                {
                    total += firefoxTotal;
                    spam += firefoxSpam;
                }
                SecureStatus.Tone tone = default(SecureStatus.Tone);
                string text = SecureStatus.Notifications(total, spam, ref tone);
                // With no sites counted, no extra data, but browser profiles present, the text is
                // dropped, so the card shows no status instead of a zero count.
                if (total == 0 && !firefox && SecureStatus.HasFirefoxProfiles())
                    text = null;
                st[1] = pack(text, tone);
            }
            catch (Exception)
            {
                st[1] = "";
            }

            try
            {
                // Only protections that apply are counted, and the text reports how many of those
                // are switched on.
                var states = new AntiTrackingService().GetStates().Where(p => p.Applies).ToList();
                SecureStatus.Tone tone = default(SecureStatus.Tone);
                st[2] = pack(SecureStatus.AntiTrack(states.Count(p => p.On), states.Count, ref tone), tone);
            }
            catch (Exception)
            {
                st[2] = "";
            }

            Run(() =>
            {
                // The strings are compared element by element. Nothing is cached or repainted when
                // both the strings and the language match, while a change in either replaces the
                // cache.
                if (_secureStatus != null && _secureStatusLang == lang && st.SequenceEqual(_secureStatus))
                    return;
                _secureStatus = st;
                _secureStatusLang = lang;
                // The screen is repainted only while the Secure screen is still current, so a user
                // who has moved to another screen is not pulled back.
                if (Current?.Screen == vm)
                    Go("secure", false, false);
            });
        }

        /// <summary>Removes the given notification sites, logs how many went and reports every distinct reason one could not be removed.</summary>
        private void RemoveNotificationSites(NotificationSpam svc, IEnumerable<NotifRow> rows)
        {
            // One RescueCenter is shared by every removal in the batch.
            var rescue = new RescueCenter(null);
            var msgs = new List<string>();
            int removed = 0;
            string why = null;
            // The sequence is turned into a list once, so a lazy filter such as the spam query is
            // not evaluated again during the loop.
            foreach (var row in rows.ToList())
            {
                // why is passed by reference, and each reason is kept only once, so ten failures
                // with the same reason give a single line.
                if (svc.Remove(row.Site, rescue, ref why))
                    removed++;
                else if (!msgs.Contains(why))
                    msgs.Add(why);
            }
            // The count is logged even when it is zero.
            ActivityLog.Add("spam-removed", removed, 0L, null);
            Run(() =>
            {
                // The screen refreshes before any error is shown, and the reasons appear one per
                // line.
                Refresh();
                if (msgs.Count > 0)
                    Tell(string.Join("\n", msgs));
            });
        }

        private void RemoveNotificationSite(NotificationSpam svc, NotifRow row)
        {
            // A null row is ignored, so no empty batch is started.
            if (row != null)
                RemoveNotificationSites(svc, new[] { row });
        }

        private void RemoveSpamSites(NotificationSpam svc, NotificationsViewModel vm)
        {
            // Only rows flagged IsSpam are removed. The filter is evaluated when
            // RemoveNotificationSites copies it into a list.
            RemoveNotificationSites(svc, vm.Sites.Where(s => s.IsSpam));
        }

        /// <summary>Whether a browser has extensions in more than one profile.</summary>
        private static bool HasSeveralProfiles(List<BrowserExtension> all, string browser)
        {
            // Counts the distinct profile values among that browser's extensions, so one profile
            // or none gives false.
            return all.Where(x => x.Browser == browser).Select(x => x.Profile).Distinct().Count() > 1;
        }

        /// <summary>Turns a browser extension on or off when its startup row is switched, asking first when the browser shares the switch with another.</summary>
        private static void OnBrowserExtensionRowChanged(BrowserExtension e, StartupRow row, BrowserDef def, PropertyChangedEventArgs ev)
        {
            // Only a change to Enabled matters, and nothing happens while the row is quiet.
            if (ev.PropertyName != "Enabled" || row.Quiet)
                return;

            bool on = row.Enabled;
            // Only switching off asks for confirmation. If the user declines, the switch is put
            // back on without changing the extension.
            if (!on && def?.SharesSwitchWith != null
                && !Confirm(Loc.F("Optimize.Startup.Browser.SharedConfirm", e.Name, def.Name, def.SharesSwitchWith), "DraleRel"))
            {
                row.SetEnabledQuietly(true);
                return;
            }

            Task.Run(() =>
            {
                string msg;
                bool byPolicy = false;
                try
                {
                    // SetOff receives the opposite of the switch, because the row's value means
                    // enabled while the call's flag means off. A null message leaves the row as
                    // the user set it.
                    msg = new BrowserExtensionToggler { Rescue = StartupRescue() }.SetOff(e, !on, out byPolicy);
                }
                catch (Exception ex)
                {
                    msg = Loc.F("Optimize.Startup.Browser.ChangeFailed", ex.Message);
                }
                // The result is applied through the application dispatcher. If no application is
                // running, the update is dropped.
                System.Windows.Application.Current?.Dispatcher?.BeginInvoke(new Action(() =>
                {
                    if (msg == null)
                        return;
                    // When a message comes back, the switch is reset: to off if byPolicy was set,
                    // otherwise to the state it had before the user's change.
                    if (byPolicy)
                        row.SetEnabledQuietly(false);
                    else
                        row.SetEnabledQuietly(!on);
                    Tell(msg);
                }));
            });
        }

        /// <summary>Opens the removal details of a timeline row.</summary>
        private void OpenRemovedRun(object o)
        {
            // Anything other than a timeline row with a run id does nothing.
            var runId = (o as TimelineRow)?.Data?.RunId;
            if (runId != null)
                Go("removed:" + runId, true, false);
        }

        /// <summary>Lets the user pick an item of the given type for the ignore list.</summary>
        private void AddIgnored(SettingsViewModel settings, string type)
        {
            if (settings == null)
                return;
            // Any type string other than the four listed falls through to the cookie command.
            ICommand command = type == "Program" ? settings.ChooseIgnoredProgramCommand
                : type == "File" ? settings.ChooseIgnoredFileCommand
                : type == "Folder" ? settings.ChooseIgnoredFolderCommand
                : type == "Registry Key" ? settings.ChooseIgnoredKeysCommand
                : settings.SetExcludedCookieCommand;
            try
            {
                // A null or disabled command is skipped, but the ignore page is still shown.
                if (command != null && command.CanExecute(null))
                    command.Execute(null);
            }
            catch (Exception e)
            {
                Log("ignore add", e);
            }
            // This runs even after a failure, so the page redraws with whatever the list now
            // holds.
            Go("options:ignore", false, false);
        }

        private void DropIgnored(SettingsViewModel settings, string[] paths)
        {
            // Without settings or paths nothing is added and the page is not redrawn.
            if (settings == null || paths == null)
                return;
            try
            {
                settings.AddDroppedToIgnoreList(paths);
            }
            catch (Exception e)
            {
                Log("ignore drop", e);
            }
            Go("options:ignore", false, false);
        }

        private void RemoveIgnored(SettingsViewModel settings, IgnoreEntry entry)
        {
            // Entries without data are ignored, because the remove command takes the data object.
            if (settings == null || entry?.Data == null)
                return;
            try
            {
                settings.RemoveIgnoredItemCommand.Execute(entry.Data);
            }
            catch (Exception e)
            {
                Log("ignore remove", e);
            }
            Go("options:ignore", false, false);
        }

        /// <summary>Saves the old settings without their own confirmation.</summary>
        private static void SaveSettingsQuietly(SettingsViewModel settings)
        {
            try
            {
                // A null settings object or SaveCommand counts as unable to save. QuietSave is set
                // right before Execute so that save runs without its own confirmation.
                if (settings?.SaveCommand?.CanExecute(null) ?? false)
                {
                    settings.QuietSave = true;
                    settings.SaveCommand.Execute(null);
                }
            }
            catch (Exception e)
            {
                Log("settings save", e);
            }
        }

        /// <summary>Adds a setting check box that stores its value as soon as it is changed, undoing the tick when the change is not approved.</summary>
        private void AddSettingCheck(OptionsViewModel vm, Action saved, string card, string text, string note, Func<bool> get, Action<bool> set, string id)
        {
            // The box starts from get(), so it shows the stored value.
            var check = new SettingCheck { Card = card, Text = text, Note = note, IsChecked = get(), AutomationId = id };
            check.Changed = x =>
            {
                try
                {
                    set(x.IsChecked);
                    // saved runs only after set returns without throwing.
                    saved?.Invoke();
                }
                catch (ProtectionChanges.NotApprovedException)
                {
                    // After a refusal, the tick is flipped back through _ui instead of in place,
                    // and the user is told the setting did not change.
                    _ui?.BeginInvoke(new Action(() => x.IsChecked = !x.IsChecked));
                    Tell(Loc.T("Options.Admin.SettingNotChanged"));
                }
                catch (Exception e)
                {
                    // Other failures are logged under the check's id and leave the box as the user
                    // set it.
                    Log("setting " + id, e);
                    Tell(Loc.T("Options.Settings.SaveFailed"));
                }
            };
            vm.Settings.Add(check);
        }

        private static void SetAutoUpdate(SettingsViewModel settings, Action saveOld, bool on)
        {
            // Approval is asked only when automatic updates go from on to off. A refusal throws
            // NotApprovedException, which AddSettingCheck catches so it can flip the box back.
            if (!on && settings.EnableAutoUpdate && !ProtectionChanges.Approve("automatic updates off"))
                throw new ProtectionChanges.NotApprovedException("automatic updates off");
            settings.EnableAutoUpdate = on;
            saveOld();
        }

        private static bool AutoSendOn(FileSubmissionService submit)
        {
            // Any choice other than Never counts as on, and switching on stores Always.
            return submit.LoadSettings().Choice != AutoSendChoice.Never;
        }

        private static void SetAutoSend(FileSubmissionService submit, bool on)
        {
            submit.SetChoice(on ? AutoSendChoice.Always : AutoSendChoice.Never);
        }

        /// <summary>Stores one of the notification switches.</summary>
        private static void SaveNotifySetting(string id, SettingCheck x, Action saved)
        {
            // The current switches are loaded fresh, so the values not named here keep what they
            // had. An unknown id changes nothing but still saves.
            var ns = NotifySettings.Load();
            if (id == "Settings_notifyProtection")
                ns.Protection = x.IsChecked;
            else if (id == "Settings_notifyWhatsNew")
                ns.WhatsNew = x.IsChecked;
            else if (id == "Settings_notifySubscription")
                ns.Subscription = x.IsChecked;
            else if (id == "Settings_notifyOffers")
                ns.Offers = x.IsChecked;
            else if (id == "Settings_notifyProblems")
                ns.Problems = x.IsChecked;

            // saved runs only when the save succeeds; otherwise the failure message is shown.
            if (ns.Save())
            {
                saved?.Invoke();
                return;
            }
            Tell(Loc.T("Options.Settings.SaveFailed"));
        }

        private static void ShowSettingsSaved(OptionsViewModel vm, DispatcherTimer savedTimer)
        {
            vm.SettingsSaved = Loc.T("Options.Settings.Saved");
            // Stopping before starting restarts the interval, so a second save keeps the message
            // up for a full period from that save.
            savedTimer.Stop();
            savedTimer.Start();
        }

        private static void HideSettingsSaved(OptionsViewModel vm, DispatcherTimer savedTimer)
        {
            savedTimer.Stop();
            vm.SettingsSaved = null;
        }

        private void ChangeAppearance(int index, Action saved)
        {
            try
            {
                // index is cast straight to Palette.Appearance, so it must follow that enum's
                // order. saved runs before the palette refresh is handed to Run.
                Palette.Save((Palette.Appearance)index);
                saved();
                Run(Palette.Refresh);
            }
            catch (Exception e)
            {
                Log("appearance", e);
            }
        }

        private static void ChangeLanguage(LanguageChoice choice, Action saved)
        {
            try
            {
                // Choose is skipped when the code already matches the override, ignoring case, so
                // picking the current language only marks the settings as saved.
                if (!string.Equals(choice?.Code, Loc.OverrideCode, StringComparison.OrdinalIgnoreCase))
                    Loc.Choose(choice?.Code);
                saved();
            }
            catch (Exception e)
            {
                Log("language", e);
            }
        }

        private static void ChangeShredOption(SettingsViewModel settings, Action saveOld, Action saved, int index)
        {
            // The list index is mapped through ShredTypes.ForSettingsIndex. The old settings are
            // saved before saved is called.
            settings.FileDeleteOption = ShredTypes.ForSettingsIndex(index);
            saveOld();
            saved();
        }

        /// <summary>Stores the schedule page; scans may only be turned off once that is approved.</summary>
        private void SaveSchedule(SettingsViewModel settings, OptionsViewModel vm)
        {
            try
            {
                if (settings != null)
                {
                    // Schedule values are copied only when IsPro is true. Otherwise the settings
                    // are still saved and the saved message is shown.
                    if (IsPro)
                    {
                        // Approval is needed only when scans were on and the page turns them off.
                        // A refusal ticks the box again and returns before anything is stored.
                        if (settings.IsScanSchedulingEnabled && !vm.SchedScan && !ProtectionChanges.Approve("automatic scans off"))
                        {
                            vm.SchedScan = true;
                            Tell(Loc.T("Options.Admin.SettingNotChanged"));
                            return;
                        }
                        // Any mode other than "custom" counts as automatic.
                        settings.IsCustomSchedule = vm.SchedMode == "custom";
                        settings.IsAutomaticSchedule = vm.SchedMode != "custom";
                        // These two values are written in both modes, while the fields below are
                        // stored only for a custom schedule.
                        RegistryUtils.SetRegistrySettingValue("ScheduledScanUsesManual", vm.SchedUsesManual);
                        ScheduledBrowsers.Save(ScheduledBrowsers.Parse(vm.SchedBrowserIndex));
                        if (vm.SchedMode == "custom")
                        {
                            settings.AutoScanAction = ScheduleDefaults.ActionForIndex(vm.SchedActionIndex);
                            settings.AutoScanWhenIdle = vm.SchedOnlyIdle;
                            // An unset start date falls back to today.
                            settings.AutoScanStartDate = vm.SchedStart != default(DateTime) ? vm.SchedStart.Date : DateTime.Today;
                            // The chosen minutes are split into hour, minute and AM/PM parts.
                            var time = ScheduleChoices.FromMinutes(vm.SchedTime);
                            settings.SelectedScanHour = time.Item1;
                            settings.SelectedScanMinute = time.Item2;
                            settings.SelectedScanAMPM = time.Item3;
                            // A value below 1 keeps the stored interval.
                            if (vm.SchedEvery >= 1)
                                settings.AutoScanDaysInterval = vm.SchedEvery;
                            settings.AutoScanMissedTaskAction = ScheduleChoices.MissedAction(vm.SchedRunMissed);
                        }
                        settings.IsScanSchedulingEnabled = vm.SchedScan;
                        settings.IsShredSchedulingEnabled = vm.SchedDriveShredder;
                        settings.EnableUninstallCleanProgramNotification = vm.SchedUninstaller;
                    }
                    if (settings.SaveCommand?.CanExecute(null) ?? false)
                    {
                        settings.QuietSave = true;
                        settings.SaveCommand.Execute(null);
                    }
                }
                // The saved message is also shown when settings is null and nothing was stored.
                Tell(Loc.T("Options.Settings.Saved"));
            }
            catch (Exception e)
            {
                Log("save", e);
                Tell(Loc.T("Options.Settings.SaveFailed"));
            }
        }

        /// <summary>The Rescue Center entries: quarantined files (when the feature is on) followed by registry backups. A restored file goes on the ignore list.</summary>
        private static IEnumerable<Services.Rescue.RescueEntry> RescueEntries(QuarantineService quarantine, SettingsViewModel settings)
        {
            IEnumerable<Services.Rescue.RescueEntry> quarantined;
            // With the feature off, only registry backups are listed.
            if (!FeatureFlags.IsOn("quarantine"))
                quarantined = Enumerable.Empty<Services.Rescue.RescueEntry>();
            else
                quarantined = quarantine.AsRescueEntries(p =>
                {
                    try
                    {
                        settings?.AddToIgnoreList("File", p, true, null, null);
                    }
                    catch (Exception e)
                    {
                        Log("ignore after restore", e);
                    }
                });
            // Registry backups always come after the quarantined items.
            return quarantined.Concat(RegistryBackupService.AsRescueEntries(null, null, null));
        }

        /// <summary>Restores a quarantined detection and puts its file on the ignore list.</summary>
        private void RestoreAndIgnore(RescueCenter rc, SettingsViewModel settings, DetectionRef detection)
        {
            // Only detections with a quarantine id can be restored.
            if (detection?.QuarantineId == null)
                return;
            string name = Path.GetFileName(detection.Path ?? "") ?? detection.Path;
            if (!Confirm(Loc.F("Options.History.RestoreIgnore.Confirm", name), "DraleRel"))
                return;
            try
            {
                // The undo id is "quarantine-" followed by the quarantine id. A null or empty
                // failure list counts as success.
                var failed = rc.Undo("quarantine-" + detection.QuarantineId);
                if (failed == null || failed.Count == 0)
                {
                    settings?.AddToIgnoreList("File", detection.Path, true, null, null);
                    Tell(Loc.F("Options.History.RestoreIgnore.Done", name));
                }
                else
                {
                    // A refusal message is shown in place of the list of failures.
                    Tell(rc.LastRefused ?? string.Join("\n", failed));
                }
            }
            catch (Exception e)
            {
                Log("restore and ignore", e);
            }
            Go("options:history", false, false);
        }

        /// <summary>Undoes a Rescue Center entry, offering to go on as administrator when part of it needed that.</summary>
        private void UndoRescue(RescueCenter rc, Screens.RescueEntry row)
        {
            var entry = row?.Data as Services.Rescue.RescueEntry;
            // A row without a rescue entry, or a declined confirmation, leaves everything
            // unchanged.
            if (entry == null || !Confirm(Loc.F("Options.Rescue.ConfirmUndo", entry.DisplayTitle), "DraleRel"))
                return;

            var failed = rc.Undo(entry.Id);
            // When nothing was refused, part of the undo failed, and the process is not running as
            // administrator, the user sees what remains and is offered to go on as administrator.
            if (rc.LastRefused == null && failed != null && failed.Count > 0 && !IsAdminNow())
            {
                Tell(Loc.F("Options.Rescue.PartlyUndone", string.Join(Environment.NewLine, failed)));
                AdminOrRestart("Options.Admin.Undo", "options:rescue", "Rescue Center undo");
                Go("options:rescue", false, false);
                return;
            }

            // The message is chosen in order: refusal, failures, the done text, skipped items, and
            // then plain success.
            Tell(rc.LastRefused != null ? rc.LastRefused
                : failed != null && failed.Count > 0 ? Loc.F("Options.Rescue.PartlyUndone", string.Join("\n", failed))
                : rc.LastDoneText != null ? rc.LastDoneText
                : rc.LastSkipped.Count > 0 ? Loc.F("Options.Rescue.Skipped", string.Join("\n", rc.LastSkipped))
                : Loc.T("Options.Rescue.Undone"));
            Go("options:rescue", false, false);
        }

        /// <summary>Builds the machine's Computers page body from a fresh pull, or the cached last line when the PC cannot be reached.</summary>
        private void ComputersBody(OptionsViewModel vm, bool fresh)
        {
            // A change of subscription code clears every cached value, so one code's seats never
            // show under another.
            if (_computersLineCode != Code)
            {
                _computersLineAt = DateTime.MinValue;
                _computersCheckAt = DateTime.MinValue;
                _computersLineCache = null;
                _computersCache = null;
            }
            // The cache, the source and the code are read before the task starts, so the screen
            // shows cached data first and the task works with a fixed code.
            var cached = _computersLineCache;
            var card = _computersCache;
            var source = _computers;
            var code = Code;

            // No pull happens without a subscription, in test mode or without a code, but the
            // cached values below are still shown.
            if (Subscribed && !TestMode.Enabled && code != null)
                Task.Run(() =>
                {
                    string line = null;
                    string reason = null;
                    ComputersAnswer answer = null;

                    // Without fresh, no server read is made, so answer stays null and only the
                    // count fallback below runs.
                    if (fresh)
                    {
                        try
                        {
                            source.Log = m => Log(m, null);
                            answer = source.Read(code, new SubscriptionUtils().MachineIdForLicenseServer());
                            line = ServerComputerList.ComputersLine(answer, ref reason);
                        }
                        catch (Exception e)
                        {
                            Log("[Subscription] computer list", e);
                        }
                    }

                    // A try-later answer is handled like no answer, so the line falls back to the
                    // PC count.
                    if (answer == null || ServerComputerList.IsTryLater(answer))
                    {
                        try
                        {
                            // The card could not be read, so say how many PCs hold the code rather than show nothing.
                            line = SubscriptionView.ComputersLine(new SubscriptionUtils().getSubscriptionInformationDetails(code), ref reason);
                        }
                        catch (Exception e)
                        {
                            Log("[Subscription] computer count", e);
                        }
                    }

                    if (line == null)
                        Log($"[Subscription] not showing \"Activated on N of M computers\": {reason}", null);

                    // Only an Ok answer replaces the list, and with no answer the cached list is
                    // kept; the line may still come from the fallback.
                    var list = answer != null && answer.Ok ? answer : answer == null ? card : null;
                    // The cache is written before the screen update is handed to Run, and it
                    // records the code it belongs to.
                    _computersLineCache = line;
                    _computersCache = list;
                    _computersLineAt = DateTime.UtcNow;
                    _computersLineCode = code;

                    Run(() =>
                    {
                        vm.ComputersLine = line;
                        vm.ComputerList = list != null ? Rows(list, vm.CanRemoveThisPc) : new List<ComputerRow>();
                        vm.SeatsTotal = list?.Total ?? 0;
                        vm.SeatsUsed = list?.Computers.Count ?? 0;
                        if (list?.Email != null)
                            Services.Utils.AccountEmail.Remember(list.Email);
                    });
                });

            // These assignments run at once, before the task finishes, so the page shows cached
            // data until the task replaces it.
            vm.ComputersLine = cached;
            vm.ComputerList = card != null && card.Ok ? Rows(card, vm.CanRemoveThisPc) : new List<ComputerRow>();
            vm.SeatsTotal = card?.Total ?? 0;
            vm.SeatsUsed = card?.Computers.Count ?? 0;
        }
    }
}
