/*
 * Detects when a paid plan has lapsed, keeps the reason in a state saved to the registry, and
 * shows a notice and home banner once the user is free. The flow starts with StartProEnded, which
 * runs CheckProEnded off the UI thread. CheckProEnded updates the saved state under _proEndedGate.
 * If a notice is due and no waiter is running, it starts WaitThenShowProEnded, which polls until
 * interrupting is allowed and then sets Overlay on the UI thread. Buttons on the notice and the
 * banner all go through DoProEndedAction. The same controller applies paid-plan defaults once per
 * license and builds the network monitor page from a snapshot served by a background service.
 */
#region

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Shell;
using System.Windows.Threading;
using Prism.Commands;
using Prism.Mvvm;
using Services.Localization;
using FennoLin.ViewModels.NewUi.Screens;
using MessageBox = System.Windows.MessageBox;

#endregion

namespace FennoLin.ViewModels.NewUi.Live
{
    public partial class NewUiController : BindableBase
    {
        /// <summary>
        /// Opens the purchase URL from OptionsGetProUrl, tagged with the place that asked for it.
        /// </summary>
        void OpenActivatePage(string place) => OpenUrl(OptionsGetProUrl, place);

        // Pro defaults are applied once per license: on activation, or marked as done when
        // the install was already Pro at start so that no settings change under the user.
        void StartProDefaults()
        {
            // Without a shell there is no settings view to change, so neither the activation hook
            // nor the marker runs.
            if (_shell == null) return;
            // Every later activation event runs ApplyProDefaults through Run. That method reads
            // the stored marker and the current license id and lets ProDefaults.Decide choose
            // whether to skip.
            Services.Utils.ActivationEvents.ProActivated += () => Run(ApplyProDefaults);
            // The registry and license reads run on a worker so start-up is not held up, and
            // failures are only logged.
            Services.Utils.TaskExt.Forget(Task.Run(() =>
            {
                try
                {
                    string applied = Services.Utils.RegistryUtils.GetFennoLinRegistryKeyValue<string>("ProDefaultsApplied");
                    bool alreadyPro = new Services.SubscriptionUtils().getRegistrationStatus("", false) == Services.Definitions.RegistrationResponseTypes.RegisteredPaid;
                    // MarkExistingInstall decides from the stored marker and the current status
                    // whether to mark. When it returns false, nothing is written.
                    if (!Services.Settings.ProDefaults.MarkExistingInstall(applied, alreadyPro)) return;
                    // Stores the same license id that ApplyProDefaults writes after applying, so
                    // both paths share one marker value.
                    Services.Utils.RegistryUtils.SetRegistryKeyValue("ProDefaultsApplied", Services.Settings.ProDefaults.LicenseId(new Services.SubscriptionUtils().getActivationCode()));
                    Log("[Pro defaults] already Pro at start (existing install): marked, no settings changed", null);
                }
                catch (Exception x) { Log("[Pro defaults] mark existing install", x); }
            }), "pro defaults marker");
        }

        void ApplyProDefaults()
        {
            try
            {
                // settings is null when there is no shell or the view is of another type. The
                // null-conditional call below then skips the schedule change, but the rest still
                // runs.
                SettingsViewModel settings = _shell?.SettingsVM as SettingsViewModel;
                string license = Services.Settings.ProDefaults.LicenseId(new Services.SubscriptionUtils().getActivationCode());
                string applied = Services.Utils.RegistryUtils.GetFennoLinRegistryKeyValue<string>("ProDefaultsApplied");
                string scheduleMode = Services.Utils.RegistryUtils.GetFennoLinRegistryKeyValue<string>("ScheduleMode");
                // Only the presence of the value matters here, not what it is set to.
                bool schedulingSet = Services.Utils.RegistryUtils.GetFennoLinRegistryKeyValue<object>("EnableScheduling") != null;
                string autoUpdate = Services.Utils.RegistryUtils.GetFennoLinRegistryKeyValue<object>("EnableAutoUpdate")?.ToString();
                // Stays null when the blocker never saved a settings file, so Decide can tell
                // "never configured" apart from "turned off".
                bool? blockerOn = null;
                Services.Blocker.BlockerStore store = new Services.Blocker.BlockerStore((string)null);
                if (File.Exists(Path.Combine(store.Root, "settings.json")))
                    blockerOn = store.LoadSettings().Enabled;

                // All inputs are gathered first and passed to one decision call. The returned plan
                // carries the schedule mode, whether to keep auto-update off, whether to turn on
                // the blocker, and a reason that is logged even when the plan skips.
                Services.Settings.ProDefaults.Plan plan = Services.Settings.ProDefaults.Decide(applied, license, scheduleMode, schedulingSet, blockerOn, Services.FeatureFlags.IsOn("blocker"), autoUpdate);
                Log("[Pro defaults] " + plan.Why, null);
                if (plan.Skip) return;

                settings?.UseProScheduleDefault(plan.ScheduleMode, plan.KeepAutoUpdateOff);
                // Turning the blocker on runs on a worker and a failure there is only logged, so
                // the marker below is written even if it fails.
                if (plan.TurnOnBlocker)
                {
                    Services.Utils.TaskExt.Forget(Task.Run(() =>
                    {
                        try { Services.Blocker.BlockerStatus.TurnOn(); }
                        catch (Exception b) { Log("[Pro defaults] blocker on", b); }
                    }), "pro defaults blocker");
                }
                // Reached only after the settings call. If anything above throws, the catch logs
                // it and the marker keeps its old value.
                Services.Utils.RegistryUtils.SetRegistryKeyValue("ProDefaultsApplied", license);
                RefreshStatus();
            }
            catch (Exception x) { Log("[Pro defaults] apply", x); }
        }

        void StartProEnded()
        {
            if (_shell == null) return;
            Services.Utils.TaskExt.Forget(Task.Run(() =>
            {
                // The first check runs 15 seconds after start, on a pool thread rather than the UI
                // thread.
                Thread.Sleep(TimeSpan.FromSeconds(15));
                CheckProEnded();
            }), "pro ended start");
        }

        /// <summary>
        /// Any read or parse failure yields a fresh default state instead of an exception, so
        /// callers always get an object.
        /// </summary>
        static Services.Utils.ProEndedState LoadProEndedState()
        {
            try { return Services.Utils.ProEnded.Deserialize(Services.Utils.RegistryUtils.GetRegistryKeyValue<string>(PRO_ENDED_STATE, false)); }
            catch (Exception) { return new Services.Utils.ProEndedState(); }
        }

        /// <summary>
        /// Save failures are swallowed; the caller keeps using the state it holds in memory.
        /// </summary>
        static void SaveProEndedState(Services.Utils.ProEndedState s)
        {
            try { Services.Utils.RegistryUtils.SetRegistryKeyValue(PRO_ENDED_STATE, Services.Utils.ProEnded.Serialize(s)); }
            catch (Exception) { }
        }

        // Reads the license off the UI thread, records what it sees, and starts waiting for a
        // good moment when Pro has just ended.
        void CheckProEnded()
        {
            if (_shell == null) return;
            Services.Utils.TaskExt.Forget(Task.Run(() =>
            {
                Services.Utils.ProEndedState state;
                // These defaults (no code, seats not full, no expiry) are what Observe receives
                // when reading the license throws.
                bool hasCode = false;
                bool seatsFull = false;
                DateTime? expiry = null;
                bool showNow;
                try
                {
                    Services.SubscriptionUtils sub = new Services.SubscriptionUtils();
                    hasCode = !string.IsNullOrEmpty(sub.getActivationCode());
                    seatsFull = sub.GetSeatsFullSince().HasValue;
                    long ticks = sub.getExpirationDate("SerialExpiryDate");
                    // Only a positive tick count counts as an expiry, and only its date part is
                    // kept. Zero or less leaves expiry null.
                    if (ticks > 0) expiry = new DateTime(ticks).Date;
                }
                catch (Exception x) { Log("[pro ended] read license", x); }

                bool pro = false;
                // IsPro is read through InvokeOnUi, the same way the overlay checks further down
                // are read.
                InvokeOnUi(() => { pro = IsPro; });
                // The gate serializes load, observe and save with the waiter and the banner's
                // close command, so no two writers overwrite each other's state.
                lock (_proEndedGate)
                {
                    state = LoadProEndedState();
                    // Comparing ShouldShowDialog before and after Observe shows whether this very
                    // check turned the notice on. Only that transition is logged.
                    bool wasShowing = Services.Utils.ProEnded.ShouldShowDialog(state, pro);
                    Services.Utils.ProEnded.Observe(state, pro, hasCode, seatsFull, Services.Utils.ProEnded.LastAnswer, expiry, DateTime.UtcNow);
                    SaveProEndedState(state);
                    // _proEndedWaiting stops a second check from starting another waiting loop
                    // while one runs. Only WaitThenShowProEnded clears it.
                    showNow = Services.Utils.ProEnded.ShouldShowDialog(state, pro) && !_proEndedWaiting;
                    if (showNow) _proEndedWaiting = true;
                    if (showNow && !wasShowing)
                        Log("[pro ended] Pro -> Free seen (reason " + state.Reason + "): the window waits for the popup rules", null);
                    // Records the inputs and the resulting state on every check, whether or not a
                    // notice follows.
                    FileLog("check: pro " + pro + ", code " + hasCode + ", seats full " + seatsFull
                            + ", answer " + (Services.Utils.ProEnded.LastAnswer?.Kind.ToString() ?? "none")
                            + " -> was pro " + state.WasPro
                            + ", ended seen " + (state.EndedSeenUtcTicks != 0)
                            + ", reason " + state.Reason
                            + ", window shown " + state.DialogShown
                            + ", show now " + showNow
                            + (_proEndedWaiting && !showNow ? " (already waiting)" : ""));
                }
                // The banner is refreshed on every check, even when no notice is due.
                Run(() => RefreshLicenseBanner(state));
                // Called on this worker, so the waiting loop ties up a pool thread, not the UI.
                if (showNow) WaitThenShowProEnded();
            }), "pro ended");
        }

        bool MayShowProEndedNow()
        {
            bool overlayOpen = false;
            // An open dialog overlay or help layer counts as a reason not to interrupt.
            InvokeOnUi(() => { overlayOpen = Overlay != null || HelpLayer != null; });
            try
            {
                string why;
                // If any of these checks throws, the answer falls back to whether an overlay is
                // open.
                return Services.Utils.ProEnded.MayInterruptNow(Services.PCUtils.IsUserBusyForPopups(out why),
                    Services.Utils.BackgroundWork.DoNotDisturbOn(),
                    Services.Utils.BackgroundWork.CameraOrMicrophoneInUse(),
                    overlayOpen);
            }
            catch (Exception) { return !overlayOpen; }
        }

        static void FileLog(string what)
        {
            try { new Services.Infrastructure.LoggerNLog().Error("[pro ended] " + what); }
            catch (Exception) { }
        }

        /// <summary>
        /// Builds a readable list of reasons for the wait log only. Each check is tried on its own
        /// so one failure does not hide the others, and "-" means no reason was found.
        /// </summary>
        string WhyNotNow()
        {
            List<string> reasons = new List<string>();
            try
            {
                string why;
                if (Services.PCUtils.IsUserBusyForPopups(out why)) reasons.Add("busy: " + why);
            }
            catch (Exception x) { reasons.Add("busy check failed: " + x.GetType().Name); }
            try { if (Services.Utils.BackgroundWork.DoNotDisturbOn()) reasons.Add("do not disturb"); }
            catch (Exception) { }
            try { if (Services.Utils.BackgroundWork.CameraOrMicrophoneInUse()) reasons.Add("camera / microphone in use"); }
            catch (Exception) { }

            bool overlayOpen = false;
            bool helpOpen = false;
            InvokeOnUi(() =>
            {
                overlayOpen = Overlay != null;
                helpOpen = HelpLayer != null;
            });
            if (overlayOpen) reasons.Add("another window open");
            if (helpOpen) reasons.Add("help open");
            return reasons.Count != 0 ? string.Join(", ", reasons) : "-";
        }

        void WaitThenShowProEnded()
        {
            try
            {
                int rounds = 0;
                while (!MayShowProEndedNow())
                {
                    // Logs on the first round and then every 20th round; at 30 seconds per round,
                    // that is once every ten minutes.
                    if (rounds++ % 20 == 0) FileLog("waiting: " + WhyNotNow());
                    // The loop ends only when MayShowProEndedNow returns true or a check throws.
                    // In both cases the show step below follows.
                    Thread.Sleep(TimeSpan.FromSeconds(30));
                }
            }
            catch (Exception x) { Log("[pro ended] wait", x); }

            Run(() =>
            {
                lock (_proEndedGate)
                {
                    // Cleared first, so a later CheckProEnded can start a new wait even when this
                    // one ends without showing.
                    _proEndedWaiting = false;
                    Services.Utils.ProEndedState state = LoadProEndedState();
                    // The state is reloaded and checked again because time has passed: Pro may be
                    // back, or another overlay may now be open.
                    if (!Services.Utils.ProEnded.ShouldShowDialog(state, IsPro) || Overlay != null)
                    {
                        FileLog("not shown: pro " + IsPro + ", window shown " + state.DialogShown + ", other window " + (Overlay != null));
                        return;
                    }
                    FileLog("window shown (reason " + state.Reason + ")");
                    // Marked and saved before Overlay is set, so the notice is recorded as shown
                    // exactly once.
                    Services.Utils.ProEnded.MarkDialogShown(state);
                    SaveProEndedState(state);
                    Overlay = BuildProEndedWindow(state);
                    RefreshLicenseBanner(state);
                }
            });
        }

        static string EndedDateText(Services.Utils.ProEndedState s)
        {
            DateTime? date = Services.Utils.ProEnded.ParseDate(s.EndedDate);
            // Returns null when there is no date that parses; callers then use the "NoDate" texts.
            return date.HasValue ? LocDates.Medium(date.Value) : null;
        }

        static string ReasonText(Services.Utils.ProEndedState s)
        {
            string date = EndedDateText(s);
            // Only PaymentFailed and Ended mention a date. Other reasons and any unlisted value
            // get fixed texts.
            switch (s.Reason)
            {
                case Services.Utils.ProEndedReason.PaymentFailed:
                    return date == null ? Loc.T("Home.ProEnded.Text.PaymentFailedNoDate") : Loc.F("Home.ProEnded.Text.PaymentFailed", date);
                case Services.Utils.ProEndedReason.Ended:
                    return date == null ? Loc.T("Home.ProEnded.Text.EndedNoDate") : Loc.F("Home.ProEnded.Text.Ended", date);
                case Services.Utils.ProEndedReason.Removed:
                    return Loc.T("Home.ProEnded.Text.Removed");
                case Services.Utils.ProEndedReason.Refunded:
                    return Loc.T("Home.ProEnded.Text.Refunded");
                case Services.Utils.ProEndedReason.Chargeback:
                    return Loc.T("Home.ProEnded.Text.Chargeback");
                default:
                    return Loc.T("Home.ProEnded.Text.Unknown");
            }
        }

        static string ReasonTitle(Services.Utils.ProEndedReason r)
        {
            switch (r)
            {
                case Services.Utils.ProEndedReason.PaymentFailed: return Loc.T("Home.ProEnded.Title.PaymentFailed");
                case Services.Utils.ProEndedReason.Ended: return Loc.T("Home.ProEnded.Title.Ended");
                case Services.Utils.ProEndedReason.Removed: return Loc.T("Home.ProEnded.Title.Removed");
                case Services.Utils.ProEndedReason.Refunded: return Loc.T("Home.ProEnded.Title.Refunded");
                case Services.Utils.ProEndedReason.Chargeback: return Loc.T("Home.ProEnded.Title.Chargeback");
                default: return Loc.T("Home.ProEnded.Title.Unknown");
            }
        }

        static string ActionText(Services.Utils.ProEndedAction a)
        {
            switch (a)
            {
                case Services.Utils.ProEndedAction.UpdateCard: return Loc.T("Home.ProEnded.Button.UpdateCard");
                case Services.Utils.ProEndedAction.Renew: return Loc.T("Home.ProEnded.Button.Renew");
                case Services.Utils.ProEndedAction.ActivateAgain: return Loc.T("Home.ProEnded.Button.ActivateAgain");
                case Services.Utils.ProEndedAction.ContactSupport: return Loc.T("Home.ProEnded.Button.ContactSupport");
                case Services.Utils.ProEndedAction.NotNow: return Loc.T("Home.ProEnded.Button.NotNow");
                // Any other action, including one not listed here, shows the Close text.
                default: return Loc.T("Common.Close");
            }
        }

        /// <summary>
        /// stillPro is true only from the past-due banner. It is passed to ButtonUrl and skips the
        /// checkout handoff.
        /// </summary>
        void DoProEndedAction(Services.Utils.ProEndedAction a, Services.Utils.BillingProvider provider, bool stillPro)
        {
            switch (a)
            {
                case Services.Utils.ProEndedAction.UpdateCard:
                case Services.Utils.ProEndedAction.Renew:
                {
                    string code = null;
                    // A failed read leaves code null, and ButtonUrl receives it as is.
                    try { code = new Services.SubscriptionUtils().getActivationCode(); }
                    catch (Exception) { }
                    string url = Services.Utils.ProEnded.ButtonUrl(a, provider, stillPro, code);
                    _licenseRefreshPending = true;       // coming back rechecks the license
                    // The checkout handoff is prepared only for users who are no longer Pro.
                    if (url != null && !stillPro) url = Services.Utils.CheckoutHandoff.Prepare(url, "pro_ended");
                    // A null URL opens nothing, but the pending-refresh flag above is still set.
                    if (url != null) OpenUrl(url, "pro_ended");
                    break;
                }
                // NotNow and unlisted actions match no case and do nothing beyond what the caller
                // already did.
                case Services.Utils.ProEndedAction.ActivateAgain:
                    ActivateAgain();
                    break;
                case Services.Utils.ProEndedAction.ContactSupport:
                    OpenGetHelp();
                    break;
            }
        }

        void ActivateAgain()
        {
            Services.Utils.TaskExt.Forget(Task.Run(() =>
            {
                // Stays Unknown when reactivation throws, which sends the user to the subscription
                // options.
                Services.Definitions.RegistrationResponseTypes result = Services.Definitions.RegistrationResponseTypes.Unknown;
                bool busy = false;
                try
                {
                    Services.SubscriptionUtils sub = new Services.SubscriptionUtils();
                    result = sub.ReactivateThisPc();
                    busy = sub.LastAnswerServerBusy;
                }
                catch (Exception x) { Log("[pro ended] activate again", x); }
                Run(() =>
                {
                    Log("[pro ended] activate again: " + result, null);
                    if (result == Services.Definitions.RegistrationResponseTypes.RegisteredPaid)
                    {
                        SetActivated(true);
                        return;
                    }
                    // Any result other than RegisteredPaid opens the subscription options. The busy
                    // message is added only when the server answered busy.
                    Go("options:subscription", true, false);
                    if (busy) Tell(Services.Utils.ServerBusy.Message(false));
                });
            }), "activate again");
        }

        ProEndedViewModel BuildProEndedWindow(Services.Utils.ProEndedState s)
        {
            // The actions are chosen by reason and captured, together with the provider, in the
            // commands. Later changes to the state do not change what a button does.
            Services.Utils.ProEndedAction primary = Services.Utils.ProEnded.PrimaryAction(s.Reason);
            Services.Utils.ProEndedAction secondary = Services.Utils.ProEnded.SecondaryAction(s.Reason);
            Services.Utils.BillingProvider provider = s.Provider;
            return new ProEndedViewModel
            {
                Title = ReasonTitle(s.Reason),
                Text = ReasonText(s),
                KeptText = Loc.T("Home.ProEnded.Kept"),
                PrimaryText = ActionText(primary),
                SecondaryText = ActionText(secondary),
                PrimaryCommand = new DelegateCommand(() =>
                {
                    // Each button closes the notice before acting and passes stillPro false.
                    Overlay = null;
                    DoProEndedAction(primary, provider, false);
                }),
                SecondaryCommand = new DelegateCommand(() =>
                {
                    Overlay = null;
                    DoProEndedAction(secondary, provider, false);
                }),
                CloseCommand = new DelegateCommand(() => { Overlay = null; }),
            };
        }

        void RefreshLicenseBanner(Services.Utils.ProEndedState s)
        {
            // HomeBanner chooses the kind from the state and the current plan; None means no
            // license banner.
            Services.Utils.LicenseBannerKind kind = Services.Utils.ProEnded.HomeBanner(s, IsPro);
            if (kind == Services.Utils.LicenseBannerKind.None)
            {
                // Only a banner without a NoticeId is removed; one carrying a NoticeId is kept.
                if (Frame.LicenseBanner?.NoticeId == null) Frame.LicenseBanner = null;
                return;
            }

            Services.Utils.BillingProvider provider = s.Provider;
            HomeScreenViewModel.LicenseBannerInfo banner;
            // The past-due banner shows the retry date when one parses, and its update-card button
            // passes stillPro true.
            if (kind == Services.Utils.LicenseBannerKind.PastDue)
            {
                DateTime? retry = Services.Utils.ProEnded.ParseDate(s.RetryDate);
                banner = new HomeScreenViewModel.LicenseBannerInfo
                {
                    Warning = true,
                    Text = retry.HasValue ? Loc.F("Home.PastDue.Text", LocDates.Medium(retry.Value)) : Loc.T("Home.PastDue.TextNoDate"),
                    ActionText = Loc.T("Home.ProEnded.Button.UpdateCard"),
                    ActionCommand = new DelegateCommand(() => DoProEndedAction(Services.Utils.ProEndedAction.UpdateCard, provider, true)),
                };
            }
            else
            {
                Services.Utils.ProEndedAction action = Services.Utils.ProEnded.PrimaryAction(s.Reason);
                string date = EndedDateText(s);
                banner = new HomeScreenViewModel.LicenseBannerInfo
                {
                    Text = date != null ? Loc.F("Home.ProEnded.Banner", date) : Loc.T("Home.ProEnded.BannerNoDate"),
                    ActionText = action == Services.Utils.ProEndedAction.Renew ? Loc.T("Home.ProEnded.BannerRenew") : ActionText(action),
                    ActionCommand = new DelegateCommand(() => DoProEndedAction(action, provider, false)),
                };
            }
            // Closing records the closed kind in the saved state under the same gate the checks
            // use, then removes the banner.
            banner.CloseCommand = new DelegateCommand(() =>
            {
                lock (_proEndedGate)
                {
                    Services.Utils.ProEndedState state = LoadProEndedState();
                    Services.Utils.ProEnded.CloseBanner(state, kind);
                    SaveProEndedState(state);
                }
                Frame.LicenseBanner = null;
            });
            Frame.LicenseBanner = banner;
        }

        object BuildNetMon()
        {
            // Free users get the page with only the get-Pro command; the settings and snapshot
            // below are loaded for Pro users only.
            NetMonViewModel vm = new NetMonViewModel { IsPro = IsPro, BackCommand = BackCommand, GetProCommand = GetProFor("networkmonitor") };
            if (!IsPro) return vm;                  // the page is the ad

            Services.NetworkMonitor.NetMonSettings set = Services.NetworkMonitor.NetMonSettings.Load();
            vm.AlertsOn = set.Alerts;
            // Each toggle reloads the settings file and changes only Alerts, so other fields
            // written elsewhere are kept.
            vm.AlertsChanged = on =>
            {
                Services.NetworkMonitor.NetMonSettings s = Services.NetworkMonitor.NetMonSettings.Load();
                s.Alerts = on;                      // read by the service on its next look
                try { Services.Admin.DataFiles.WriteAllText(Services.NetworkMonitor.NetMonSettings.File,
                        Newtonsoft.Json.JsonConvert.SerializeObject(s, Newtonsoft.Json.Formatting.Indented)); }
                catch (Exception e) { Log("[netmon] settings", e); }
            };
            vm.RefreshCommand = new DelegateCommand(Refresh);

            string err;
            // A null reply (with the error in err) and unparsable JSON both leave snap null, which
            // shows the no-service note.
            string raw = Services.Admin.ProFeaturesViaService.Ask(NetMonKey, "snapshot", null, out err);
            Services.NetworkMonitor.NetMonSnapshot snap = null;
            try { if (raw != null) snap = Newtonsoft.Json.JsonConvert.DeserializeObject<Services.NetworkMonitor.NetMonSnapshot>(raw); }
            catch (Exception e) { Log("[netmon] snapshot", e); }

            if (snap == null)
            {
                vm.Note = Loc.T("Secure.NetMon.NoService");
                return vm;
            }
            // A snapshot that is not counting still lists its programs, with a note added.
            if (!snap.Counting) vm.Note = Loc.T("Secure.NetMon.NotCounting");

            foreach (Services.NetworkMonitor.NetProgram p in snap.Programs)
            {
                // At most three remote addresses are shown. Each one gets its country name when
                // the Countries map has an entry for it.
                List<string> shown = p.Remotes.Take(3).ToList();
                List<string> info = new List<string>();
                if (shown.Count > 0)
                    info.Add(Loc.F("Secure.NetMon.ConnectsTo", string.Join(", ", shown.Select(a => p.Countries != null && p.Countries.TryGetValue(a, out string cc) ? Loc.F("Secure.NetMon.AddressCountry", a, CountryName(cc)) : a))));
                // The connection count is pluralized by Loc.P and left out when zero.
                if (p.Connections > 0) info.Add(Loc.P("Secure.NetMon.Connections", p.Connections));
                // Sent shows a dash when zero. CanBlock is false for paths NetMonHost reports as
                // critical to Windows, so those rows offer no block.
                vm.Programs.Add(new NetRow
                {
                    Name = p.Name, Path = p.Path,
                    Trust = p.Trust == "System" ? "Safe" : p.Trust, // "System" is the folder, not a judgement
                    Detail = string.Join(" · ", info),
                    Sent = p.Sent > 0 ? Loc.Bytes(p.Sent) : "—",
                    Blocked = p.Blocked,
                    CanBlock = !Services.NetworkMonitor.NetMonHost.IsWindowsCritical(p.Path),
                });
            }
            // Blocked programs that are not running get bare rows with an empty trust, so the
            // unknown count below skips them.
            foreach (Services.NetworkMonitor.NetProgram p in snap.BlockedNotRunning)
                vm.BlockedNotRunning.Add(new NetRow { Name = p.Name, Path = p.Path, Blocked = true, Trust = "" });

            vm.Online = Loc.N(vm.Programs.Count);
            // Only Unknown and Suspicious count; "System" was already mapped to Safe above.
            vm.UnknownCount = Loc.N(vm.Programs.Count(p => p.Trust == "Unknown" || p.Trust == "Suspicious"));
            // The blocked total adds blocked running programs to blocked programs that are not
            // running.
            vm.BlockedCount = Loc.N(vm.Programs.Count(p => p.Blocked) + vm.BlockedNotRunning.Count);

            vm.BlockCommand = new DelegateCommand<NetRow>(r =>
            {
                if (r == null) return;
                // Blocking asks for confirmation first; unblocking does not.
                if (!Confirm(Loc.F("Secure.NetMon.BlockConfirm", r.Name), "DraleRel")) return;
                NetMonAction("block", r.Path, Loc.F("Secure.NetMon.BlockedDone", r.Name));
            });
            vm.UnblockCommand = new DelegateCommand<NetRow>(r =>
            {
                if (r != null) NetMonAction("unblock", r.Path, Loc.F("Secure.NetMon.UnblockedDone", r.Name));
            });
            return vm;

        }

        static string CountryName(string cc)
        {
            // RegionInfo throws for codes it does not know, and the raw code is shown instead.
            try { return new System.Globalization.RegionInfo(cc).DisplayName; }
            catch (Exception) { return cc; }
        }

        void NetMonAction(string action, string path, string done)
        {
            // The request runs on a pool task; the message and the page refresh go back through
            // Run.
            Task.Run(() =>
            {
                string err;
                string r = Services.Admin.ProFeaturesViaService.Ask(NetMonKey, action, path, out err);
                Run(() =>
                {
                    // The service error "Windows needs this program" gets its own localized text.
                    // Other errors are shown inside the general failure text.
                    if (r == null) Tell(err == "Windows needs this program"
                        ? Loc.T("Secure.NetMon.CantBlock") : Loc.F("Secure.NetMon.Failed", err));
                    else Tell(done);
                    Refresh();
                });
            });
        }

        static string Cap(string id)
        {
            if (string.IsNullOrEmpty(id)) return "";
            // Uppercases only the first character, using the invariant culture: "netmon" becomes
            // "Netmon", and null or empty gives "".
            return char.ToUpperInvariant(id[0]) + id.Substring(1);
        }
    }
}
