/*
 * Holds the bindable state of the options screen: subscription activation and seat display,
 * program and threat-database update cards, scheduler choices, settings cards, language selection
 * and cleanup history. Most inputs are plain properties that outside code sets. That code also
 * supplies the commands and the callback actions (OnCodeChanged, DeletionChanged,
 * AppearanceChanged, LanguageChanged) through which edits flow back out. Derived properties are
 * recomputed on every read from backing fields, so setters raise change notices for their
 * dependents, often through grouped helpers such as RaiseSeats, RaiseProBlock, RaiseUpdateCards
 * and RaiseTiles. History arrives in one SetHistory call; range, query and filter changes then
 * rebuild totals, tiles and timeline from that stored copy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Prism.Commands;
using Prism.Mvvm;
using Services.AppUpdate;
using static Services.AppUpdate.UpdateCards;
using Services.Localization;
using Services.Settings;
using Services.Utils;

namespace FennoLin.ViewModels.NewUi.Screens {
/// <summary>
/// Derives from Prism's BindableBase, whose SetProperty stores a value and raises PropertyChanged
/// only when the new value differs, returning true in that case; that is why dependent notices sit
/// inside "if (SetProperty(...))".
/// </summary>
public class OptionsViewModel : BindableBase {
    string _tab = "subscription";
    public string Tab { get => _tab;
        // The assigned value passes through SubscriptionTab.TabFor before it is stored, so Tab can
        // read back differently from what was assigned, and the change check compares the mapped
        // value, not the raw one.
        set => SetProperty(ref _tab, SubscriptionTab.TabFor(value)); }
    public bool IsPro { get; set; }
    public bool IsFree => !IsPro;
    public bool ShowSubscriptionForFree { get; set; }
    /// <summary>
    /// Code details show for Pro users always, and for free users only when ShowSubscriptionForFree
    /// is set; neither input raises a change notice, so this and IsFree reflect later changes only
    /// when the view rereads them.
    /// </summary>
    public bool ShowCodeDetails => IsPro || ShowSubscriptionForFree;
    // The Pro tab always exists.
    public bool ShowSubscriptionTab => true;
    string _codeInput;
    public string ActivationCodeInput { get => _codeInput;
        // The callback fires only when the text actually changes, after the new value is stored
        // and notified; a null callback is skipped.
        set { if (SetProperty(ref _codeInput, value)) OnCodeChanged?.Invoke(value); } }
    public Action<string> OnCodeChanged { get; set; }
    string _codeStatus;
    public string CodeStatus { get => _codeStatus;
        // HasCodeStatus reads the same backing field, so it is notified here; null and empty both
        // count as no status.
        set { if (SetProperty(ref _codeStatus, value)) RaisePropertyChanged(nameof(HasCodeStatus)); } }
    public bool HasCodeStatus => !string.IsNullOrEmpty(_codeStatus);
    bool _codeStatusError;
    public bool CodeStatusIsError { get => _codeStatusError;
        set => SetProperty(ref _codeStatusError, value); }
    string _codeStatusLink;
    public string CodeStatusLink { get => _codeStatusLink;
        set { if (SetProperty(ref _codeStatusLink, value)) RaisePropertyChanged(nameof(HasCodeStatusLink)); } }
    public bool HasCodeStatusLink => !string.IsNullOrEmpty(_codeStatusLink);
    public ICommand CodeStatusLinkCommand { get; set; }
    string _code = "";
    public string ActivationCode { get => _code;
        // Unlike most setters here, this one does not compare values: every assignment raises
        // ActivationCode and CodeDisplay, and null is stored as an empty string, so the display
        // helpers never receive null.
        set { _code = value ?? ""; RaisePropertyChanged(nameof(ActivationCode));
            RaisePropertyChanged(nameof(CodeDisplay)); } }
    bool _codeShown;
    public bool CodeShown { get => _codeShown;
        // A toggle refreshes both the displayed code and the button label, which switches between
        // the Hide and Show texts.
        set { if (SetProperty(ref _codeShown, value)) {
            RaisePropertyChanged(nameof(CodeDisplay));
            RaisePropertyChanged(nameof(ShowLabel)); } } }
    // Hidden by default.
    public string CodeDisplay => CodeShown ? SubscriptionView.Full(_code)
        : SubscriptionView.Mask(_code);
    public string ShowLabel => Loc.T(CodeShown
        ? "Options.Subscription.Hide" : "Options.Subscription.Show");
    /// <summary>
    /// The label text is looked up once, when the instance is built, and afterwards changes only
    /// through the setter.
    /// </summary>
    string _copyLabel = Loc.T("Options.Subscription.Copy");
    public string CopyLabel { get => _copyLabel; set => SetProperty(ref _copyLabel, value); }
    public string RenewsOn { get; set; }        // locale-formatted
    // The placeholded sentence, split around {0}.
    public string RenewsBefore => LocParts.Before("Options.Subscription.Renews");
    public string RenewsAfter => LocParts.After("Options.Subscription.Renews");
    public string Computers { get; set; }
    string _computersLine;
    public string ComputersLine { get => _computersLine;
        set { if (SetProperty(ref _computersLine, value)) RaisePropertyChanged(nameof(CoversLine)); } }
    List<ComputerRow> _computerList = new List<ComputerRow>();
    public List<ComputerRow> ComputerList { get => _computerList;
        // A null list is replaced with an empty one, so ShowComputerList can read Count without a
        // null check; both visibility notices are raised on every assignment, even when
        // SetProperty saw the same list.
        set { SetProperty(ref _computerList, value ?? new List<ComputerRow>());
            RaisePropertyChanged(nameof(ShowComputerList)); RaisePropertyChanged(nameof(ShowRemoveThisPc)); } }
    public bool ShowComputerList => _computerList.Count > 0;
    bool _canRemoveThisPc;
    public bool CanRemoveThisPc { get => _canRemoveThisPc;
        set { if (SetProperty(ref _canRemoveThisPc, value)) RaisePropertyChanged(nameof(ShowRemoveThisPc)); } }
    // The remove button stays hidden.
    public bool ShowRemoveThisPc => false;
    /// <summary>
    /// Uses the renewal sentence when RenewsOn holds text and the yearly-plan text otherwise;
    /// RenewsOn raises no notice, so it has to be set before the view reads this line.
    /// </summary>
    public string PlanLine => !string.IsNullOrEmpty(RenewsOn)
        ? Loc.F("Options.Subscription.PlanRenews", RenewsOn)
        : Loc.T("Options.Subscription.PlanYearly");
    int _seatsTotal;
    public int SeatsTotal { get => _seatsTotal;
        // A change in either seat count refreshes all seat-related properties through RaiseSeats.
        set { if (SetProperty(ref _seatsTotal, value)) RaiseSeats(); } }
    int _seatsUsed;
    public int SeatsUsed { get => _seatsUsed;
        set { if (SetProperty(ref _seatsUsed, value)) RaiseSeats(); } }
    // The title names the seat count when there is one.
    public string ProTitle => SeatsTotal > 0
        ? Loc.P("Options.Subscription.ProNameFor", SeatsTotal)
        : Loc.T("Options.Subscription.ProName");
    /// <summary>
    /// Raises the properties tied to the seat counts; a new seat-based getter has to be added here,
    /// or the view keeps its old value.
    /// </summary>
    void RaiseSeats() {
        RaisePropertyChanged(nameof(ProTitle));
        RaisePropertyChanged(nameof(CoversLine));
        RaisePropertyChanged(nameof(AllSeatsUsed));
        RaisePropertyChanged(nameof(SomeSeatsFree));
        RaisePropertyChanged(nameof(ShowNeedMore));
    }
    /// <summary>
    /// With SeatsTotal 3 and SeatsUsed 2, this joins the plural Covers text for 3 and the InUse
    /// text for 2 with one space. With SeatsTotal 0 it shows ComputersLine as is, which is why
    /// ComputersLine's setter raises CoversLine.
    /// </summary>
    public string CoversLine => SeatsTotal > 0
        ? Loc.P("Options.Subscription.Covers", SeatsTotal) + " "
          + Loc.P("Options.Subscription.InUse", SeatsUsed)
        : ComputersLine;
    /// <summary>
    /// Zero total seats never counts as full, so SomeSeatsFree is true then; with 3 total seats, 3
    /// or more used makes AllSeatsUsed true.
    /// </summary>
    public bool AllSeatsUsed => SeatsTotal > 0 && SeatsUsed >= SeatsTotal;
    public bool SomeSeatsFree => !AllSeatsUsed;
    public bool ShowNeedMore => IsPro;
    bool _showCodeEntry;
    public bool ShowCodeEntry { get => _showCodeEntry;
        set { if (SetProperty(ref _showCodeEntry, value)) RaiseProBlock(); } }
    /// <summary>
    /// Each press flips CodeShown, whose setter refreshes the masked or full code and the label.
    /// </summary>
    public ICommand ShowCodeCommand => new DelegateCommand(() => CodeShown = !CodeShown);
    public ICommand OtherCodeCommand => new DelegateCommand(() => ShowCodeEntry = !ShowCodeEntry);

    string _accountEmail;
    public string AccountEmail { get => _accountEmail;
        set { if (SetProperty(ref _accountEmail, value)) RaiseProBlock(); } }
    string _accountPin;
    public string AccountPin { get => _accountPin;
        set { if (SetProperty(ref _accountPin, value)) RaisePropertyChanged(nameof(PinDisplay)); } }
    bool _pinShown;
    public bool PinShown { get => _pinShown;
        set { if (SetProperty(ref _pinShown, value)) {
            RaisePropertyChanged(nameof(PinDisplay));
            RaisePropertyChanged(nameof(ShowPinLabel)); } } }
    /// <summary>
    /// When shown, a null PIN reads as empty; when hidden, masking is left to
    /// SubscriptionTab.MaskPin, which receives the field as is, null included.
    /// </summary>
    public string PinDisplay => PinShown ? _accountPin ?? ""
        : SubscriptionTab.MaskPin(_accountPin);
    public string ShowPinLabel => Loc.T(PinShown
        ? "Options.Subscription.HidePin" : "Options.Subscription.ShowPin");
    string _copyPinLabel = Loc.T("Options.Subscription.CopyPin");
    public string CopyPinLabel { get => _copyPinLabel; set => SetProperty(ref _copyPinLabel, value); }
    public ICommand ShowPinCommand => new DelegateCommand(() => PinShown = !PinShown);
    public ICommand CopyPinCommand { get; set; }

    /// <summary>
    /// Chooses the Pro code block from the email/PIN mode and whether an account email is present;
    /// each Show flag below is true only for its own matching value.
    /// </summary>
    public SubscriptionTab.ProCodeBlock ProBlock =>
        SubscriptionTab.ProBlockFor(EmailPinOn, !string.IsNullOrEmpty(_accountEmail));
    public bool ShowProCode => ProBlock == SubscriptionTab.ProCodeBlock.ProKey;
    public bool ShowProAccount => ProBlock == SubscriptionTab.ProCodeBlock.Account;
    public bool ShowProOldCode => ProBlock == SubscriptionTab.ProCodeBlock.OldCode;
    public string OtherLabel => Loc.T(SubscriptionTab.OtherKey(EmailPinOn));
    /// <summary>
    /// While ShowCodeEntry is true, exactly one of this and ShowOtherCode holds: the email/PIN form
    /// when email/PIN mode is on and the old code is not chosen, and the code box otherwise. Both
    /// are false while the entry is closed.
    /// </summary>
    public bool ShowOtherEmailPin => ShowCodeEntry && EmailPinOn && !UseOldCode;
    public bool ShowOtherCode => ShowCodeEntry && !ShowOtherEmailPin;
    /// <summary>
    /// Called from the ShowCodeEntry, AccountEmail, EmailPinOn and UseOldCode setters, which are
    /// the inputs read by every property listed here.
    /// </summary>
    void RaiseProBlock() {
        foreach (var p in new[] { nameof(ProBlock), nameof(ShowProCode), nameof(ShowProAccount),
            nameof(ShowProOldCode), nameof(OtherLabel), nameof(ShowOtherEmailPin), nameof(ShowOtherCode) })
            RaisePropertyChanged(p);
    }

    bool _clipFound;
    public bool ClipboardCodeFound { get => _clipFound;
        set => SetProperty(ref _clipFound, value); }
    public ICommand ClipboardActivateCommand { get; set; }
    public ICommand EmailCodeCommand { get; set; }
    bool _emailCodeOpen;
    public bool EmailCodeOpen { get => _emailCodeOpen;
        set => SetProperty(ref _emailCodeOpen, value); }
    string _emailCodeInput;
    public string EmailCodeInput { get => _emailCodeInput;
        set => SetProperty(ref _emailCodeInput, value); }
    bool _emailSending;
    public bool EmailCodeSending { get => _emailSending;
        // NotEmailSending is the bindable inverse of the same field, so it is notified together
        // with EmailCodeSending.
        set { if (SetProperty(ref _emailSending, value)) RaisePropertyChanged(nameof(NotEmailSending)); } }
    public bool NotEmailSending => !_emailSending;
    string _emailCodeStatus;
    public string EmailCodeStatus { get => _emailCodeStatus;
        set { if (SetProperty(ref _emailCodeStatus, value)) RaisePropertyChanged(nameof(HasEmailCodeStatus)); } }
    public bool HasEmailCodeStatus => !string.IsNullOrEmpty(_emailCodeStatus);
    public ICommand SendEmailCodeCommand { get; set; }
    public ICommand PasteCodeCommand { get; set; }
    public string EmailInput { get; set; }
    public string PinInput { get; set; }
    bool _emailPinOn = true;
    public bool EmailPinOn { get => _emailPinOn;
        // Email/PIN mode affects the upgrade form, the add-PC text and the Pro code block, so all
        // three groups are refreshed.
        set { if (SetProperty(ref _emailPinOn, value)) { RaiseUpgradeModes(); RaisePropertyChanged(nameof(AddPcLine)); RaiseProBlock(); } } }
    bool _useOldCode;
    public bool UseOldCode { get => _useOldCode;
        set { if (SetProperty(ref _useOldCode, value)) { RaiseUpgradeModes(); RaiseProBlock(); } } }
    /// <summary>
    /// ShowEmailPin and ShowOldCode are exact opposites, so one of the two activation blocks is
    /// always visible.
    /// </summary>
    public bool ShowEmailPin => SubscriptionTab.BlockFor(EmailPinOn, UseOldCode) == SubscriptionTab.ActivationBlock.EmailPin;
    public bool ShowOldCode => !ShowEmailPin;
    public bool ShowLostPin => SubscriptionTab.ShowLostPin(EmailPinOn, UseOldCode);
    /// <summary>
    /// The back link appears only when email/PIN mode is on and the old-code path was chosen.
    /// </summary>
    public bool ShowBackToEmailPin => EmailPinOn && UseOldCode;
    void RaiseUpgradeModes() {
        RaisePropertyChanged(nameof(ShowEmailPin)); RaisePropertyChanged(nameof(ShowOldCode));
        RaisePropertyChanged(nameof(ShowBackToEmailPin));
        RaisePropertyChanged(nameof(ShowLostPin));
    }
    public string AddPcLine => Loc.T(SubscriptionTab.AddPcKey(EmailPinOn));
    public ICommand LostPinCommand { get; set; }
    public ICommand MyAccountCommand { get; set; }
    /// <summary>
    /// Flips UseOldCode, whose setter refreshes the upgrade blocks and the Pro code block.
    /// </summary>
    public ICommand OldCodeCommand => new DelegateCommand(() => UseOldCode = !UseOldCode);
    public ICommand ActivateEmailCommand { get; set; }
    string _emailPinError;
    public string EmailPinError { get => _emailPinError;
        set { if (SetProperty(ref _emailPinError, value)) RaisePropertyChanged(nameof(HasEmailPinError)); } }
    public bool HasEmailPinError => !string.IsNullOrEmpty(EmailPinError);
    bool _activating;
    public bool Activating { get => _activating;
        set { if (SetProperty(ref _activating, value)) RaisePropertyChanged(nameof(NotActivating)); } }
    public bool NotActivating => !Activating;
    bool _waitingForPayment;
    public bool WaitingForPayment { get => _waitingForPayment;
        set => SetProperty(ref _waitingForPayment, value); }

    public string Version { get; set; } = "5.4.0.1";
    public string VersionLine => Loc.F("Options.Update.Version", Version);
    public string UpdateStatus { get; set; }
    ProgramState _programState;
    public ProgramState ProgramState { get => _programState;
        // Every update-card input funnels into RaiseUpdateCards on change, so any one of them
        // refreshes both the program card and the database card.
        set { if (SetProperty(ref _programState, value)) RaiseUpdateCards(); } }
    string _offeredVersion;
    public string OfferedVersion { get => _offeredVersion;
        set { if (SetProperty(ref _offeredVersion, value)) RaiseUpdateCards(); } }
    DatabaseState _dbState;
    public DatabaseState DbState { get => _dbState;
        set { if (SetProperty(ref _dbState, value)) RaiseUpdateCards(); } }
    int _dbDaysOld;
    public int DbDaysOld { get => _dbDaysOld;
        set { if (SetProperty(ref _dbDaysOld, value)) RaiseUpdateCards(); } }
    string _dbUpdated;
    public string DbUpdated { get => _dbUpdated;
        set { if (SetProperty(ref _dbUpdated, value)) RaiseUpdateCards(); } }
    long? _dbThreats;
    public long? DbThreats { get => _dbThreats;
        set { if (SetProperty(ref _dbThreats, value)) RaiseUpdateCards(); } }
    string _lastChecked;
    public string LastChecked { get => _lastChecked;
        set { if (SetProperty(ref _lastChecked, value)) RaiseUpdateCards(); } }
    bool _checking;
    public bool Checking { get => _checking;
        set { if (SetProperty(ref _checking, value)) RaiseUpdateCards(); } }

    /// <summary>
    /// Raises every property of both update cards at once rather than tracking which inputs each
    /// reads; a new card property has to be added to this list.
    /// </summary>
    void RaiseUpdateCards() {
        foreach (var p in new[] { nameof(ProgramLine), nameof(ProgramOk), nameof(ProgramWarn),
            nameof(ProgramReady), nameof(ProgramChecking), nameof(DbLine), nameof(DbOk), nameof(DbWarn),
            nameof(DbNeedsUpdate), nameof(DbChecking), nameof(DbCountLine), nameof(ShowDbCount),
            nameof(LastCheckedLine), nameof(CheckLabel), nameof(NotChecking) })
            RaisePropertyChanged(p);
    }

    /// <summary>
    /// Unknown and any unlisted state fall to the default branch and show the checking text. The
    /// text does not look at Checking, so during a check it keeps the last state's sentence while
    /// the flags below switch to checking.
    /// </summary>
    public string ProgramLine => ProgramState switch {
        ProgramState.UpToDate => Loc.F("Options.Update.UpToDate", Version),
        ProgramState.Available => Loc.F("Options.Update.Available", OfferedVersion),
        ProgramState.CheckFailed => Loc.T("Options.Update.CheckFailed"),
        _ => Loc.T("Options.Update.Checking") };
    /// <summary>
    /// The three result flags are false while Checking is true, so at most one holds at a time;
    /// with Checking false and state UpToDate, only ProgramOk is true.
    /// </summary>
    public bool ProgramOk => !Checking && ProgramState == ProgramState.UpToDate;
    public bool ProgramWarn => !Checking && ProgramState == ProgramState.CheckFailed;
    public bool ProgramReady => !Checking && ProgramState == ProgramState.Available;
    public bool ProgramChecking => Checking || ProgramState == ProgramState.Unknown;

    /// <summary>
    /// Current uses the DbUpdated text, Old uses the DbDaysOld count, and unlisted states fall back
    /// to the checking text.
    /// </summary>
    public string DbLine => DbState switch {
        DatabaseState.Current => Loc.F("Options.Update.DbCurrent", DbUpdated),
        DatabaseState.Old => Loc.F("Options.Update.DbOld", DbDaysOld),
        DatabaseState.CheckFailed => Loc.T("Options.Update.DbFailed"),
        _ => Loc.T("Options.Update.Checking") };
    public bool DbOk => !Checking && DbState == DatabaseState.Current;
    /// <summary>
    /// Both Old and CheckFailed count as a warning; DbNeedsUpdate is the same flag under a second
    /// name.
    /// </summary>
    public bool DbWarn => !Checking && (DbState == DatabaseState.Old || DbState == DatabaseState.CheckFailed);
    public bool DbNeedsUpdate => DbWarn;
    public bool DbChecking => Checking || DbState == DatabaseState.Unknown;
    public bool ShowDbCount => DbOk && UpdateCards.ShowThreatCount(DbThreats);
    /// <summary>
    /// The count appears only for a current database, and the line is null otherwise. The
    /// DbThreats!.Value read happens only after ShowDbCount is true, so it relies on
    /// UpdateCards.ShowThreatCount rejecting a null count.
    /// </summary>
    public string DbCountLine => ShowDbCount
        ? Loc.F("Options.Update.DbCount", Loc.N(DbThreats!.Value)) : null;

    /// <summary>
    /// While checking, this shows the checking text. With no LastChecked it returns a single space
    /// instead of an empty string; otherwise it returns the formatted last-checked sentence.
    /// </summary>
    public string LastCheckedLine => Checking ? Loc.T("Options.Update.Checking")
        : (string.IsNullOrEmpty(LastChecked) ? " " : Loc.F("Options.Update.LastChecked", LastChecked));
    public string CheckLabel => Loc.T("Options.Update.Check");
    public bool NotChecking => !Checking;
    public ICommand ProgramUpdateNowCommand { get; set; }
    public ICommand WhatsNewCommand { get; set; }
    public ICommand DbUpdateNowCommand { get; set; }
    public ICommand CheckUpdatesCommand { get; set; }
    public ICommand OpenSchedulerCommand { get; set; }
    public string LastScanLine { get; set; }
    public double WeekOpacity => IsPro ? 1 : 0.45;            // dimmed for free users
    /// <summary>
    /// Only the auto schedule mode has a next-scan line; every other mode gives null.
    /// </summary>
    public string NextScanLine => SchedMode == "auto"
        ? Loc.T("Options.Scheduler.NextScan") : null;
    string _schedMode = "auto";
    public string SchedMode { get => _schedMode;
        set { if (SetProperty(ref _schedMode, value)) RaisePropertyChanged(nameof(NextScanLine)); } }
    public bool SchedScan { get; set; }
    public int SchedBrowserIndex { get; set; }
    public bool SchedUsesManual { get; set; }
    public int SchedActionIndex { get; set; }
    public bool SchedOnlyIdle { get; set; }
    public bool SchedUpdate { get; set; } = true;
    public DateTime SchedStart { get; set; }
    /// <summary>
    /// The choice lists start empty and are filled from outside; SchedStart, SchedTime and
    /// SchedEvery hold the selected values of matching types.
    /// </summary>
    public List<Services.Settings.ScheduleChoices.Choice<DateTime>> SchedStartChoices { get; set; } = new List<Services.Settings.ScheduleChoices.Choice<DateTime>>();
    public int SchedTime { get; set; }
    public List<Services.Settings.ScheduleChoices.Choice<int>> SchedTimeChoices { get; set; } = new List<Services.Settings.ScheduleChoices.Choice<int>>();
    public int SchedEvery { get; set; }
    public List<Services.Settings.ScheduleChoices.Choice<int>> SchedEveryChoices { get; set; } = new List<Services.Settings.ScheduleChoices.Choice<int>>();
    public ICommand GetProCommand { get; set; }
    public bool SchedRunMissed { get; set; } = true;
    public bool SchedUninstaller { get; set; }
    public bool SchedDriveShredder { get; set; }

    int _deletion;
    public int DeletionIndex { get => _deletion;
        // The callback runs only on a real change and receives the new index, so assigning the
        // same index twice calls it once.
        set { if (SetProperty(ref _deletion, value)) DeletionChanged?.Invoke(value); } }
    public Action<int> DeletionChanged { get; set; }

    int _appearance;
    public int AppearanceIndex { get => _appearance;
        // Same pattern as DeletionIndex: the callback sees only changed indexes.
        set { if (SetProperty(ref _appearance, value)) AppearanceChanged?.Invoke(value); } }
    public Action<int> AppearanceChanged { get; set; }

    /// <summary>
    /// Invoked only from SelectedLanguage's setter, never for the automatic first pick.
    /// </summary>
    public Action<LanguageChoice> LanguageChanged { get; set; }

    public List<SettingCheck> Settings { get; set; } = new List<SettingCheck>();
    /// <summary>
    /// Each card list is a fresh filter of Settings on every read, matched by exact lowercase Card
    /// value; entries with any other Card, null included, appear in no card.
    /// </summary>
    public List<SettingCheck> SettingsGeneral => Settings.Where(s => s.Card == "general").ToList();
    public List<SettingCheck> SettingsWindows => Settings.Where(s => s.Card == "windows").ToList();
    public List<SettingCheck> SettingsNotifications => Settings.Where(s => s.Card == "notifications").ToList();
    public List<SettingCheck> SettingsPrivacy => Settings.Where(s => s.Card == "privacy").ToList();
    /// <summary>
    /// Settings is a plain list, so adding or changing entries sends no notice; calling this
    /// afterwards makes the four card lists reread.
    /// </summary>
    public void RaiseSettingCards() {
        foreach (var p in new[] { nameof(SettingsGeneral), nameof(SettingsWindows), nameof(SettingsNotifications), nameof(SettingsPrivacy) })
            RaisePropertyChanged(p);
    }
    string _saved;
    public string SettingsSaved { get => _saved;
        set => SetProperty(ref _saved, value); }
    public List<RescueEntry> Rescue { get; set; } = new List<RescueEntry>();
    public List<IgnoreEntry> Ignored { get; set; } = new List<IgnoreEntry>();
    public List<HistoryEntry> History { get; set; } = new List<HistoryEntry>();
    public ICommand NotSpywareCommand { get; set; }
    public ICommand SeeRemovedCommand { get; set; }
    public ICommand DownloadCommand { get; set; }
    public ICommand ManageSubscriptionCommand { get; set; }
    public string LastScan { get => _lastScan;
        set => SetProperty(ref _lastScan, value); }
    public string TotalScans { get => _totalScans;
        set => SetProperty(ref _totalScans, value); }

    bool _historyLoading;
    string _lastScan, _totalScans;
    string _range = "month", _query = "", _filter = "all";
    public bool HistoryLoading { get => _historyLoading;
        set => SetProperty(ref _historyLoading, value); }
    public string HistoryRange { get => _range;
        // Totals rows and tiles both read _range, so both are refreshed. Only the value "all"
        // selects all-time figures; any other value uses the month figures.
        set { if (SetProperty(ref _range, value)) { RaisePropertyChanged(nameof(TotalRows)); RaiseTiles(); } } }

    List<HistoryTotalRow> _totals = new List<HistoryTotalRow>();
    List<HistoryEvent> _events = new List<HistoryEvent>();
    List<HistoryCount> _counts = new List<HistoryCount>();
    List<TimelineRow> _timeline = new List<TimelineRow>();
    DateTime _now = DateTime.Now;
    /// <summary>
    /// Recomputed from the stored counts on every read, so each tile getter calls
    /// HistoryBuilder.Tiles again; index 0 feeds TileScans, 1 TileJunk, 2 TileBlocked and 3
    /// TileAllowed.
    /// </summary>
    long[] TileValues => HistoryBuilder.Tiles(_counts, _now, _range == "all");
    public string TileScans => Loc.N(TileValues[0]);
    /// <summary>
    /// A junk value of zero or less shows as zero in the MB unit text instead of going through
    /// HistoryBuilder.Bytes.
    /// </summary>
    public string TileJunk => TileValues[1] > 0 ? HistoryBuilder.Bytes(TileValues[1])
        : Loc.F("Common.Units.MB", Loc.N(0));
    public string TileBlocked => Loc.N(TileValues[2]);
    public string TileAllowed => Loc.N(TileValues[3]);
    public bool ShowCleanWithPro { get; set; }
    public ICommand CleanWithProCommand { get; set; }

    void RaiseTiles() {
        foreach (var p in new[] { nameof(TileScans), nameof(TileJunk), nameof(TileBlocked), nameof(TileAllowed) })
            RaisePropertyChanged(p);
    }
    public string HistoryQuery { get => _query;
        // Query and filter changes rebuild only the timeline, because totals and tiles do not
        // depend on them.
        set { if (SetProperty(ref _query, value)) RebuildTimeline(); } }
    public string HistoryFilter { get => _filter;
        set { if (SetProperty(ref _filter, value)) RebuildTimeline(); } }
    /// <summary>
    /// Each total becomes a display entry. Byte-valued rows go through HistoryBuilder.Bytes, or
    /// show zero MB when the value is not positive; other rows are plain formatted numbers.
    /// </summary>
    public List<HistoryEntry> TotalRows => _totals.Select(t => {
        var v = _range == "all" ? t.AllTime : t.Month;
        return new HistoryEntry { Category = t.Label,
            Cleaned = t.IsBytes ? (v > 0 ? HistoryBuilder.Bytes(v) : Loc.F("Common.Units.MB", Loc.N(0)))
                : Loc.N(v) };
    }).ToList();
    public bool HasTotals => _totals.Count > 0;
    /// <summary>
    /// The empty-state flags stay false while HistoryLoading is true, so no empty view shows before
    /// data arrives; HistoryLoading's setter does not notify them, so SetHistory raises them
    /// itself.
    /// </summary>
    public bool TotalsEmpty => !HistoryLoading && _totals.Count == 0;
    public List<TimelineRow> Timeline { get => _timeline;
        private set { SetProperty(ref _timeline, value); RaisePropertyChanged(nameof(TimelineEmpty)); } }
    public bool TimelineEmpty => !HistoryLoading && _timeline.Count == 0;

    /// <summary>
    /// Accepts a null HistoryData, or null counts or events. Counts fall back to an empty list,
    /// while Totals and Timeline receive the null as is. Loading is cleared before the notices, so
    /// the empty flags are judged against the new data. The timeline is rebuilt last so it uses the
    /// new events and the new reference time.
    /// </summary>
    public void SetHistory(HistoryData d, DateTime nowLocal) {
        _totals = HistoryBuilder.Totals(d?.Counts, nowLocal);
        // ToList copies the counts into a new list, so later range changes keep working from this
        // snapshot.
        _counts = d?.Counts?.ToList() ?? new List<HistoryCount>();
        _events = HistoryBuilder.Timeline(d?.Events);
        _now = nowLocal;
        HistoryLoading = false;
        RaisePropertyChanged(nameof(TotalRows)); RaisePropertyChanged(nameof(HasTotals));
        RaisePropertyChanged(nameof(TotalsEmpty)); RaiseTiles();
        RebuildTimeline();
    }
    /// <summary>
    /// Filters the stored events by query and filter, keeps at most the first 400 in the order
    /// Filter returns, and converts each one with _now as the reference time; assigning through
    /// Timeline also raises TimelineEmpty.
    /// </summary>
    void RebuildTimeline() => Timeline = HistoryBuilder.Filter(_events, _query, _filter)
        .Take(400)
        .Select(e => TimelineRow.From(e, _now)).ToList();
    // Expand only rows with details.
    public ICommand ToggleRowCommand => new DelegateCommand<TimelineRow>(r => {
        // A null command parameter is ignored as well.
        if (r != null && r.HasDetails) r.IsExpanded = !r.IsExpanded; });
    public List<WeekTile> WeekTiles { get; set; } = new List<WeekTile>();
    public ICommand ActivateCommand { get; set; }
    public ICommand LostCodeCommand { get; set; }
    public ICommand BuyCommand { get; set; }
    public ICommand SaveCommand { get; set; }
    public ICommand UndoCommand { get; set; }
    public ICommand AddIgnoreCommand { get; set; }
    public ICommand DropIgnoreCommand { get; set; }
    public ICommand RestoreIgnoreCommand { get; set; }
    public ICommand RemoveIgnoreCommand { get; set; }
    public ICommand CopyCodeCommand { get; set; }
    public ICommand RemoveComputerCommand { get; set; }
    public ICommand RemoveThisPcCommand { get; set; }

    // Sample data for previews.
    public static OptionsViewModel CreateSample(bool pro) {
        // Object initializer assignments run in written order through the normal setters, so seat
        // and line notices behave as at runtime. With 3 seats and 2 used, CoversLine uses the seat
        // texts rather than ComputersLine.
        var vm = new OptionsViewModel { IsPro = pro, LastScan = new DateTime(2026, 3, 12).ToString("D", Loc.Culture),
            TotalScans = "2",
            ActivationCode = "99791235444482836251",                            // masked until Show is pressed
            RenewsOn = LocDates.Long(new DateTime(2029, 3, 10)),
            ComputersLine = "Activated on 2 of 3 computers",
            SeatsTotal = 3, SeatsUsed = 2, EmailPinOn = true };
        // Sign-in preview.
        if (pro) { vm.AccountEmail = "carl@example.com"; vm.AccountPin = "4821"; }
        // The tab is first set to subscription; an environment variable, when present and
        // non-empty, then overrides it, and both assignments go through Tab's mapping.
        vm.Tab = "subscription";
        var env = Environment.GetEnvironmentVariable("DRALEREL_SAMPLE_TAB");
        if (!string.IsNullOrEmpty(env)) vm.Tab = env;
        // These sample settings get no Card value, so they sit in Settings but in none of the card
        // lists.
        foreach (var t in new[] { "Auto-install critical updates", "Notify me when updates are available",
            "Add \"Shred\" to right-click menu", "Add \"Uninstall\" to right-click menu",
            "Send anonymous bug reports", "Notify me when programs are uninstalled",
            "Show notification when scan completes" }) vm.Settings.Add(new SettingCheck { Text = t });
        vm.Rescue.Add(new RescueEntry { When = "Today 2:14 PM", What = "Scan & clean: 17,569 items, 307 registry fixes" });
        vm.Rescue.Add(new RescueEntry { When = "Today 2:20 PM", What = "Driver update: Realtek network adapter" });
        vm.Rescue.Add(new RescueEntry { When = "Yesterday", What = "Uninstalled Adobe Creative Cloud (Deep Clean)" });
        vm.Rescue.Add(new RescueEntry { When = "Nov 12", What = "System optimizations: 6 settings changed" });
        vm.Rescue.Add(new RescueEntry { When = "Nov 10", What = "Startup: disabled iTunes Helper, Cortana" });
        vm.Ignored.Add(new IgnoreEntry { Type = "Program", Item = "Adobe Acrobat Reader", Rule = "Never update" });
        vm.Ignored.Add(new IgnoreEntry { Type = "Program", Item = "Java Runtime", Rule = "Skip version 8u401 only" });
        vm.Ignored.Add(new IgnoreEntry { Type = "Cookie", Item = "google.com", Rule = "Always keep" });
        // Each string splits at the bar into category and count, so "Registry issues|307" becomes
        // category Registry issues with Cleaned 307.
        foreach (var name in new[] { "Junk Files|1,736", "Tracking Cookies|7,685", "Registry issues|307",
                "Registry fragments|482", "Software updates|24", "Optimizations|6,546", "Spyware removed|0" })
            vm.History.Add(new HistoryEntry { Category = name.Split('|')[0], Cleaned = name.Split('|')[1] });
        vm.WeekTiles = SampleWeek(new DateTime(2026, 11, 25));
        vm.LastScanLine = Loc.F("Options.Scheduler.LastScan", "Wednesday at 1:12 PM",
            Loc.T("Options.Scheduler.LastScan.Clean"));
        // Only the Pro sample gets a computer list; the free sample keeps the empty list, so
        // ShowComputerList stays false.
        if (pro) vm.ComputerList = new List<ComputerRow> {
            new ComputerRow { Name = "CARL-DESKTOP", Detail = ComputerRow.DetailFor(true, new DateTime(2026, 3, 10), null), IsThisPc = true, ShowRemoveThis = true },
            new ComputerRow { Name = "KITCHEN-LAPTOP", Detail = ComputerRow.DetailFor(false, new DateTime(2026, 4, 2), new DateTime(2026, 11, 15)) } };
        return vm;
    }
    // From Monday; the scan falls on Wednesday at 1:12 PM
    public static List<WeekTile> SampleWeek(DateTime today) {
        // Steps back to the Monday of today's week. With today a Wednesday (DayOfWeek 3) the
        // offset is -(3+6) % 7 = -2, and on a Sunday (0) it is -6, because C# gives % the sign of
        // its left operand.
        var monday = today.Date.AddDays(-((int)today.DayOfWeek + 6) % 7);
        var tiles = new List<WeekTile>();
        for (int d = 0; d < 7; d++) {
            var day = monday.AddDays(d);
            var t = new WeekTile { Day = day.ToString("ddd", Loc.Culture), Date = day.Day.ToString(Loc.Culture),
                IsToday = day == today.Date };
            // Days up to and including today get an updated event; later days get none.
            if (day <= today.Date) t.Events.Add(new WeekEvent { Kind = "updated", Text = Loc.T("Options.Scheduler.Week.Updated") });
            // These events sit at fixed positions whatever today is: Tuesday (d 1) skipped, and
            // Wednesday (d 2) paused and then scanned at 13:12.
            if (d == 1) t.Events.Add(new WeekEvent { Kind = "skipped", Text = Loc.T("Options.Scheduler.Week.Skipped") });
            if (d == 2) t.Events.Add(new WeekEvent { Kind = "paused", Text = Loc.T("Options.Scheduler.Week.Paused") });
            if (d == 2) t.Events.Add(new WeekEvent { Kind = "scanned", Text = Loc.T("Options.Scheduler.Week.Scanned"),
                Time = Loc.Time(day.AddHours(13).AddMinutes(12)) });
            // Saturday (d 5) is marked as the next scan only when it still lies after today.
            if (day > today.Date && d == 5) { t.IsNext = true; t.Events.Add(new WeekEvent { Kind = "next", Text = Loc.T("Options.Scheduler.Week.Next") }); }
            tiles.Add(t);
        }
        return tiles;
    }
    public List<LanguageChoice> LanguageChoices { get; } = LanguageChoice.All();
    LanguageChoice _language;
    public LanguageChoice SelectedLanguage {
        // The first read picks the choice whose Code matches Loc.OverrideCode, else the first
        // choice; an empty LanguageChoices list would make the index 0 read throw.
        get => _language ?? (_language = LanguageChoices.FirstOrDefault(c => c.Code == Loc.OverrideCode)
            ?? LanguageChoices[0]);
        set { var previous = _language;
            // LanguageChanged fires only when the value changes and a language was already picked,
            // so an assignment made before any read stores the choice silently.
            if (SetProperty(ref _language, value) && previous != null) LanguageChanged?.Invoke(value); } }

    public string LanguageNote => Loc.FontNote;
}

}
