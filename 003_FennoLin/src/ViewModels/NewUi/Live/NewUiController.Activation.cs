/*
 * Keeps the options window's license, history, update and activation state in step with slow
 * checks that run through Task.Run and hand their results back through Run, where view-model
 * properties are set. Busy flags such as _licenseBusy, vm.Checking, vm.Activating,
 * EmailCodeSending and _payBusy stop a second request from starting while one is running. Every
 * activation path ends in the register view model's RegisterTabButtonClick followed by
 * AfterActivationTry. Those paths are a typed or pasted code, an e-mail + PIN lookup, a watched
 * checkout and a checkout paid in a popup. Shared fields such as _lastCodeTried, _clipboardCode,
 * _checkoutToken, _payTimer, _proNowPending and _paidTried carry state from one path to the next.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;
using Services;
using Services.AppUpdate;
using Services.Definitions;
using Services.Interfaces;
using Services.Utils;
using FennoLin.ViewModels.NewUi.Screens;
using Services.Localization;

namespace FennoLin.ViewModels.NewUi.Live
{
    public partial class NewUiController : Prism.Mvvm.BindableBase
    {
        #region UI state

        /// <summary>
        /// Asks for the saved registration status in the background and changes the shown edition
        /// only when the answer differs from _shell.IsActivated. Calls made before a shell exists,
        /// or while a check is running, return at once.
        /// </summary>
        public void CheckLicenseNow(bool online = false)
        {
            if (_shell == null || _licenseBusy) return;
            _licenseBusy = true;

            Task.Run(() =>
            {
                bool? valid = null;
                try
                {
                    // Any response other than RegisteredPaid counts as not valid. Only a thrown exception
                    // leaves valid null, which means unknown.
                    valid = new SubscriptionUtils().getRegistrationStatus("", online)
                            == Services.Definitions.RegistrationResponseTypes.RegisteredPaid;
                }
                catch (Exception e)
                {
                    Log("[license] check", e);
                }
                Run(() =>
                {
                    // The flag is cleared only here, after the answer is applied, so a call that
                    // arrives while the worker runs is dropped rather than queued.
                    _licenseBusy = false;
                    if (valid.HasValue && valid.Value != _shell.IsActivated)
                    {
                        Log("[license] saved license is now " +
                            (valid.Value ? "valid: showing Pro" : "not valid (ended): showing Free"), null);
                        SetActivated(valid.Value);
                    }
                    // The answer has three values. A definite false looks for the all-seats-used
                    // notice, a definite true clears the seats flag and the notice, and null skips
                    // all three branches, so a failed check changes nothing on screen.
                    if (valid == false) CheckSeatsFullNotice();
                    else if (valid == true) { _seatsFull = false; LicenseNotice = null; }
                    if (valid.HasValue) CheckProEnded();
                });
            });
        }

        /// <summary>
        /// Fills the last-scan date synchronously from ScanRecord, then builds the full history in
        /// the background. If ScanRecord has no record or throws, the Never text is shown, and the
        /// background pass may replace it with the newest scan event.
        /// </summary>
        private void LoadHistory(OptionsViewModel vm)
        {
            vm.HistoryLoading = true;
            try
            {
                var last = ScanRecord.Last();
                vm.LastScan = last == null ? null : LocDates.Full(last.Value);
            }
            catch (Exception)
            {
                vm.LastScan = null;
            }
            var never = vm.LastScan == null;
            if (never) vm.LastScan = Loc.T("Options.History.Never");
            // Blanked first so an older count is not shown while the build runs.
            vm.TotalScans = "";
            Task.Run(() =>
            {
                HistoryData data = null;
                try { data = HistoryBuilder.Build(HistoryBuilder.ReadAll(null)); }
                catch (Exception e) { Log("[history] build", e); }
                // A failed build falls back to an empty HistoryData, so the count becomes zero and
                // SetHistory still runs.
                data = data ?? new HistoryData();
                var scans = data.Events.Count(e => e.Kind == "scan");
                // The first scan event in Events is used as the newest. The cast to DateTime?
                // makes FirstOrDefault give null when there are no scans, instead of
                // DateTime.MinValue.
                var newest = data.Events.Where(e => e.Kind == "scan").Select(e => (DateTime?)e.WhenUtc).FirstOrDefault();
                Run(() =>
                {
                    vm.TotalScans = Loc.N(scans);
                    // Only the Never text is replaced. A date that ScanRecord gave stays as it is,
                    // and the stored UTC time is converted to local time for display.
                    if (never && newest.HasValue) vm.LastScan = LocDates.Full(newest.Value.ToLocalTime());
                    vm.ShowCleanWithPro = !IsPro;
                    vm.CleanWithProCommand = GetProFor("history");
                    vm.SetHistory(data, DateTime.Now);
                });
            });
        }

        /// <summary>
        /// Shows the database card, seeds the last-checked time and wires the update buttons. When
        /// a shell exists it also starts a program and definitions check at once.
        /// </summary>
        private void WireUpdateTab(OptionsViewModel vm)
        {
            ShowDatabase(vm);
            try
            {
                var s = new DeltaDefinitionUpdater().LoadState();
                // MinValue means the updater never succeeded and is skipped. A _lastUpdateCheck
                // already set in this run wins over the stored time.
                if (s.LastSuccessUtc > DateTime.MinValue)
                    _lastUpdateCheck = _lastUpdateCheck ?? s.LastSuccessUtc.ToLocalTime();
            }
            catch (Exception) { }
            vm.LastChecked = _lastUpdateCheck.HasValue ? LocDates.MonthDayTime(_lastUpdateCheck.Value) : null;

            vm.CheckUpdatesCommand = new Prism.Commands.DelegateCommand(() => CheckBoth(vm));
            // The classic update page's check, download and installer start, in one click.
            vm.ProgramUpdateNowCommand = new Prism.Commands.DelegateCommand(() =>
            {
                try { (_shell?.SettingsVM?.Update?.CheckForUpdatesViewModel)?.UpdateNow(); }
                catch (Exception e) { Log("update", e); }
            });
            vm.WhatsNewCommand = new Prism.Commands.DelegateCommand(() => OpenUrl(WhatsNewUrl, "options"));
            vm.DbUpdateNowCommand = new Prism.Commands.DelegateCommand(() =>
            {
                // Sets Checking and the start time the same way CheckBoth does, so that Checked
                // can judge whether this definitions run succeeded.
                vm.Checking = true;
                _checkStartedUtc = DateTime.UtcNow;
                RunDefinitionsUpdate("Options > Update: Update now", true, () =>
                {
                    ShowDatabase(vm);
                    // No program check runs here, so the program card keeps whatever state it had
                    // when Checked looks at it.
                    Checked(vm);
                });
            });
            vm.OpenSchedulerCommand = new Prism.Commands.DelegateCommand(() => vm.Tab = "scheduler");

            // Without a shell, as in a preview, no network check starts.
            if (_shell != null) CheckBoth(vm);
        }

        /// <summary>
        /// Runs the program version check and the definitions update side by side, and calls
        /// Checked once, after both have reported. For example, if the program half finishes first,
        /// left goes from 2 to 1 and nothing happens; when the definitions half finishes, left
        /// reaches 0 and Checked runs.
        /// </summary>
        private void CheckBoth(OptionsViewModel vm)
        {
            // While a check is in progress, a second click does not start another pair that would
            // share the counter.
            if (vm.Checking) return;
            vm.Checking = true;
            _checkStartedUtc = DateTime.UtcNow;
            var left = 2;
            Action one = () => { if (--left == 0) Checked(vm); };

            Task.Run(() =>
            {
                var e = new Services.AppUpdate.AppUpdateEngine(new Services.Infrastructure.LoggerNLog());
                var latest = e.GetLatestVersion();
                // Returns the current version, the latest version and whether the server's answer
                // was valid. A null latest version leaves OfferedVersion null.
                return Tuple.Create(e.CurrentVersion, latest, e.ValidAnswer);
            }).ContinueWith(t => Run(() =>
            {
                // An exception in the worker marks the program card Offline. one() still runs, so
                // Checked is not left waiting for this half.
                if (t.IsFaulted) { vm.ProgramState = UpdateCards.ProgramState.Offline; Log("[Update] program check", t.Exception); }
                else
                {
                    vm.OfferedVersion = t.Result.Item2?.ToString();
                    vm.ProgramState = UpdateCards.ProgramStateOf(t.Result.Item1, t.Result.Item2, t.Result.Item3);
                }
                one();
            }));

            RunDefinitionsUpdate("Options > Update: Check for Updates", true, () =>
            {
                ShowDatabase(vm);
                one();
            });
        }

        private void Checked(OptionsViewModel vm)
        {
            // The last-checked time moves to now only when UpdateCards.CheckSucceeded accepts both
            // the program state and the definitions record; otherwise the earlier time stays.
            vm.Checking = false;
            // Never call it "checked" if the network was not reachable: "Last checked" would say "today"
            // while nothing was done.
            if (UpdateCards.CheckSucceeded(vm.ProgramState, DatabaseCheckedSince(_checkStartedUtc)))
                _lastUpdateCheck = DateTime.Now;
            vm.LastChecked = _lastUpdateCheck.HasValue ? LocDates.MonthDayTime(_lastUpdateCheck.Value) : null;
        }

        /// <summary>True when the last successful definition check is not older than this run: the
        /// record is kept across runs, so "any success" would miss a FAILED check in this run.</summary>
        private static bool DatabaseCheckedSince(DateTime startUtc)
        {
            try
            {
                var rec = Services.Utils.DefinitionsHealth.Load();
                // Allows five seconds of slack before the start. For example, with a check started
                // at 10:00:00 UTC, a record at 09:59:57 counts and one at 09:59:54 does not. A
                // missing or unreadable record counts as not checked.
                return rec.LastCurrentUtc.HasValue && rec.LastCurrentUtc.Value >= startUtc.AddSeconds(-5);
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Derives the age in days, the local update time and the card state from the definitions
        /// health record, with ProtectionStatus.MaxDefinitionsAge as the age limit. A read failure
        /// shows Offline and leaves the other fields as they were.
        /// </summary>
        private static void ShowDatabase(OptionsViewModel vm)
        {
            try
            {
                var rec = Services.Utils.DefinitionsHealth.Load();
                var now = DateTime.UtcNow;
                vm.DbDaysOld = UpdateCards.DaysOld(rec.LastCurrentUtc, now);
                vm.DbUpdated = rec.LastCurrentUtc.HasValue ? LocDates.MonthDayTime(rec.LastCurrentUtc.Value.ToLocalTime()) : null;
                // Cleared on every successful read.
                vm.DbThreats = null;
                vm.DbState = UpdateCards.DatabaseStateOf(rec.LastCurrentUtc, rec.LastFailureUtc, now,
                    Services.Utils.ProtectionStatus.MaxDefinitionsAge);
            }
            catch (Exception) { vm.DbState = UpdateCards.DatabaseState.Offline; }
        }

        #endregion

        #region Options tab: apply the pasted code

        /// <summary>
        /// Sets up the subscription tab for code entry. Typing in the box calls TryPastedCode, and
        /// the clipboard is checked on tab changes and when the window is activated. The clipboard,
        /// paste and e-mail buttons all feed the same box.
        /// </summary>
        private void WirePasteActivation(OptionsViewModel vm, RegisterViewModel register)
        {
            vm.EmailPinOn = false;
            _pasteVm = vm;
            // Reset so that a code tried on an earlier options view can be tried again here.
            _lastCodeTried = null;

            vm.OnCodeChanged = text => TryPastedCode(vm, register, text);

            vm.ClipboardActivateCommand = new Prism.Commands.DelegateCommand(() =>
            {
                // The code is read and cleared before use, so a second click applies nothing. It
                // only goes into the box; the activation happens in the box's normal change flow.
                var code = _clipboardCode;
                vm.ClipboardCodeFound = false;
                _clipboardCode = null;
                if (code != null) vm.ActivationCodeInput = code;
            });
            vm.EmailCodeCommand = new Prism.Commands.DelegateCommand(() =>
            {
                vm.EmailCodeOpen = !vm.EmailCodeOpen;
                vm.EmailCodeStatus = null;
            });
            vm.SendEmailCodeCommand = new Prism.Commands.DelegateCommand(() => SendEmailCode(vm));
            vm.PasteCodeCommand = new Prism.Commands.DelegateCommand(() =>
            {
                string text = null;
                // A busy or unreadable clipboard is treated as empty.
                try { if (System.Windows.Clipboard.ContainsText()) text = System.Windows.Clipboard.GetText(); }
                catch (Exception) { }
                if (string.IsNullOrWhiteSpace(text))
                {
                    vm.CodeStatus = Loc.T("Options.Activate.ClipboardEmpty");
                    vm.CodeStatusIsError = true;
                    return;
                }
                // Put it in the box only: the normal paste flow checks it (only one code is ever used).
                vm.ClipboardCodeFound = false;
                // Trimmed text longer than 80 characters is cut to its first 80; for example, a
                // 100-character paste keeps characters 1 to 80.
                vm.ActivationCodeInput = text.Trim().Length <= 80 ? text.Trim() : text.Trim().Substring(0, 80);
            });

            vm.PropertyChanged += (s, e) => { if (e.PropertyName == nameof(OptionsViewModel.Tab)) CheckClipboardForCode(); };
            // Each new options view model wires this again, so the window's Activated handler is
            // added only once, guarded by _activatedHooked. The handler reads _pasteVm, so it
            // looks at the latest view model.
            if (!_activatedHooked && System.Windows.Application.Current?.MainWindow != null)
            {
                _activatedHooked = true;
                System.Windows.Application.Current.MainWindow.Activated += (s, e) => CheckClipboardForCode();
            }
            CheckClipboardForCode();
        }

        private void CheckClipboardForCode()
        {
            var vm = _pasteVm;
            try
            {
                // A code is offered only while the free edition shows this view's subscription tab
                // and no activation is running.
                if (vm == null || IsPro || !ReferenceEquals(Current?.Screen, vm)
                    || vm.Tab != "subscription" || vm.Activating) return;
                string text = null;
                try { if (System.Windows.Clipboard.ContainsText()) text = System.Windows.Clipboard.GetText(); }
                catch (Exception) { return; }   // the clipboard is busy or has nothing readable
                var code = ActivationCodeFormat.FromClipboard(text);
                // A code equal to what is already in the box, or to the last code tried, is not
                // offered again, so a pending code does not keep being offered.
                var found = code != null
                            && code != ActivationCodeFormat.Normalize(vm.ActivationCodeInput)
                            && code != _lastCodeTried;
                // Cleared when nothing is found, so the clipboard button cannot apply a stale
                // code.
                _clipboardCode = found ? code : null;
                vm.ClipboardCodeFound = found;
            }
            catch (Exception e) { Log("[activation] clipboard", e); }
        }

        /// <summary>Apply a code as the buyer enters it: a full valid code activates it (or gives the
        /// honest reason); an obviously wrong one is flagged straight away; a short one waits for Enter.</summary>
        private void TryPastedCode(OptionsViewModel vm, RegisterViewModel register, string text)
        {
            // A leftover link from the previous answer must not stay on a new answer.
            vm.CodeStatusLink = null;
            // Text that is not a full valid code gets a format error only when LooksWrong says so.
            // Otherwise the status is cleared and the code waits.
            if (!ActivationCodeFormat.IsValid(text))
            {
                var wrong = ActivationCodeFormat.LooksWrong(text);
                vm.CodeStatus = wrong ? Loc.T("Options.Activate.Format") : null;
                vm.CodeStatusIsError = wrong;
                return;
            }
            var code = ActivationCodeFormat.Normalize(text);
            // An activation in progress, or the code just tried, is ignored. ShowCodeResult resets
            // _lastCodeTried after a failure, so a failed code can be tried again.
            if (vm.Activating || code == _lastCodeTried) return;
            // Without a register the buyer is sent to Upgrade instead of activating.
            if (register == null) { Upgrade(); return; }
            if (!ElevatedForActivation()) return;
            // Recorded before the attempt, so the same code arriving again from typing or the
            // clipboard does not start a second activation.
            _lastCodeTried = code;
            vm.ClipboardCodeFound = false;
            vm.Activating = true;
            vm.CodeStatus = Loc.T("Options.Activate.Working");
            vm.CodeStatusIsError = false;

            Action go = () =>
            {
                string result = null;
                try
                {
                    _proNowPending = true;   // from now on the thank-you may show once
                    register.QuietResult = true;   // the error below is shown as a friendly sentence
                    register.ActivationCode = code;
                    if (register.RegisterTabButtonClick.CanExecute(null)) register.RegisterTabButtonClick.Execute(null);
                    // If an exception happens before this line, result stays null, which
                    // ActivationResultKind maps to offline.
                    result = register.LastResult;
                }
                catch (Exception e) { Log("[activation] pasted code", e); }
                finally { register.QuietResult = false; vm.Activating = false; }
                ShowCodeResult(vm, result);
                AfterActivationTry();
            };
            // Queued at Background priority so the Working status is drawn before the activation
            // runs. Without a dispatcher it runs inline.
            if (_ui != null) _ui.BeginInvoke(go, DispatcherPriority.Background);
            else go();
        }

        /// <summary>Email the buyer their code (sent in the background, the answer shown friendly).</summary>
        private void SendEmailCode(OptionsViewModel vm)
        {
            var email = (vm.EmailCodeInput ?? "").Trim();
            if (!ActivationLookup.LooksLikeEmail(email)) { vm.EmailCodeStatus = Loc.T("Options.Activate.EmailBad"); return; }
            // Checked after the address test, so a bad address still gets its message while a send
            // is running.
            if (vm.EmailCodeSending) return;
            vm.EmailCodeSending = true;
            vm.EmailCodeStatus = Loc.T("Options.Activate.EmailSending");
            Task.Run(() =>
            {
                // A thrown lookup counts as Failed. Busy is shown with the offline sentence, and
                // any answer other than Sent or Busy gets the failed sentence.
                try { return Lookup.EmailMyCode(email); }
                catch (Exception) { return ActivationLookup.EmailCodeResult.Failed; }
            }).ContinueWith(t => Run(() =>
            {
                vm.EmailCodeSending = false;
                vm.EmailCodeStatus = Loc.T(t.Result == ActivationLookup.EmailCodeResult.Sent ? "Options.Activate.EmailSent"
                    : t.Result == ActivationLookup.EmailCodeResult.Busy ? "Options.Activate.EmailOffline"
                    : "Options.Activate.EmailFailed");
            }));
        }

        /// <summary>Turn the answer into a short, friendly sentence. Expired and all-seats-used answers
        /// also get a web link that opens the right account page.</summary>
        private void ShowCodeResult(OptionsViewModel vm, string result)
        {
            // Success is decided by asking the registration status again, not by the result text.
            // Only a status other than RegisteredPaid falls through to the error mapping.
            var licensed = false;
            try { licensed = new SubscriptionUtils().getRegistrationStatus("") == Services.Definitions.RegistrationResponseTypes.RegisteredPaid; }
            catch (Exception) { }
            if (licensed)
            {
                vm.CodeStatus = Loc.T("Options.Activate.Done");
                vm.CodeStatusIsError = false;
                return;
            }
            _lastCodeTried = null;   // the code did not go through, so it can be tried again
            vm.CodeStatusIsError = true;
            // Only the expired and seats kinds set a link. The leftover link was already cleared
            // in TryPastedCode.
            switch (ActivationResultKind(result))
            {
                case "invalid":
                    vm.CodeStatus = Loc.T("Options.Activate.Invalid");
                    break;
                case "expired":
                    vm.CodeStatus = Loc.T("Options.Activate.Expired");
                    vm.CodeStatusLink = Loc.T("Options.Activate.RenewLink");
                    vm.CodeStatusLinkCommand = new Prism.Commands.DelegateCommand(() => OpenUrl(RenewLink.Url(), "options"));
                    break;
                case "seats":
                    vm.CodeStatus = Loc.T("Options.Activate.AllPcsUsed");
                    vm.CodeStatusLink = Loc.T("Options.Activate.ComputersLink");
                    vm.CodeStatusLinkCommand = new Prism.Commands.DelegateCommand(() =>
                        OpenUrl(SubscriptionTab.AccountUrl(Services.Definitions.Constants.MY_ACCOUNT_URL, "computers"), "options"));
                    break;
                case "busy":
                    vm.CodeStatus = ServerBusy.Message(false);
                    break;
                case "offline":
                    vm.CodeStatus = Loc.T("Options.Activate.Offline");
                    break;
                default:
                    vm.CodeStatus = Loc.T("Options.Activate.Failed");
                    break;
            }
        }

        /// <summary>
        /// Maps the register's result text to a short kind by exact match, and null means no answer
        /// came back (offline). Any other text is offline if it starts with the verification
        /// sentence, compared ordinally; otherwise it is other, which ShowCodeResult shows as a
        /// generic failure.
        /// </summary>
        public static string ActivationResultKind(string result)
        {
            switch (result)
            {
                case "Invalid Activation Code!": return "invalid";
                case "License expired!": return "expired";
                case "Code already used!": return "seats";
                case "Can't reach DraleRel's server right now.": return "busy";
                case null: return "offline";
                default:
                    // Friendly sentences are matched by prefix.
                    return result.StartsWith("DraleRel is unable to thoroughly verify", StringComparison.Ordinal) ? "offline" : "other";
            }
        }

        /// <summary>
        /// Wires the upgrade tab, where e-mail + PIN entry is shown. WaitingForPayment reflects a
        /// payment watch that is already running, and _payVm lets StopPaymentWatch clear that flag
        /// later.
        /// </summary>
        private void WireUpgrade(OptionsViewModel vm, RegisterViewModel register)
        {
            vm.EmailPinOn = true;
            vm.WaitingForPayment = _payTimer != null;
            _payVm = vm;
            vm.ActivateEmailCommand = new Prism.Commands.DelegateCommand(() => ActivateWithEmailPin(vm, register));
            vm.ActivateCommand = new Prism.Commands.DelegateCommand(() =>
            {
                if (register == null) { Upgrade(); return; }
                if (!ElevatedForActivation()) return;
                _proNowPending = true;   // from now on the thank-you may show once
                // The typed code must actually reach the activation, or it silently does nothing.
                try
                {
                    // The typed text is only trimmed before it is handed to the register; it is
                    // not normalized here the way the paste path does.
                    register.ActivationCode = (vm.ActivationCodeInput ?? "").Trim();
                    if (register.RegisterTabButtonClick.CanExecute(null)) register.RegisterTabButtonClick.Execute(null);
                }
                catch (Exception e) { Log("activate", e); }
                AfterActivationTry();
            });
            vm.BuyCommand = new Prism.Commands.DelegateCommand(() =>
            {
                // When already Pro, Buy goes to Upgrade instead of the checkout. A failure to
                // record usage never blocks the link.
                if (IsPro) { Upgrade(); return; }
                try { Services.Utils.UsageStats.CheckoutOpened("activate", "app-options", "page"); } catch (Exception) { }
                OpenCheckout(vm);
            });
            vm.MyAccountCommand = new Prism.Commands.DelegateCommand(() =>
                OpenUrl(SubscriptionTab.AccountUrl(Services.Definitions.Constants.MY_ACCOUNT_URL, "free"), "options"));
            vm.LostPinCommand = new Prism.Commands.DelegateCommand(() =>
                OpenUrl(SubscriptionTab.AccountUrl(Services.Definitions.Constants.MY_ACCOUNT_URL, "lost-pin"), "options"));
        }

        /// <summary>Options > Upgrade > "I already bought": verify the e-mail + PIN and activate the license.</summary>
        private void ActivateWithEmailPin(OptionsViewModel vm, RegisterViewModel register)
        {
            // Checks locally first, the e-mail and then the PIN, each with its own message; on a
            // failure nothing is sent.
            vm.EmailPinError = "";
            var email = (vm.EmailInput ?? "").Trim();
            var pin = vm.PinInput ?? "";
            if (!ActivationLookup.EmailOk(email)) { vm.EmailPinError = Loc.T("Options.Upgrade.EmailPin.BadEmail"); return; }
            if (!ActivationLookup.PinOk(pin)) { vm.EmailPinError = Loc.T("Options.Upgrade.EmailPin.BadPin"); return; }
            if (_shell == null || register == null) return; // preview: nothing to activate
            if (!ElevatedForActivation()) return;
            vm.Activating = true;
            TaskExt.Forget(Task.Run(() =>
            {
                LookupAnswer a;
                // The lookup sends the license-server machine id and the computer name. A thrown
                // lookup counts as Offline.
                try { a = Lookup.ByEmailPin(email, pin, new SubscriptionUtils().MachineIdForLicenseServer(), Environment.MachineName); }
                catch (Exception e) { Log("[Activation] e-mail + PIN", e); a = LookupAnswer.Offline; }
                Log("[Activation] e-mail + PIN: " + a.Result, null);
                Run(() =>
                {
                    vm.Activating = false;
                    if (a.HasCode)
                    {
                        vm.PinInput = "";   // no longer needed
                        ActivateFetchedCode(register, a.Code);
                        // Runs after activation because it saves only when this PC is now licensed
                        // with this same code.
                        RememberAccount(email, pin, a.Code);
                    }
                    else
                    {
                        vm.EmailPinError = EmailPinMessage(a.Result);
                    }
                });
            }), "e-mail + PIN activation");
        }

        /// <summary>The sentence for a failed e-mail + PIN lookup.</summary>
        public static string EmailPinMessage(string result)
        {
            // wrong_pin and no_license share one sentence. Any unknown or null result shows the
            // offline sentence.
            switch (result)
            {
                case "wrong_pin":
                case "no_license": return Loc.T("Options.Upgrade.EmailPin.WrongPin");
                case "expired": return Loc.T("Options.Upgrade.EmailPin.Expired");
                case "try_later": return Loc.T("Options.Upgrade.EmailPin.TryLater");
                case "server_busy": return ServerBusy.Message(false);
                default: return Loc.T("Options.Upgrade.EmailPin.Offline");
            }
        }

        /// <summary>Remember a paid license's login here so a reinstall can pick it back up: only for
        /// the license this PC is now activated with.</summary>
        private static void RememberAccount(string email, string pin, string code)
        {
            // Compares license ids from ProDefaults.LicenseId, not raw codes. A status other than
            // RegisteredPaid, or a different license, saves nothing, and failures are only logged.
            try
            {
                var s = new Services.SubscriptionUtils();
                if (s.getRegistrationStatus("") != Services.Definitions.RegistrationResponseTypes.RegisteredPaid) return;
                if (Services.Settings.ProDefaults.LicenseId(s.getActivationCode())
                    != Services.Settings.ProDefaults.LicenseId(code)) return;
                ProAccountStore.Save(email, pin, code);
            }
            catch (Exception e) { Log("[Activation] remember the account e-mail", e); }
        }

        /// <summary>Apply a code DraleRel fetched for this PC: the same activation as typing it. Pro then
        /// unlocks right away; the small result notice is skipped (the only notice shown is the thank-you).</summary>
        private void ActivateFetchedCode(RegisterViewModel register, string code)
        {
            // Returns when there is no register or the edition is already Pro. _proNowPending is
            // set before activating so that AfterActivationTry can show the thank-you.
            if (register == null || IsPro) return;
            if (!ElevatedForActivation()) return;
            _proNowPending = true;
            try
            {
                register.ActivationCode = code;
                if (register.RegisterTabButtonClick.CanExecute(null)) register.RegisterTabButtonClick.Execute(null);
            }
            catch (Exception e) { Log("[Activation] activate fetched code", e); }
            AfterActivationTry();
        }

        private void OpenCheckout(OptionsViewModel vm) => OpenCheckout(vm, null, null);

        /// <summary>
        /// Opens the buy link with this install's id and a checkout token. When a shell exists and
        /// the checkoutwatch flag is on, it then starts or extends the payment watch.
        /// </summary>
        private void OpenCheckout(OptionsViewModel vm, string feature, string screen)
        {
            // A new token per checkout, unless a checkout is already being watched.
            if (string.IsNullOrEmpty(_checkoutToken) || _payTimer == null)
                _checkoutToken = ActivationLookup.NewCheckoutToken();
            // The link says which install this checkout is for.
            var computer = AppCounting.LinkInstallId();
            // With no feature, the options buy link opens; otherwise the badge link also carries
            // the feature and the screen.
            if (feature == null)
                OpenUrl(SubscriptionTab.GetProUrl(Services.Definitions.Constants.BUY_NOW_LINK, computer, _checkoutToken), "options");
            else
                OpenUrl(ProBadgeLinks.GetProUrl(Services.Definitions.Constants.BUY_NOW_LINK, computer, _checkoutToken, feature, screen), "options");
            if (_shell == null || !Services.FeatureFlags.IsOn("checkoutwatch")) return;
            // Every call pushes the deadline to now plus PaymentPollFor, even when a watch is
            // already running.
            _payUntilUtc = DateTime.UtcNow + PaymentPollFor;
            // Only one timer exists, so a second checkout only moves the deadline and keeps the
            // same token.
            if (_payTimer == null)
            {
                // One small status question per interval while watching, nothing once the watch ends.
                _payTimer = new DispatcherTimer { Interval = PaymentPollEvery };
                _payTimer.Tick += (s, e) => PaymentTick();
                _payTimer.Start();
                Log("[Activation] watching for the payment (every " + PaymentPollEvery.TotalSeconds
                    + " s for " + PaymentPollFor.TotalMinutes + " min)", null);
            }
            if (vm != null) vm.WaitingForPayment = true;
        }

        /// <summary>
        /// Can be called when no watch is running: it still clears the token and the waiting flag.
        /// </summary>
        private void StopPaymentWatch(string why)
        {
            if (_payTimer != null)
            {
                _payTimer.Stop();
                _payTimer = null;
                Log("[Activation] stopped watching for the payment: " + why, null);
            }
            _checkoutToken = null;   // after the watch ends, a new purchase needs a new token
            if (_payVm != null) _payVm.WaitingForPayment = false;
        }

        /// <summary>
        /// On each tick the watch stops when the edition is Pro or the deadline has passed. The
        /// tick is skipped while the previous lookup is running; otherwise the server is asked
        /// about the current token.
        /// </summary>
        private void PaymentTick()
        {
            if (IsPro) { StopPaymentWatch("Pro"); return; }
            if (DateTime.UtcNow > _payUntilUtc) { StopPaymentWatch("15 minutes passed"); return; }
            if (_payBusy) return;   // previous question still running
            _payBusy = true;
            // The token is captured so the reply can be matched to it later. A newer checkout, or
            // a stop that nulls the token, makes this reply ignored.
            var token = _checkoutToken;
            TaskExt.Forget(Task.Run(() =>
            {
                LookupAnswer a;
                try { a = Lookup.ByCheckoutToken(token, new SubscriptionUtils().MachineIdForLicenseServer()); }
                catch (Exception e) { Log("[Activation] checkout status", e); a = LookupAnswer.Offline; }
                Run(() =>
                {
                    _payBusy = false;
                    if (!a.HasCode || token != _checkoutToken) return; // not paid yet, or a newer checkout
                    Log("[Activation] checkout paid: activating", null);
                    StopPaymentWatch("paid");
                    // Stopped before activating, so later ticks cannot fetch and apply the same
                    // code again.
                    ActivateFetchedCode(_shell?.RegisterVM as RegisterViewModel, a.Code);
                });
            }), "checkout status");
        }

        #endregion

        #region What happened here after the checkout opened

        /// <summary>Activates a checkout that was paid in a popup, trying each paid code once.</summary>
        private void CheckPaidCheckout()
        {
            // Reads the recorded paid checkout. _paidTried holds the last code attempted and is
            // set before activating, so a code that fails is not retried on every tick.
            try
            {
                if (IsPro || !Services.FeatureFlags.IsOn("checkoutwatch")) return;
                var paid = CheckoutWatcher.ReadPaid();
                if (paid == null || paid.Code == _paidTried) return;
                var register = _shell?.RegisterVM as RegisterViewModel;
                if (register == null) return;
                _paidTried = paid.Code;
                Log("[Activation] a checkout paid in a popup (" + paid.Source + "): activating", null);
                ActivateFetchedCode(register, paid.Code);
            }
            catch (Exception e) { Log("[Activation] paid checkout", e); }
        }

        /// <summary>
        /// Starts only once per controller and only with a shell. A timer checks every
        /// PaymentPollEvery, and one extra check is queued at ApplicationIdle so an already
        /// recorded payment is picked up without waiting a full interval.
        /// </summary>
        private void StartPaidCheckoutPickup()
        {
            if (_shell == null || _paidPickupTimer != null) return;
            _paidPickupTimer = new DispatcherTimer { Interval = PaymentPollEvery };
            _paidPickupTimer.Tick += (s, e) => CheckPaidCheckout();
            _paidPickupTimer.Start();           // the slow part: checked again every interval
            _ui?.BeginInvoke((Action)CheckPaidCheckout, DispatcherPriority.ApplicationIdle);   // the fast part: while the UI is otherwise idle
        }

        /// <summary>
        /// Checks the registration status after any activation attempt. When not licensed, the
        /// pending thank-you is dropped, so a later switch to Pro does not show it. When licensed,
        /// the payment watch stops and the thank-you shows now if IsPro already agrees; otherwise
        /// _proNowPending stays set.
        /// </summary>
        private void AfterActivationTry()
        {
            var licensed = false;
            try { licensed = new SubscriptionUtils().getRegistrationStatus("") == Services.Definitions.RegistrationResponseTypes.RegisteredPaid; }
            catch (Exception) { }
            if (!licensed) { _proNowPending = false; return; }
            StopPaymentWatch("Pro");
            if (IsPro) ProNowIfActivated();
        }

        private void ProNowIfActivated()
        {
            // Shows the thank-you at most once per pending activation: the flag is cleared before
            // the show is queued.
            if (!_proNowPending || !IsPro) return;
            _proNowPending = false;
            StopPaymentWatch("Pro");
            // Queued at Background priority; a failure while showing is logged, not thrown.
            _ui?.BeginInvoke((Action)(() => { try { ProUpgrade.ShowDoneUnlessShown(); } catch (Exception e) { Log("[Activation] You're Pro now", e); } }), DispatcherPriority.Background);
        }

        #endregion

        #region Get Pro, by screen

        /// <summary>The "Get Pro" action of a screen: the buying link says where the buyer started.</summary>
        private System.Windows.Input.ICommand GetProFor(string screen) =>
            new Prism.Commands.DelegateCommand<string>(feature => GetPro(feature, screen));

        /// <summary>"Get Pro" on the scan results page: the link shows what was found.</summary>
        private void OpenScanResultsPage()
        {
            // When already Pro this goes to Upgrade. If building the link throws, the generic
            // activate page for done opens instead.
            if (IsPro) { Upgrade(); return; }
            string link;
            try
            {
                var quick = _results?.Categories.FirstOrDefault(r => (string)r.Data == "quickcheck");
                // The quick-check count goes into the link only when that category exists and is
                // not marked as not checked; otherwise 0 is passed.
                var quickSkipped = !IsPro && quick != null && !quick.IsNotChecked;
                link = ScanResultsLink.Done(_tally, _cleanKeys, quickSkipped, quickSkipped ? CountOf("quickcheck") : 0, Constants.AppVersion);
            }
            catch (Exception e) { Log("[get pro] link", e); OpenActivatePage("done"); return; }
            try { UsageStats.CheckoutOpened("scan-results", "app-done", "page"); } catch (Exception) { }
            OpenUrl(link, null);
        }

        /// <summary>
        /// Records the checkout with the feature id, or unknown when the feature is empty, then
        /// opens the activate page for the place mapped from screen. A failure to record never
        /// blocks the link.
        /// </summary>
        private void GetPro(string feature, string screen)
        {
            if (IsPro) { Upgrade(); return; }
            try { UsageStats.CheckoutOpened("activate", UsageStats.ToId(string.IsNullOrEmpty(feature) ? "unknown" : feature), "page"); } catch (Exception) { }
            OpenActivatePage(ScanResultsLink.PlaceFor(screen));
        }

        #endregion
    }
}
