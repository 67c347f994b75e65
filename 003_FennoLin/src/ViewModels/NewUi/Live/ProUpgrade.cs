/*
 * Runs the Pro upgrade window and the Pro definitions download behind it, all as static state
 * shared by every caller. Begin and FinishInBackground go through Start, which bumps an attempt
 * number, arms a stall timer and hands Downloader three callbacks. Each callback is moved onto the
 * UI dispatcher and ignored once its attempt is no longer the current one. Finish then either
 * shows Done and drops the retry timer, or counts the failure, shows the failed step and schedules
 * a retry that calls FinishInBackground again. Open keeps one window, and its Closed handler stops
 * the fill and runs the after-close action once.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using Services.AppUpdate;
using Services.Interfaces;
using FennoLin.Views.NewUi;

namespace FennoLin.ViewModels.NewUi.Live {
  // Activating Pro and the definitions download can get out of step. The purchase lands first,
  // so the app is Pro with no definitions on it yet. A window shows while that second download
  // runs, and failed downloads are retried in the background.
  public static class ProUpgrade {
    // Where the upgrade writes its log lines. Handed in by the app; silent until then.
    public static System.Action<string> Log = (string m) => {};
    /// <summary>
    /// The open upgrade window, or null when none is showing; the window's Closed handler clears
    /// it.
    /// </summary>
    public static FennoLin.Views.NewUi.UpgradeWindow Window => _win;

    static FennoLin.Views.NewUi.UpgradeWindow _win;
    /// <summary>
    /// True from Start until Finish accepts a result; while it is set, Start only refreshes the
    /// window and FinishInBackground does nothing.
    /// </summary>
    static bool _downloading;
    /// <summary>
    /// Incremented on every real start; callbacks and timers capture the value and drop out once it
    /// no longer matches, so a late result from an older download can't finish a newer one.
    /// </summary>
    static int _attempt;
    /// <summary>
    /// Failures in a row, reset to zero on success; RetryDelay turns it into the wait before the
    /// next automatic attempt.
    /// </summary>
    static int _failures;
    /// <summary>
    /// The current download's last clamped progress, reset to 0 on each start, so a window opened
    /// mid-download starts at the right place.
    /// </summary>
    static double _percent;
    /// <summary>
    /// At most one pending automatic retry; StopRetry stops it and drops it.
    /// </summary>
    static DispatcherTimer _retry;
    static DispatcherTimer _fill;

    // When the download last moved, by UTC time.
    static DateTime _lastMove;
    // How long a download can sit still before the window admits a problem.
    public static TimeSpan StallAfter = TimeSpan.FromMinutes(2);

    // Downloads and applies the Pro definitions: through the signed channel where one is wired,
    // otherwise the full definitions file, falling back to the ordinary definitions update.
    // Replaceable, so tests never reach the network.
    public static Action<Action<double>, Action, Action<string>> Downloader =
      (progress, done, fail) => DownloadDefinitions(progress, done, fail);
    // True where a signed definitions key is wired; then only the definitions update runs.
    public static Func<bool> UseSignedOnly =
      () => Services.AppUpdate.DeltaDefinitionUpdater.HasKey;
    // If the install already has definitions after the update service ran. Read through a
    // delegate because that state lives in Services. A service that ran but produced nothing
    // means the download failed, and that must not close on "Done".
    public static Func<bool> DefinitionsReady = () => false;

    static void DownloadDefinitions(
      Action<double> progress, Action done, Action<string> fail) {
      if (UseSignedOnly()) {
        Log("[Upgrade] signed definitions channel");
        RunDefinitionsUpdate(progress, done, fail, "signed channel");
        return;
      }
      // Set to 1 by the first failure report; the atomic exchange makes any repeat return early
      // instead of starting a second fallback update.
      int finished = 0;
      Services.Utils.RestUtil.DownloadSpywareDatabase(
        (p, _) => progress(p),
        done,
        (why) => {
          if (Interlocked.Exchange(ref finished, 1) == 1) return;
          Log("[Upgrade] full definitions file failed (" + why + "): the definitions update instead");
          RunDefinitionsUpdate(progress, done, fail, why);
        });
    }

    /// <summary>
    /// Runs on a thread-pool thread and blocks there on UpdateDatabase, so the UI thread is not
    /// held. Exceptions are only logged. The outcome comes from DefinitionsReady afterwards: done
    /// only when definitions are really present, otherwise fail with the earlier reason extended.
    /// </summary>
    static void RunDefinitionsUpdate(
      Action<double> progress, Action done, Action<string> fail, string why) {
      Task.Run(() => {
        Services.Interfaces.IDatabaseUpdateService svc = null;
        // Kept in a variable so the very same delegate can be unsubscribed in finally.
        EventHandler<Services.AppUpdate.DatabaseUpdateProgressEventArgs> onProgress =
          (s, e) => progress(e.Progress);
        try {
          svc = Autofac.ResolutionExtensions.Resolve<IDatabaseUpdateService>(
            Microsoft.Practices.ServiceLocation.ServiceLocator.Current.GetInstance<Autofac.IContainer>());
          svc.DatabaseUpdateProgressUpdated += onProgress;
          svc.UpdateDatabase(false).Wait();
        } catch (Exception ex) {
          Log("[Upgrade] definitions update: " + ex.GetType().Name);
        } finally {
          // Detaches even after a failed update, so the service keeps no reference to these
          // callbacks.
          if (svc != null) svc.DatabaseUpdateProgressUpdated -= onProgress;
        }
        bool ready = false;
        // A readiness check that throws counts as not ready.
        try { ready = DefinitionsReady(); } catch (Exception) { }
        if (ready) done(); else fail(why + ", definitions update didn't create them");
      });
    }

    // Starts the window (and the download, when one is needed). The window opens straight away,
    // so the customer always sees the upgrade happen. If the download is already running, the
    // window takes over showing that progress.
    public static void Begin(bool needsDefinitions, Action afterClose = null) {
      // ShowDoneUnlessShown stays quiet for five minutes after this time.
      _beganUtc = DateTime.UtcNow;
      // Runs once this window closes.
      if (afterClose != null) _afterClose = afterClose;
      var w = Open();
      // A running download also takes this branch, so the bar picks up at the current percent and
      // Start only refreshes it.
      if (needsDefinitions || _downloading) {
        w.Show(UpgradeWindow.Stage.Downloading);
        w.SetProgress(_percent);
        Start("activation");
      } else {
        FillThenDone(w);
      }
    }

    // Shows "Done" when the definitions arrived before any window existed. A window that's
    // already open, or one begun in the last five minutes, stays where it is.
    public static void ShowDoneUnlessShown() {
      if (_win != null) return;
      // Example: a window begun at 10:00 and closed, with definitions landing at 10:03, shows
      // nothing; a call at 10:06 opens Done and resets the time, so another call within five
      // minutes stays quiet.
      if (DateTime.UtcNow - _beganUtc < TimeSpan.FromMinutes(5)) return;
      _beganUtc = DateTime.UtcNow;
      Open().Show(UpgradeWindow.Stage.Done);
    }

    // If the definitions are already here, stop retrying; otherwise start another download.
    public static void FinishInBackground(string why) {
      // A running download reports its own result, so a second one is never started here.
      if (_downloading) return;
      bool ready = false;
      try { ready = DefinitionsReady(); } catch (Exception) { }
      if (ready) StopRetry(); else Start(why);
    }

    static UpgradeWindow Open() {
      if (_win != null) {
        try { _win.Activate(); } catch (Exception) { }
        return _win;
      }
      // The window is owned by and centred on the main window only when that one is visible; a
      // minimised owner is restored first, because a window owned by a minimised one isn't shown.
      var owner = System.Windows.Application.Current?.MainWindow;
      var w = new UpgradeWindow(Palette.Dark);
      try {
        if (owner != null && owner.IsVisible && !ReferenceEquals(owner, w)) {
          if (owner.WindowState == System.Windows.WindowState.Minimized)
            owner.WindowState = System.Windows.WindowState.Normal;
          w.Owner = owner;
          w.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
        }
      } catch (Exception) { }
      // The retry only runs when it's clicked, so the customer is never stuck on the note.
      w.TryAgain = () => {
        w.Show(UpgradeWindow.Stage.Downloading);
        w.SetProgress(0);
        Start("try again");
      };
      w.Closed += (s, e) => {
        // Clears the shared reference only while it still points at this window, so a newer window
        // isn't forgotten.
        if (ReferenceEquals(_win, w)) _win = null;
        // Dismissing the window must not leave a timer filling a window nobody can see.
        if (_fill != null) { _fill.Stop(); _fill = null; }
        // Runs the action handed to Begin, once.
        var after = _afterClose;
        // Cleared before it runs, so an action that throws or opens another window can't run
        // twice.
        _afterClose = null;
        if (after != null) {
          try { after(); }
          catch (Exception ex) { Log("[Upgrade] after close: " + ex.Message); }
        }
      };
      // Stored before Show, so anything that showing triggers already finds this window.
      _win = w;
      try { w.Show(); w.Activate(); } catch (Exception ex) { Log("[Upgrade] window: " + ex.Message); }
      return w;
    }

    static void FillThenDone(UpgradeWindow w) {
      // Nothing to download: fill the bar quickly, then show "Done".
      w.Show(UpgradeWindow.Stage.Downloading);
      double p = 0;
      w.SetProgress(0);
      if (_fill != null) _fill.Stop();
      // Steps of 5 every 40 ms: 20 ticks, about 0.8 s, to reach 100.
      _fill = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(40) };
      _fill.Tick += (s, e) => {
        p += 5;
        w.SetProgress(p);
        if (p >= 100) { ((DispatcherTimer)s).Stop(); _fill = null;
          // Done goes only to the window the fill started on, and only while it is still the open
          // one.
          if (ReferenceEquals(_win, w)) w.Show(UpgradeWindow.Stage.Done); }
      };
      _fill.Start();
    }

    static void Start(string why) {
      if (_downloading) {
        // Already downloading: the window follows the running download.
        _lastMove = DateTime.UtcNow;
        _win?.SetProgress(_percent);
        return;
      }
      _downloading = true;
      _percent = 0;
      // Every callback below captures this number, so results from older attempts are dropped.
      int attempt = ++_attempt;
      Log("[Upgrade] downloading the Pro definitions (" + why + ")");
      _lastMove = DateTime.UtcNow;
      // Watches for a download that stops moving. Only where there is a dispatcher to run it on.
      DispatcherTimer stall = null;
      // Without an application dispatcher there is no stall timer, and ScheduleRetry makes no
      // retry either.
      if (Ui != null) {
        stall = new DispatcherTimer(DispatcherPriority.Background, Ui) { Interval = TimeSpan.FromSeconds(10) };
        stall.Tick += (s, e) => {
          // The timer ends only here: it stops itself on the first tick after a newer attempt
          // begins or this download ends.
          if (attempt != _attempt || !_downloading) { stall.Stop(); return; }
          // Example: with the two-minute default and a 10 s tick, the failed step shows 120 to 130
          // s after the last increase, and only over the downloading step, so Done is never
          // replaced.
          if (DateTime.UtcNow - _lastMove > StallAfter && _win != null
              && _win.Current == UpgradeWindow.Stage.Downloading) {
            // The download carries on in the background and opens "Done" when the definitions
            // land; the customer gets a button they can press, not a dead end.
            Log("[Upgrade] no download progress for " + StallAfter.TotalSeconds
              + " s: showing the failed step, still downloading");
            _win.Show(UpgradeWindow.Stage.Failed);
          }
        };
        stall.Start();
      }
      try {
        Downloader(
          p => OnUi(() => {
            // Late progress from an older or finished attempt is ignored.
            if (attempt != _attempt || !_downloading) return;
            var pc = Services.Utils.ProUpgradeText.Clamp(p);
            // Only an increase counts as movement; a repeated or lower value leaves the stall
            // clock running.
            if (pc > _percent) _lastMove = DateTime.UtcNow;
            _percent = pc;
            // The bar moves only under the downloading step, so a failed step shown by the stall
            // check keeps its note.
            if (_win?.Current == UpgradeWindow.Stage.Downloading) _win.SetProgress(_percent);
          }),
          () => OnUi(() => Finish(attempt, true, null)),
          why2 => OnUi(() => Finish(attempt, false, why2)));
      } catch (Exception ex) {
        // A Downloader that throws straight away counts as a failed attempt, so a retry is still
        // scheduled.
        Finish(attempt, false, ex.GetType().Name);
      }
    }

    static void Finish(int attempt, bool ok, string why) {
      // Accepts only the first result of the current attempt; duplicate or stale reports return
      // here.
      if (attempt != _attempt || !_downloading) return;
      _downloading = false;
      if (ok) {
        _failures = 0;
        StopRetry();
        Log("[Upgrade] Pro definitions downloaded");
        if (_win != null) { _win.SetProgress(100); _win.Show(UpgradeWindow.Stage.Done); }
      } else {
        _failures++;
        // The wait comes from the number of failures in a row, as RetryDelay decides.
        var retry = Services.Utils.ProUpgradeText.RetryDelay(_failures);
        Log("[Upgrade] Pro definitions download failed (" + why + "); Pro stays on; retrying in "
          + retry.TotalMinutes + " min");
        if (_win != null) _win.Show(UpgradeWindow.Stage.Failed);
        ScheduleRetry(retry);
      }
    }

    /// <summary>
    /// Replaces any pending retry, so at most one timer waits. On its tick it clears itself and
    /// then calls FinishInBackground, which starts a download or, if the definitions already exist,
    /// only stops retrying.
    /// </summary>
    static void ScheduleRetry(TimeSpan after) {
      if (Ui == null) return;
      StopRetry();
      _retry = new DispatcherTimer(DispatcherPriority.Background, Ui) { Interval = after };
      _retry.Tick += (s, e) => { StopRetry(); FinishInBackground("automatic retry"); };
      _retry.Start();
    }

    static void StopRetry() {
      if (_retry != null) { _retry.Stop(); _retry = null; }
    }

    // When Begin last opened the window.
    static DateTime _beganUtc = DateTime.MinValue;
    // Run once, when the upgrade window closes.
    static Action _afterClose;

    /// <summary>
    /// The application's dispatcher, or null when there is no Application object.
    /// </summary>
    static System.Windows.Threading.Dispatcher Ui {
      get { return System.Windows.Application.Current?.Dispatcher; }
    }

    /// <summary>
    /// Runs the action inline on the UI thread or when there is no dispatcher. Otherwise it queues
    /// the action, so callbacks from the download's thread touch the window only on the UI thread.
    /// </summary>
    static void OnUi(Action a) {
      var d = Ui;
      if (d == null || d.CheckAccess()) a();
      else d.BeginInvoke(a);
    }
  }
}
