/*
 * Holds the state behind the home screen and turns it into the text, colours and commands the view
 * binds to. Edition, issue list and status feed one three-way status result, and each setter
 * re-raises every derived property that reads its value. Commands start as no-ops and are replaced
 * by the owner, so bindings never see null.
 */
using System.Windows.Input;
using System.Windows.Media;
using Prism.Commands;
using Prism.Mvvm;
using FennoLin.Views.NewUi;
using Services.Localization;

namespace FennoLin.ViewModels.NewUi
{
    /// <summary>
    /// Home screen view-model: edition, PC status, last scan, scan mode, summary and licence banner.
    /// </summary>
    public class HomeScreenViewModel : BindableBase
    {
        public HomeScreenViewModel()
        {
            // Translated copy re-resolves on a language switch.
            Services.Localization.Loc.LanguageChanged += () =>
            {
                this.RaisePropertyChanged(nameof(EditionText));
                this.RaisePropertyChanged(nameof(LastScanText));
                RaiseStatus();
            };
        }

        private bool _isPro;
        /// <summary>
        /// Besides IsFree and EditionText, a change here refreshes the summary visibility and the
        /// whole status group, because all of them read _isPro.
        /// </summary>
        public bool IsPro { get => _isPro; set { if (SetProperty(ref _isPro, value)) { RaisePropertyChanged(nameof(IsFree)); RaisePropertyChanged(nameof(EditionText)); RaisePropertyChanged(nameof(ShowProSummary)); RaiseStatus(); } } }
        public bool IsFree => !_isPro;
        public string EditionText => " " + (_isPro ? "Pro" : Loc.T("Home.Frame.EditionFree"));

        public enum PcStatus { Unprotected, PartiallyProtected, Protected }

        public class StatusIssue
        {
            public string Text { get; set; }
            public string Button { get; set; }
            public ICommand FixCommand { get; set; }
        }

        /// <summary>
        /// Defaults to Protected. Only the Unprotected value affects the result, because
        /// ProProtected checks for that value alone.
        /// </summary>
        private PcStatus _status = PcStatus.Protected;
        public PcStatus Status { get => _status; set { if (SetProperty(ref _status, value)) RaiseStatus(); } }

        private System.Collections.Generic.List<StatusIssue> _issues = new System.Collections.Generic.List<StatusIssue>();
        public System.Collections.Generic.List<StatusIssue> Issues
        {
            get => _issues;
            set
            {
                // A null assignment is stored as an empty list. RaiseStatus and the summary notice
                // run even when SetProperty saw the same reference, so reassigning a list after
                // changing its contents still refreshes the status. Assigning an empty list also
                // closes the issues panel.
                SetProperty(ref _issues, value ?? new System.Collections.Generic.List<StatusIssue>());
                if (_issues.Count == 0) IsStatusOpen = false;
                RaiseStatus();
                RaisePropertyChanged(nameof(ShowProSummary));
            }
        }

        /// <summary>
        /// The green state needs all three conditions: Pro, no issues, and a status other than
        /// Unprotected.
        /// </summary>
        private bool ProProtected => _isPro && _issues.Count == 0 && _status != PcStatus.Unprotected;
        /// <summary>
        /// Three outcomes. Free always reads Unprotected, whatever Status holds. Pro with no issues
        /// reads Protected. Pro with issues, or with Status set to Unprotected, reads
        /// NeedsAttention. Example: Pro with one issue and Status Protected gives NeedsAttention.
        /// </summary>
        public string StatusText => Loc.F("Home.Status.Label", Loc.T(!_isPro ? "Home.Status.Unprotected" : ProProtected ? "Home.Status.Protected" : "Home.Status.NeedsAttention"));

        static Brush Orange => Frozen("#F59E0B");
        static Brush OrangeLight => Frozen("#FFFBEB");
        static Brush Green => Frozen("#10B981");
        static Brush GreenLight => Frozen("#ECFDF5");
        static Brush Red => Frozen("#EF4444");
        static Brush RedLight => Frozen("#FEF2F2");
        /// <summary>
        /// Every read of the colour properties above goes through Palette.Brush with its hex
        /// string.
        /// </summary>
        static Brush Frozen(string hex) => Palette.Brush(hex);

        // Only a protected Pro edition reads green; everything else reads orange.
        public Brush StatusColor => ProProtected ? Green : Orange;
        public Brush StatusBackground => ProProtected ? GreenLight : OrangeLight;
        public string StatusTooltip => Loc.T(!_isPro ? "Home.Status.TooltipFree" : ProProtected ? "Home.Status.TooltipProtected" : "Home.Status.TooltipNeedsAttention");

        private bool _statusOpen;
        public bool IsStatusOpen { get => _statusOpen; set => SetProperty(ref _statusOpen, value); }
        /// <summary>Status pill — Free runs the upgrade command; Pro expands the issues.</summary>
        public ICommand StatusCommand => new DelegateCommand(() =>
        {
            // Pro with no issues does nothing, and the command object is rebuilt on every read of
            // StatusCommand.
            if (!_isPro) { UpgradeCommand?.Execute(null); return; }
            if (_issues.Count > 0) IsStatusOpen = !IsStatusOpen;
        });

        private void RaiseStatus()
        {
            RaisePropertyChanged(nameof(StatusText));
            RaisePropertyChanged(nameof(StatusColor));
            RaisePropertyChanged(nameof(StatusBackground));
            RaisePropertyChanged(nameof(StatusTooltip));
        }

        private System.DateTime? _lastScan;
        /// <summary>Last scan time.</summary>
        public System.DateTime? LastScan { get => _lastScan; set { if (SetProperty(ref _lastScan, value)) RaisePropertyChanged(nameof(LastScanText)); } }
        /// <summary>"Last scan: …" text for the current time.</summary>
        public string LastScanText => FormatLastScan(_lastScan, System.DateTime.Now);
        /// <summary>
        /// Static and given the current time as an argument, so it can format against any clock.
        /// LastScanText passes DateTime.Now at read time, so the text only updates when LastScan or
        /// the language changes.
        /// </summary>
        public static string FormatLastScan(System.DateTime? last, System.DateTime now) =>
            Loc.F("Home.LastScan", Services.Utils.ScanRecord.Format(last, now));

        private bool _isAiMode = true;
        /// <summary>
        /// IsManualMode has no storage of its own: it is the inverse of IsAiMode, and its setter
        /// writes through IsAiMode, which raises both names.
        /// </summary>
        public bool IsAiMode { get => _isAiMode; set { if (SetProperty(ref _isAiMode, value)) RaisePropertyChanged(nameof(IsManualMode)); } }
        public bool IsManualMode { get => !_isAiMode; set => IsAiMode = !value; }

        /// <summary>Summary action command. No-op default keeps the control inert.</summary>
        public System.Windows.Input.ICommand ProSummaryCommand { get; set; } = new DelegateCommand(() => { });

        private string _proSummary;
        public string ProSummary
        {
            get => _proSummary;
            set { if (SetProperty(ref _proSummary, value)) RaisePropertyChanged(nameof(ShowProSummary)); }
        }

        /// <summary>
        /// Hidden on Free, when the summary text is null or empty, and while any issue is listed.
        /// The IsPro, Issues and ProSummary setters each raise it.
        /// </summary>
        public bool ShowProSummary => _isPro && !string.IsNullOrEmpty(_proSummary) && _issues.Count == 0;

        public class LicenseBannerInfo
        {
            public string Text { get; set; }
            public string ActionText { get; set; }
            public string NoticeId { get; set; }
            public bool Warning { get; set; }
            /// <summary>
            /// Warning selects the orange background and the other fixed hex colours below;
            /// non-warning banners use a second fixed set.
            /// </summary>
            public System.Windows.Media.Brush Background => Warning ? HomeScreenViewModel.OrangeLight : Palette.Brush("#EFF4FF");
            public System.Windows.Media.Brush BorderBrush => Warning ? HomeScreenViewModel.Frozen("#FCD34D") : Palette.Brush("#C7D7FE");
            public System.Windows.Media.Brush Foreground => Warning ? HomeScreenViewModel.Frozen("#92400E") : Palette.Brush("#1A1D23");
            /// <summary>
            /// An explicit NoticeId wins; without one, the id follows Warning.
            /// </summary>
            public string AutomationId => NoticeId ?? (Warning ? "ProPastDueBanner" : "ProEndedBanner");
            public ICommand ActionCommand { get; set; }
            public ICommand CloseCommand { get; set; }
        }

        private LicenseBannerInfo _licenseBanner;
        public LicenseBannerInfo LicenseBanner { get => _licenseBanner; set => SetProperty(ref _licenseBanner, value); }

        /// <summary>
        /// These no-op defaults keep the bound controls working until the owner assigns real
        /// commands.
        /// </summary>
        public ICommand ScanCommand { get; set; } = new DelegateCommand(() => { });
        public ICommand ManualCommand { get; set; } = new DelegateCommand(() => { });
        public ICommand NavigateCommand { get; set; } = new DelegateCommand<string>(_ => { });
        public ICommand UpgradeCommand { get; set; } = new DelegateCommand(() => { });
        public ICommand HelpCommand { get; set; } = new DelegateCommand(() => { });
        public ICommand MinimizeCommand { get; set; } = new DelegateCommand(() => { });
        public ICommand MaximizeCommand { get; set; } = new DelegateCommand(() => { });
        public ICommand CloseCommand { get; set; } = new DelegateCommand(() => { });
    }
}
