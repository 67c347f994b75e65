/*
 * The controller's own state and small helpers: the shell and dispatcher it runs on, the fields
 * every screen and scan step shares, the screen and category keys the switch in Build and the
 * scan code use, service lookup through the container (Get), the admin-rights checks with their
 * restart offer, the home status strip (RefreshStatus) and the background starts the constructor
 * kicks off.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Practices.ServiceLocation;
using Services;
using Services.BackgroundApps;
using Services.Localization;
using Services.Modes;
using Services.Reporsitories;
using Services.Usage;
using Services.Utils;
using FennoLin.ViewModels.NewUi.Screens;

namespace FennoLin.ViewModels.NewUi.Live
{
    public partial class NewUiController
    {
        #region Keys

        /// <summary>Screen keys that the switch in Build names through a constant.</summary>
        public const string SoftwareUpdatesKey = "softwareupdates";
        public const string NetMonKey = "netmon";
        public const string SecretsKey = "secrets";
        public const string GameReportKey = "gamereport";

        /// <summary>Category keys, as in Cats.</summary>
        public const string ExtraCopiesKey = "extracopies";
        public const string UnusedStartupKey = "unusedstartup";
        public const string WinCleanupKey = "wincleanup";
        public const string MoreCleanKey = "moreclean";
        const string Junk = "junk";
        const string Spyware = "spyware";
        /// <summary>The manual-scan item that stands for every cookie at once.</summary>
        const string AllCookiesKey = "cookies:all";

        /// <summary>The screen key of one mode's page is this prefix plus the mode's id.</summary>
        const string ModeKeyPrefix = "mode:";
        /// <summary>Registry value names of the manual scan's section ticks.</summary>
        const string SectionKeyPrefix = "NewUiManualSection_";
        /// <summary>Registry value names this controller keeps.</summary>
        const string PRO_ENDED_STATE = "NewUiProEndedState";
        const string SEATS_NOTICE_SHOWN_FOR = "NewUiSeatsNoticeShownFor";
        /// <summary>The id of the notice that tells of items put back by the Rescue Center.</summary>
        const string RestoreNoticeId = "restore-notice";

        /// <summary>The purchase page the Options screen opens.</summary>
        static string OptionsGetProUrl => Services.Definitions.Constants.BuyNowUrlFree;
        /// <summary>The page that tells what the latest version brought.</summary>
        static string WhatsNewUrl => Services.Definitions.Constants.UPGRADE_URL;

        #endregion

        #region Shell, dispatcher and navigation state

        /// <summary>The old UI's shell; null under tests, where _testPro holds the licence state.</summary>
        ShellViewModel _shell;
        bool _testPro;
        /// <summary>The dispatcher of the window thread; null without an application, when Run works inline.</summary>
        Dispatcher _ui;
        ScreenHolder _current;
        /// <summary>Counts every navigation, so late background results can tell they are stale.</summary>
        int _navGen;
        string _rebuildKey;
        int _rebuildCount;
        DateTime _rebuildWindow;
        object _overlay;
        bool _activatedHooked;
        bool _uiReleased;
        string _lastReleaseSkip;
        SafeModeBannerViewModel _safeBanner;
        LicenseNoticeViewModel _licenseNotice;

        #endregion

        #region Scan and clean state

        Ticket _scanTicket;
        ScanningViewModel _scanVm;
        ResultsViewModel _results;
        HashSet<string> _manualSel;
        CleanTally _tally;
        DispatcherTimer _tick;
        Stopwatch _at99;
        Task _extrasTask;
        object _run;
        object _timingCat;
        bool _silent;
        Action _silentDone;
        bool _engineStarted;
        bool _engineCompleted;
        bool _unwindingCancelledScan;
        bool _resultsShown;
        bool _cleaning;
        bool _cleanLogged;
        string _cleanActive;
        bool _noteCounted;
        bool _needsRestart;
        bool _retrying;
        bool _driversStillChecking;
        bool _startupStillLearning;
        int _subCookies;
        bool _subNotChecked;
        bool _syncingOptRow;
        bool _syncingSoftwareRow;
        string _waitingForBrowser;
        FileSpywareDefinitionRepository _defs;
        SoftwareUpdatesViewModel _swupd;
        SoftwareUpdateScanResult _swupdFor;

        #endregion

        #region Screen caches

        List<string> _autostart;
        HashSet<string> _bgAutostart;
        DateTime _bgDetailAt;
        bool _bgDetailLoading;
        object _bgOrder;
        LastUsedSources _bgSources;
        BackgroundAppsService _bgSvc;
        int _programCount;
        int _bloatCount;
        int? _myPcAlerts;
        MyPcViewModel _myPcLast;
        string _myPcLastLang;
        bool _myPcWarming;
        string[] _secureStatus;
        string _secureStatusLang;
        Tuple<Mode, string> _modeResult;
        string _gameShown;
        List<string> _shredFiles;
        string _uninstallerSearch;
        int _uninstallerSort;
        object _uninstallLast;
        ProcessMonitorService _pm;
        bool _pmKeepOrder;
        List<string> _pmOrder;
        bool _srKeepOrder;
        List<string> _srOrder;
        RepairViewModel _repairLive;
        bool _repairRunning;

        #endregion

        #region Licence, payment and subscription state

        string _checkoutToken;
        string _clipboardCode;
        string _lastCodeTried;
        string _paidTried;
        bool _licenseBusy;
        bool _licenseRefreshPending;
        DispatcherTimer _licenseTimer;
        DispatcherTimer _paidPickupTimer;
        DispatcherTimer _payTimer;
        DateTime _payUntilUtc;
        bool _payBusy;
        OptionsViewModel _payVm;
        OptionsViewModel _pasteVm;
        bool _proNowPending;
        bool _proEndedWaiting;
        bool _seatsFull;
        DateTime? _lastUpdateCheck;
        ComputersAnswer _computersCache;
        DateTime _computersCheckAt;
        DateTime _computersLineAt;
        string _computersLineCache;
        string _computersLineCode;
        /// <summary>Where the subscription's computer list is read from.</summary>
        ServerComputerList _computers => ComputersSource;

        #endregion

        /// <summary>What the manual screen built last reports to (AddCustom's refusal).</summary>
        Action<string> ManualNotice { get; set; }

        /// <summary>A log line without an exception: to the trace output only.</summary>
        static void Log(string what) => Log(what, null);

        /// <summary>A service the container registered, or null when there is none (as under tests).</summary>
        static T Get<T>() where T : class
        {
            try { return ServiceLocator.Current.GetInstance<T>(); }
            catch (Exception) { return null; }
        }

        /// <summary>The main window, which owns the dialogs this controller opens.</summary>
        Window Window() => Application.Current?.MainWindow;

        /// <summary>Queues work onto the window thread, or runs it at once without one.</summary>
        void Dispatch(Action a) => Run(a);

        void RunOnUiThread(Action a) => Run(a);

        static bool IsAdminNow() => UacUtils.IsProcessElevated;
    }
}
