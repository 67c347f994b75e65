/*
 * Gates the found-issues popup in three layers. IsDue enforces a weekly, or after repeated
 * dismissals fortnightly, cap from the stored last-shown day and dismissal streak. BlockedNow
 * rejects busy moments. ShowWhenUserReturns polls idle time and keystrokes until ShouldShowNow
 * sees the user come back from a long enough absence, then shows the hidden window. RecordOutcome
 * updates the cap state once the popup is clicked or dismissed. The overloads that take times and
 * flags as arguments hold the rules, while the parameterless ones read settings, processes and
 * system state.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using Gma.System.MouseKeyHook;
using Services;
using Services.Utils;
using FennoLin.Utils;

namespace EvlaNex.Utils
{
    /// <summary>
    /// SmartScan results popup: rare, and never on top of something else.
    /// - due no more than weekly, every 2 weeks after 3 dismissals in a row
    /// - never while a full-screen app / game / presentation / video call / DND / fresh sign-in
    /// - waits until the user is back (away at least 5 min, last key more than 3 s ago)
    /// </summary>
    public static class IssuesPopupGate
    {
        const string SETTING_LAST_SHOWN = "IssuesPopupLastShown";        // yyyy-MM-dd
        const string SETTING_DISMISS_STREAK = "IssuesPopupDismissStreak";

        /// <summary>Popups that report found issues</summary>
        public static bool IsIssuesPopup(string popupType)
        {
            // Exact, case-sensitive names; any other popup type is not treated as an issues popup.
            return popupType == "SmartScanResult"
                || popupType == "FreeWeeklyScanPopup";
        }

        /// <summary>True when the built popup window holds an empty result</summary>
        public static bool FoundNothing(Window popup)
        {
            // Looks at the window's own DataContext first, then at its root content's, since the
            // result data may be set on either.
            object[] ctx = { popup?.DataContext, (popup?.Content as FrameworkElement)?.DataContext };
            foreach (object dc in ctx)
            {
                if (dc == null) continue;
                foreach (string name in new[] { "TotalIssues", "TotalItemsFound" })
                {
                    // The first property found whose value converts decides the answer.
                    // TotalIssues of 0 gives true, and TotalItemsFound of "3" converts to 3 and
                    // gives false. When no context has either property, the result is false, so an
                    // unknown shape counts as having found something.
                    var p = dc.GetType().GetProperty(name);
                    if (p == null) continue;
                    try { return Convert.ToDecimal(p.GetValue(dc)) <= 0; }
                    catch (Exception) { continue; }
                }
            }
            return false;
        }

        /// <summary>
        /// Pure cap rule: due when never shown, otherwise after 7 days,
        /// or 14 days after 3 dismissals in a row.
        /// </summary>
        public static bool IsDue(DateTime now, string lastShown,
            int dismissStreak, out string reason)
        {
            reason = null;
            DateTime parsed;
            // A missing or unparseable day makes the popup due. Invariant parsing reads the
            // "yyyy-MM-dd" that RecordOutcome writes.
            if (string.IsNullOrEmpty(lastShown)
                || !DateTime.TryParse(lastShown, CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out parsed))
                return true; // never shown yet
            // Only the date parts count, so the time of day is ignored. Example: with a streak of
            // 3 and a last show 10 days ago, 14 days are needed, so it is not due and the reason
            // reads "shown 10 days ago (every 14 days)". With a streak of 2 and a last show 7 days
            // ago, it is due.
            int needDays = dismissStreak >= 3 ? 14 : 7;
            if ((now.Date - parsed.Date).TotalDays >= needDays)
                return true;
            reason = string.Format("issues popup shown {0} days ago (every {1} days)",
                (int)(now.Date - parsed.Date).TotalDays, needDays);
            return false;
        }

        public static bool IsDue(out string reason)
        {
            return IsDue(DateTime.Now, SettingsHelper.GetValue(SETTING_LAST_SHOWN),
                DismissStreak(), out reason);
        }

        static int DismissStreak()
        {
            int n;
            // A missing or non-numeric value counts as a streak of 0.
            return int.TryParse(SettingsHelper.GetValue(SETTING_DISMISS_STREAK), out n) ? n : 0;
        }

        /// <summary>Call when the result popup decision is made: clicked or dismissed</summary>
        public static void RecordOutcome(bool clicked)
        {
            try
            {
                // The day is stored on both outcomes, so the cap restarts either way. A click
                // resets the streak to 0, and a dismissal adds one to it.
                SettingsHelper.SetValue(SETTING_LAST_SHOWN, DateTime.Now.ToString("yyyy-MM-dd"));
                SettingsHelper.SetValue(SETTING_DISMISS_STREAK,
                    clicked ? "0" : (DismissStreak() + 1).ToString());
            }
            catch (Exception) { }
        }

        // do not show during a full-screen app (game, presentation), a video call,
        // do not disturb, or when the user just signed in
        public static bool BlockedNow(out string reason)
        {
            reason = null;
            // The first check that matches supplies the reason, so the order decides which reason
            // is reported.
            if (PCUtils.IsFullScreenAppRunning())
            {
                reason = "full-screen app, game or presentation";
                return true;
            }
            if (BackgroundWork.CameraOrMicrophoneInUse())
            {
                reason = "video call (camera or microphone in use)";
                return true;
            }
            if (BackgroundWork.DoNotDisturbOn())
            {
                reason = "Do Not Disturb";
                return true;
            }
            // SinceSignIn returns TimeSpan.MaxValue when the sign-in time is unknown, so an
            // unknown time never blocks.
            if (SinceSignIn() < NotAfterLoginFor)
            {
                reason = "less than 15 minutes since sign-in";
                return true;
            }
            return false;
        }

        /// <summary>Signed-in time: oldest explorer process in this session</summary>
        static TimeSpan SinceSignIn()
        {
            try
            {
                int session;
                using (Process current = Process.GetCurrentProcess())
                    session = current.SessionId;
                // The oldest explorer process in this session stands for sign-in time. A process
                // whose StartTime throws becomes MaxValue and so loses in Min.
                // DefaultIfEmpty(MinValue) keeps Min from throwing when no explorer runs. Either
                // sentinel means unknown.
                Process[] explorers = Process.GetProcessesByName("explorer");
                DateTime started;
                try
                {
                    started = explorers
                        .Where(p => p.SessionId == session)
                        .Select(p =>
                        {
                            try { return p.StartTime; }
                            catch (Exception) { return DateTime.MaxValue; }
                        })
                        .DefaultIfEmpty(DateTime.MinValue)
                        .Min();
                }
                finally
                {
                    foreach (Process explorer in explorers) explorer.Dispose();
                }
                if (started == DateTime.MaxValue || started == DateTime.MinValue)
                    return TimeSpan.MaxValue;
                return DateTime.Now - started;
            }
            catch (Exception) { return TimeSpan.MaxValue; }
        }

        // thresholds, public so the rules stay testable
        public static readonly TimeSpan AwayAtLeast = TimeSpan.FromMinutes(5);
        public static readonly TimeSpan NotAfterLoginFor = TimeSpan.FromMinutes(15);
        public static readonly TimeSpan TypingQuietFor = TimeSpan.FromSeconds(3);

        /// <summary>
        /// Pure decision: show only after a real away stretch, with the user active
        /// now and quiet on the keyboard, and nothing blocking.
        /// </summary>
        public static bool ShouldShowNow(TimeSpan longestAwaySinceStart, TimeSpan idleNow,
            TimeSpan sinceLastKey, bool blocked)
        {
            if (blocked) return false;
            if (longestAwaySinceStart < AwayAtLeast) return false; // never really away
            // Idle above 2 seconds means input has not resumed, so the user is still away.
            if (idleNow > TimeSpan.FromSeconds(2)) return false;   // still away now
            // When the hook failed or no key was pressed, lastKeyUtc stays at MinValue, so this
            // gap is huge and the keyboard check passes.
            if (sinceLastKey < TypingQuietFor) return false;       // active now, keyboard
            return true;
        }

        /// <summary>
        /// Watch until the user is back, then run shown(). A return that stays
        /// blocked or unshown for over 1 minute restarts the wait for an away stretch.
        /// The popup stays hidden until the moment comes. Gives up after maxWait.
        /// </summary>
        public static void ShowWhenUserReturns(Window window, Func<bool> stillAllowed,
            Action shown, Action gaveUp, TimeSpan maxWait)
        {
            // The window is not shown here. ShowActivated false keeps it from taking focus when it
            // finally appears, and manual placement lets Center position it on Loaded and again
            // after Show.
            window.ShowActivated = false;
            window.WindowStartupLocation = WindowStartupLocation.Manual;
            window.Loaded += (s, e) => Center(window);

            IKeyboardMouseEvents hook = null;
            DateTime lastKeyUtc = DateTime.MinValue;
            try
            {
                // The global hook only stamps the time of each key press. If it cannot be created,
                // the keyboard condition relies on lastKeyUtc staying at MinValue.
                hook = Hook.GlobalEvents();
                hook.KeyDown += (s, e) => { lastKeyUtc = DateTime.UtcNow; };
            }
            catch (Exception) { hook = null; }

            DateTime started = DateTime.UtcNow;
            // Seeded with the current idle time, so an absence already under way when the wait
            // starts counts toward AwayAtLeast.
            TimeSpan longestAway = BackgroundWork.UserIdleTime();
            DateTime? returnedUtc = null;
            // Polls every 500 ms on the dispatcher. longestAway, returnedUtc and lastKeyUtc carry
            // state between ticks through the closure.
            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            timer.Tick += (s, e) =>
            {
                try
                {
                    TimeSpan idle = BackgroundWork.UserIdleTime();
                    if (idle > longestAway) longestAway = idle;
                    string reason;
                    bool blocked = BlockedNow(out reason);
                    if (ShouldShowNow(longestAway, idle, DateTime.UtcNow - lastKeyUtc, blocked))
                    {
                        timer.Stop();
                        try { hook?.Dispose(); } catch (Exception) { }
                        // The timer and hook are already stopped at this point, so a false answer
                        // from stillAllowed ends the wait for good without showing the window or
                        // calling gaveUp.
                        if (stillAllowed != null && !stillAllowed()) return;
                        window.Show();
                        Center(window);
                        shown?.Invoke();
                        return;
                    }
                    // in a returned spell: the away stretch only counts while the
                    // user sits. Still blocked, or over the 1 min wait,
                    // restarts it.
                    if (idle < TimeSpan.FromSeconds(2) && longestAway >= AwayAtLeast)
                    {
                        if (!returnedUtc.HasValue) returnedUtc = DateTime.UtcNow;
                        if (blocked || DateTime.UtcNow - returnedUtc.Value > TimeSpan.FromMinutes(1))
                        {
                            longestAway = TimeSpan.Zero;
                            returnedUtc = null;
                        }
                    }
                    // maxWait is measured from the start of the wait whatever progress was made.
                    // The timer stops first, so gaveUp runs once. Exceptions inside a tick are
                    // swallowed and the timer keeps polling.
                    if (DateTime.UtcNow - started > maxWait)
                    {
                        timer.Stop();
                        try { hook?.Dispose(); } catch (Exception) { }
                        gaveUp?.Invoke();
                    }
                }
                catch (Exception) { }
            };
            timer.Start();
        }

        // CenterOwner would center on the parentless hidden window wherever it is
        static void Center(Window w)
        {
            // Before layout, Width can be NaN while ActualWidth is still 0, which is why Center
            // runs again after Show. Example: a 1920 by 1040 work area at 0,0 and a 400 by 300
            // window give Left 760 and Top 370.
            var wa = SystemParameters.WorkArea;
            double ww = double.IsNaN(w.Width) ? w.ActualWidth : w.Width;
            double wh = double.IsNaN(w.Height) ? w.ActualHeight : w.Height;
            w.Left = wa.Left + (wa.Width - ww) / 2;
            w.Top = wa.Top + (wa.Height - wh) / 2;
        }
    }
}
