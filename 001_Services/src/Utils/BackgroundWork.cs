/*
 * Work that should not get in the user's way: Windows background mode for this process (low CPU,
 * disk and memory priority), the checks for "the user is busy" (do not disturb, a call using the
 * camera or microphone, time since the last input), and RunWhenAllowed, which holds a job back
 * until the user is away and then supervises it in background mode until the job ends.
 */
using Microsoft.Win32;
using Services.Interfaces;
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;

namespace Services.Utils
{
    public static class BackgroundWork
    {
        private const uint PROCESS_MODE_BACKGROUND_BEGIN = 0x00100000;
        private const uint PROCESS_MODE_BACKGROUND_END = 0x00200000;
        private const string ConsentStore = @"Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\";

        /// <summary>How long the user must have been away before held-back work starts.</summary>
        public static TimeSpan AwayBeforeStart { get; set; } = TimeSpan.FromMinutes(2);
        private static readonly TimeSpan PollEvery = TimeSpan.FromSeconds(30);

        private static readonly object Gate = new object();
        private static bool _inBackground;
        private static Timer _waitTimer;
        private static bool _supervising;

        private enum QUERY_USER_NOTIFICATION_STATE
        {
            QUNS_NOT_PRESENT = 1,
            QUNS_BUSY = 2,
            QUNS_RUNNING_D3D_FULL_SCREEN = 3,
            QUNS_PRESENTATION_MODE = 4,
            QUNS_ACCEPTS_NOTIFICATIONS = 5,
            QUNS_QUIET_TIME = 6,
            QUNS_APP = 7
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct LASTINPUTINFO
        {
            public uint cbSize;
            public uint dwTime;
        }

        [DllImport("shell32.dll")]
        private static extern int SHQueryUserNotificationState(out QUERY_USER_NOTIFICATION_STATE state);

        [DllImport("user32.dll")]
        private static extern bool GetLastInputInfo(ref LASTINPUTINFO plii);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetPriorityClass(IntPtr handle, uint priorityClass);

        [DllImport("kernel32.dll")]
        private static extern IntPtr GetCurrentProcess();

        /// <summary>Windows says notifications should wait: do not disturb, quiet time, a presentation or a full-screen game.</summary>
        public static bool DoNotDisturbOn()
        {
            QUERY_USER_NOTIFICATION_STATE state;
            if (SHQueryUserNotificationState(out state) != 0) return false;
            return state == QUERY_USER_NOTIFICATION_STATE.QUNS_BUSY
                || state == QUERY_USER_NOTIFICATION_STATE.QUNS_RUNNING_D3D_FULL_SCREEN
                || state == QUERY_USER_NOTIFICATION_STATE.QUNS_PRESENTATION_MODE
                || state == QUERY_USER_NOTIFICATION_STATE.QUNS_QUIET_TIME;
        }

        /// <summary>
        /// Some app is using the camera or the microphone right now: Windows keeps, per app, the
        /// time it started and stopped using them, and a stop time of 0 means still in use.
        /// </summary>
        public static bool CameraOrMicrophoneInUse()
        {
            return InUse("webcam") || InUse("microphone");
        }

        private static bool InUse(string capability)
        {
            using (var root = Registry.CurrentUser.OpenSubKey(ConsentStore + capability, false))
                return root != null && AnyInUse(root);
        }

        private static bool AnyInUse(RegistryKey key)
        {
            foreach (var name in key.GetSubKeyNames())
            {
                using (var sub = key.OpenSubKey(name, false))
                {
                    if (sub == null) continue;
                    // desktop apps sit one level deeper, under NonPackaged
                    if (name == "NonPackaged") { if (AnyInUse(sub)) return true; continue; }
                    var start = sub.GetValue("LastUsedTimeStart");
                    var stop = sub.GetValue("LastUsedTimeStop");
                    if (start != null && Convert.ToInt64(start) != 0 && stop != null && Convert.ToInt64(stop) == 0) return true;
                }
            }
            return false;
        }

        /// <summary>Time since the last keyboard or mouse input in this session.</summary>
        public static TimeSpan UserIdleTime()
        {
            var info = new LASTINPUTINFO { cbSize = (uint)Marshal.SizeOf(typeof(LASTINPUTINFO)) };
            if (!GetLastInputInfo(ref info)) return TimeSpan.Zero;
            uint idleMs = unchecked((uint)Environment.TickCount - info.dwTime);
            return TimeSpan.FromMilliseconds(idleMs);
        }

        public static void EnterBackgroundMode()
        {
            lock (Gate)
            {
                if (_inBackground) return;
                SetMode(true);
                _inBackground = true;
            }
        }

        public static void LeaveBackgroundMode()
        {
            lock (Gate)
            {
                if (!_inBackground) return;
                SetMode(false);
                _inBackground = false;
            }
        }

        /// <summary>
        /// Background mode is Windows' own low CPU, disk and memory priority; where it is not
        /// available the process priority class stands in.
        /// </summary>
        private static void SetMode(bool background)
        {
            try
            {
                if (SetPriorityClass(GetCurrentProcess(), background ? PROCESS_MODE_BACKGROUND_BEGIN : PROCESS_MODE_BACKGROUND_END)) return;
            }
            catch (Exception) { }
            try
            {
                using (var p = Process.GetCurrentProcess())
                    p.PriorityClass = background ? ProcessPriorityClass.BelowNormal : ProcessPriorityClass.Normal;
            }
            catch (Exception) { }
        }

        /// <summary>
        /// An automatic clean runs at normal priority: leaves background mode when the caller had
        /// entered it (wasLow) and says whether it did.
        /// </summary>
        public static bool LeaveForAutomaticClean(bool wasLow)
        {
            lock (Gate)
            {
                if (!wasLow || !_inBackground) return false;
            }
            LeaveBackgroundMode();
            return true;
        }

        /// <summary>The user brought the work forward: no more waiting or supervising, normal priority.</summary>
        public static void ReleaseToForeground()
        {
            StopSupervising();
            LeaveBackgroundMode();
        }

        /// <summary>The job has ended: stop waiting for it and watching it.</summary>
        public static void StopSupervising()
        {
            lock (Gate)
            {
                _waitTimer?.Dispose();
                _waitTimer = null;
                _supervising = false;
            }
        }

        public static bool IsSupervising { get { lock (Gate) return _supervising; } }

        /// <summary>Whether held-back work may start now: the user is away and nothing says not to disturb.</summary>
        public static bool Allowed(out string reason)
        {
            reason = null;
            if (DoNotDisturbOn()) reason = "do not disturb";
            else if (CameraOrMicrophoneInUse()) reason = "camera or microphone in use";
            else if (UserIdleTime() < AwayBeforeStart) reason = "user active";
            return reason == null;
        }

        /// <summary>
        /// Runs work once it is allowed (checked at once, then every 30 seconds), on the caller's
        /// synchronization context when it has one. When limit passes first, onTimeout runs
        /// instead. With supervise, the work runs in background mode until StopSupervising.
        /// </summary>
        public static void RunWhenAllowed(Action work, Action onTimeout, TimeSpan limit, ILog log, bool supervise)
        {
            var context = SynchronizationContext.Current;
            var deadline = DateTime.UtcNow + limit;
            Action<Action> post = a => { if (context != null) context.Post(_ => a(), null); else a(); };
            lock (Gate)
            {
                _waitTimer?.Dispose();
                _waitTimer = null;
            }
            Timer timer = null;
            TimerCallback tick = _ =>
            {
                string reason;
                bool allowed;
                try { allowed = Allowed(out reason); }
                catch (Exception e) { allowed = true; reason = null; log?.Warn("[Background work] check failed, starting: " + e.Message); }
                bool late = !allowed && DateTime.UtcNow >= deadline;
                if (!allowed && !late) return;
                lock (Gate)
                {
                    // another call (or StopSupervising) replaced this wait
                    if (_waitTimer != timer) return;
                    _waitTimer.Dispose();
                    _waitTimer = null;
                    if (allowed && supervise) _supervising = true;
                }
                if (late)
                {
                    log?.Info("[Background work] not allowed within " + limit + ": giving up");
                    if (onTimeout != null) post(onTimeout);
                    return;
                }
                log?.Info("[Background work] allowed: starting");
                if (supervise) EnterBackgroundMode();
                post(work);
            };
            lock (Gate)
            {
                timer = new Timer(tick, null, Timeout.Infinite, Timeout.Infinite);
                _waitTimer = timer;
            }
            timer.Change(TimeSpan.Zero, PollEvery);
        }
    }
}
