/*
 * Controls the quiet scan launch. DecideAtStartup reads the arguments and registration status,
 * sets IsActive and lowers priority through BackgroundWork. PrepareWindow keeps the main window
 * minimized and unfocused, and StartWhenAllowed defers the scan until BackgroundWork permits it.
 * Restoring the window, an automatic clean or the scan's end each return to normal priority, and
 * _lowPriority keeps entering and leaving paired. ShowResultNotification then shows a tray icon
 * and balloon built from BuildMessage, and can close the app if the window stays minimized.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using Autofac;
using Microsoft.Practices.ServiceLocation;
using Services;
using Services.Interfaces;
using Services.Localization;
using Services.Utils;

namespace FennoLin.Utils
{
    /// <summary>
    /// Scanning started with /startscan: the main window starts minimized without
    /// taking focus and the process runs in background mode at low priority.
    /// Restoring the window returns to normal priority. When the scan has ended a
    /// result notification is shown in the notification area; clicking it opens the
    /// window, and when it is ignored for 5 minutes the process may exit.
    /// </summary>
    public static class BackgroundScanMode
    {
        /// <summary>
        /// The current tray icon, or null once RemoveIcon has disposed it.
        /// </summary>
        private static System.Windows.Forms.NotifyIcon _notifyIcon;
        /// <summary>
        /// Whether this class has entered background mode; SetLowPriority and
        /// NormalPriorityForClean keep it in step with the BackgroundWork calls.
        /// </summary>
        private static bool _lowPriority;

        /// <summary>This launch is a /startscan background run (not the popup one).</summary>
        public static bool IsActive { get; private set; }


        /// <summary>
        /// The message for the result notification, from the job's counters.
        /// </summary>
        public static string BuildMessage(int cleaned, int spywareFound, int notRemoved,
            bool cleanedAutomatically, int found)
        {
            // Without automatic cleaning only the found count matters: nonzero uses
            // Home.Tray.Found with the count, and zero uses Home.Tray.NoProblems.
            if (!cleanedAutomatically)
            {
                return found != 0
                    ? Loc.P("Home.Tray.Found", found)
                    : Loc.T("Home.Tray.NoProblems");
            }

            string part1 = cleaned == 0
                ? Loc.T("Home.Tray.NothingCleaned")
                : Loc.P("Home.Tray.Cleaned", cleaned);
            // Items left in place take precedence over removed spyware. With cleaned 3, notRemoved
            // 1 and spywareFound 2, the message joins Home.Tray.Cleaned for 3 with Home.Tray.InUse
            // for 1, and the spyware count is dropped.
            string part2 = notRemoved > 0
                ? Loc.P("Home.Tray.InUse", notRemoved)
                : (spywareFound > 0
                    ? Loc.P("Home.Tray.SpywareRemoved", spywareFound)
                    : Loc.T("Home.Tray.Protected"));
            return Loc.F("Home.Tray.Join", part1, part2);
        }

        /// <summary>
        /// The result notification: a notification-area icon with a balloon; clicking
        /// either opens the main window. With exitWhenIgnored the process exits when
        /// the window is still minimized 5 minutes later.
        /// </summary>
        public static void ShowResultNotification(string message, bool serious, bool exitWhenIgnored)
        {
            try
            {
                // The scan has ended; return to normal priority.
                BackgroundWork.StopSupervising();
                // Priority is restored before the icon is built, so a failure further on still
                // leaves the process out of background mode.
                SetLowPriority(false);

                _notifyIcon = new System.Windows.Forms.NotifyIcon
                {
                    Icon = Icon.ExtractAssociatedIcon(Process.GetCurrentProcess().MainModule.FileName),
                    Text = "DraleRel",
                    Visible = true
                };

                // Both click paths share this action. It is queued on the WPF dispatcher because
                // it touches the main window. It stops any pending exit timer, so a clicked
                // notification never closes the app, then removes the icon and restores and
                // activates the window.
                Action open = () => Application.Current.Dispatcher.BeginInvoke((Action)(() =>
                {
                    exitTimer?.Stop();
                    RemoveIcon();
                    var window = Application.Current.MainWindow;
                    if (window == null)
                        return;
                    window.ShowActivated = true;
                    window.WindowState = WindowState.Normal;
                    window.Activate();
                }));

                _notifyIcon.BalloonTipClicked += (s, e) => open();
                _notifyIcon.MouseClick += (s, e) => open();
                // The balloon is requested for 15 seconds, with a warning icon for serious results
                // and an info icon otherwise; the tray icon stays clickable after it fades.
                _notifyIcon.ShowBalloonTip(15000, "DraleRel", message,
                    serious ? System.Windows.Forms.ToolTipIcon.Warning
                            : System.Windows.Forms.ToolTipIcon.Info);

                // When the notification was not clicked and the window is still
                // minimized after 5 minutes, leave.
                if (exitWhenIgnored)
                {
                    exitTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(5) };
                    // Fires once because the timer stops itself first. Only a minimized or missing
                    // main window leads to shutdown; a window the user restored is left open.
                    exitTimer.Tick += (s, e) =>
                    {
                        exitTimer.Stop();
                        var window = Application.Current.MainWindow;
                        if (window == null || window.WindowState == WindowState.Minimized)
                        {
                            RemoveIcon();
                            ExitLog.Reason("background scan result notification ignored, window minimized: close");
                            Application.Current.Shutdown();
                        }
                    };
                    exitTimer.Start();
                }

                // Removes the icon however the app exits, so no dead icon stays in the
                // notification area.
                Application.Current.Exit += (s, e) => RemoveIcon();
            }
            catch (Exception)
            {
                // No notification could be shown.
                RemoveIcon();
                // Nobody can respond to an icon that failed, so a run meant to exit when ignored
                // closes at once.
                if (exitWhenIgnored)
                {
                    ExitLog.Reason("background scan result notification failed: close");
                    Application.Current.Shutdown();
                }
            }
        }
        /// <summary>
        /// The pending exit timer, which the click action cancels; it stays null when
        /// exitWhenIgnored was false.
        /// </summary>
        private static DispatcherTimer exitTimer;

        private static void RemoveIcon()
        {
            try
            {
                // Clearing the field after disposal makes repeated calls from the click, the timer
                // and the app exit harmless.
                if (_notifyIcon != null)
                {
                    _notifyIcon.Visible = false;
                    _notifyIcon.Dispose();
                    _notifyIcon = null;
                }
            }
            catch (Exception) { }
        }

        /// <summary>Decide at startup, from the args and the registration status.</summary>
        public static void DecideAtStartup(string[] args)
        {
            try
            {
                // The /startscan test matches any argument containing that text, while --popup
                // must be a whole argument; a popup launch never enters background mode.
                if (args != null && args.Any(a => a.Contains("/startscan"))
                    && !args.Contains("--popup"))
                {
                    // Only a licensed copy continues; any other status leaves IsActive false and
                    // the run stays normal.
                    bool isLicensed = new Services.SubscriptionUtils().getRegistrationStatus("", false)
                                   == Services.Definitions.RegistrationResponseTypes.RegisteredPaid;
                    if (!isLicensed)
                        return;

                    IsActive = true;
                    SetLowPriority(true);
                }
            }
            catch (Exception)
            {
                IsActive = false;
            }
        }

        /// <summary>
        /// For a background run, starts the window minimized and without activation;
        /// restoring it leaves background mode.
        /// </summary>
        public static void PrepareWindow(Window window)
        {
            // Must run after DecideAtStartup, which sets IsActive; for a normal run the window is
            // left as is.
            if (!IsActive || window == null)
                return;

            window.ShowActivated = false;
            window.WindowState = WindowState.Minimized;
            window.StateChanged += (s, e) =>
            {
                // Any state other than minimized hands work back to the foreground; SetLowPriority
                // ignores repeats, so a later restore changes no priority.
                if (window.WindowState != WindowState.Minimized)
                {
                    Services.Utils.BackgroundWork.ReleaseToForeground();
                    SetLowPriority(false);
                }
            };
        }

        /// <summary>
        /// Run the scan: right away for a normal run; for a /startscan background
        /// run, once background work allows it. If that does not happen within 24
        /// hours, the process exits without the scan.
        /// </summary>
        public static void StartWhenAllowed(Action start)
        {
            if (!IsActive)
            {
                start();
                return;
            }
            // The scan goes to BackgroundWork with a 24-hour limit; the second action runs instead
            // when the limit passes, and the logger may be null.
            Services.Utils.BackgroundWork.RunWhenAllowed(start,
                () =>
                {
                    ExitLog.Reason("background scan: not allowed to run within 24 h, close");
                    Application.Current?.Shutdown();
                }, TimeSpan.FromHours(24), LoggerFor(), true);
        }

        /// <summary>
        /// The logging service when the container is up, else null.
        /// </summary>
        private static ILog LoggerFor()
        {
            try
            {
                // Any failure to resolve returns null, so callers use ?. on the result.
                return Autofac.ResolutionExtensions.Resolve<ILog>(
                    Microsoft.Practices.ServiceLocation.ServiceLocator.Current.GetInstance<Autofac.IContainer>());
            }
            catch (Exception)
            {
            }
            return null;
        }

        /// <summary>
        /// Call when an automatic clean job is about to start: leaves background mode
        /// when this background run had lowered the priority.
        /// </summary>
        public static void NormalPriorityForClean()
        {
            try
            {
                // Only when BackgroundWork reports that it left background mode is _lowPriority
                // cleared, so a later SetLowPriority(false) does not call LeaveBackgroundMode a
                // second time.
                if (Services.Utils.BackgroundWork.LeaveForAutomaticClean(IsActive && _lowPriority))
                {
                    _lowPriority = false;
                    LoggerFor()?.Info("[BackgroundScanMode] automatic clean: background mode off (normal disk and memory priority)");
                }
            }
            catch (Exception)
            {
                // Must not crash the app.
            }
        }

        /// <summary>Enters or leaves background mode for this process.</summary>
        private static void SetLowPriority(bool low)
        {
            // SetLowPriority(false) while already normal calls nothing, which keeps enter and
            // leave calls paired.
            if (low == _lowPriority)
                return;
            if (low)
                Services.Utils.BackgroundWork.EnterBackgroundMode();
            else
                Services.Utils.BackgroundWork.LeaveBackgroundMode();

            _lowPriority = low;
        }
    }
}
