/*
 * Appends timestamped, per-process lines to a capped log so every way the app ends can be traced.
 * InstallProcessHooks runs once at launch: it logs the arguments and any leftover startup state,
 * and hooks AppDomain exceptions, task exceptions and process exit. InstallAppHooks adds the WPF
 * dispatcher, session and exit events, and hooks the main window on first activation. Reason
 * stores the latest exit cause, which each later exit entry repeats.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Web;
using System.Windows;
using System.Threading.Tasks;
using Services.Utils;

namespace FennoLin.Utils
{
    /// <summary>
    /// Every reason the app exits, one line per event, in exit.log: the launch
    /// arguments and any startup state left from earlier, unhandled and unobserved
    /// exceptions, the WPF session-ending and exit events, and the main window's
    /// Closing/Closed.
    /// </summary>
    public static class ExitLog
    {
        /// <summary>
        /// Settable; Write reads it afresh on every call.
        /// </summary>
        public static string File { get; set; } = System.IO.Path.Combine(
            FileUtils.GetLogsFolder(), "exit.log");

        /// <summary>
        /// Serializes writes and the size check between threads of this process, and guards the
        /// install flag.
        /// </summary>
        private static readonly object Gate = new object();
        private static string _reason;
        private static bool _installed;

        public static void Write(string line)
        {
            try
            {
                // The millisecond stamp and process id tell apart entries from several instances
                // sharing one file.
                string entry = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " pid "
                               + Process.GetCurrentProcess().Id + " " + line + Environment.NewLine;
                lock (Gate)
                {
                    string path = File;
                    try
                    {
                        var info = new FileInfo(path);
                        // Once the file passes 512 KiB (524288 bytes) it is deleted before this
                        // entry is appended, so the log restarts instead of growing; a failed
                        // check or delete is ignored and the append still runs.
                        if (info.Exists && info.Length > 512 * 1024)
                            System.IO.File.Delete(path);
                    }
                    catch (Exception)
                    {
                    }
                    // A failed append is dropped silently, so Write never throws into its caller.
                    System.IO.File.AppendAllText(path, entry, Encoding.UTF8);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Remembers why the app is exiting (and logs it at once, with a short stack
        /// so the caller is identifiable) so the matching exit events can log it.
        /// </summary>
        public static void Reason(string why)
        {
            // The latest reason wins; the exit, closing and run-returned entries read it without
            // the lock.
            _reason = why;
            Write("[exit requested] " + why + Environment.NewLine + "    at " + Stack());
        }

        /// <summary>The stack that requested it, newest callers first, trimmed a little.</summary>
        private static string Stack()
        {
            try
            {
                var frames = Environment.StackTrace.Split(new[] { '\r', '\n' },
                    StringSplitOptions.RemoveEmptyEntries);
                var sb = new StringBuilder();
                int n = 0;
                foreach (var f in frames)
                {
                    string t = f.Trim();
                    // Frames of Environment and ExitLog are skipped, so the first frame listed is
                    // the caller of Reason.
                    if (t.Contains("System.Environment.") || t.Contains("ExitLog."))
                        continue;
                    // Joins at most eight frames as "a <- b", with the leading "at " removed from
                    // each; any error yields "?".
                    if (n++ > 0)
                        sb.Append(" <- ");
                    sb.Append(t.StartsWith("at ") ? t.Substring(3) : t);
                    if (n >= 8)
                        break;
                }
                return sb.ToString();
            }
            catch (Exception)
            {
                return "?";
            }
        }

        /// <summary>
        /// Registers the hooks that need no main window, once. The AppDomain hook
        /// only logs, so an unhandled exception still terminates the process.
        /// </summary>
        public static void InstallProcessHooks(string[] args)
        {
            lock (Gate)
            {
                // A second call returns here without registering duplicate handlers.
                if (_installed)
                    return;
                _installed = true;
            }

            string before = "";
            try
            {
                string p = Services.Startup.StartupGuard.StateFile;
                // Newlines in the state file become spaces, so the start entry stays on one line.
                if (System.IO.File.Exists(p))
                    before = ", startup-state before: " + System.IO.File.ReadAllText(p).Replace("\r", "").Replace("\n", " ");
            }
            catch (Exception)
            {
            }
            Write("[start] args " + (args == null || args.Length == 0 ? "(none)" : string.Join(" ", ArgsForLog(args))) + before);

            AppDomain.CurrentDomain.UnhandledException += (s, e) =>
                Write("[unhandled AppDomain" + (e.IsTerminating ? ", terminating" : "") + "] "
                      + e.ExceptionObject?.ToString());

            TaskScheduler.UnobservedTaskException += (s, e) =>
                Write("[unobserved task] " + e.Exception?.ToString());

            // Logs the exit code with the stored reason, or notes that none was recorded.
            AppDomain.CurrentDomain.ProcessExit += (s, e) =>
                Write("[process exit] code " + Environment.ExitCode
                      + (_reason != null ? ", reason: " + _reason : ", no reason recorded"));
        }

        /// <summary>
        /// Registers the WPF application's event hooks: dispatcher exceptions,
        /// session ending, exit, and the main window's hooks on first activation.
        /// </summary>
        public static void InstallAppHooks(Application app)
        {
            try
            {
                app.DispatcherUnhandledException += (s, e) =>
                    Write("[unhandled Dispatcher] " + e.Exception?.ToString());

                app.SessionEnding += (s, e) =>
                    Write("[Windows session ending] " + e.ReasonSessionEnding);

                app.Exit += (s, e) =>
                    Write("[application exit] code " + e.ApplicationExitCode
                          + (_reason != null ? ", reason: " + _reason : ", no reason recorded"));

                // The main window may not exist yet, so its hooks wait for the first activation.
                app.Activated += OnFirstActivated;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Registers the main window's Closing/Closed handlers the first time the
        /// application is activated, then unsubscribes.
        /// </summary>
        private static void OnFirstActivated(object sender, EventArgs e)
        {
            var app = sender as Application;
            if (app == null)
                return;
            // Unsubscribes before checking MainWindow, so if it is null at the first activation
            // the window hooks are never attached.
            app.Activated -= OnFirstActivated;

            try
            {
                var window = app.MainWindow;
                if (window == null)
                    return;

                // Cancel reflects the Closing handlers that ran before this one.
                window.Closing += (s, a) =>
                    Write("[main window closing] cancel " + a.Cancel
                          + (_reason != null ? ", reason: " + _reason : ""));
                window.Closed += (s, a) =>
                    Write("[main window closed]");
            }
            catch (Exception)
            {
            }
        }

        /// <summary>Logs that the application's run has returned, with the recorded reason.</summary>
        public static void RunReturned()
        {
            Write("[run returned] "
                  + (_reason != null ? "reason: " + _reason : "no reason recorded (last window closed or Shutdown without a reason)"));
        }

        /// <summary>The launch arguments, with anything but switches masked.</summary>
        private static string[] ArgsForLog(string[] args)
        {
            var result = new string[args.Length];
            for (int i = 0; i < args.Length; i++)
            {
                string a = args[i] ?? "";
                // Keeps only switches without a backslash: "/startscan" and "--popup" appear as
                // is, while "/C:\data", a plain value or a null entry becomes <arg>.
                result[i] = (a.StartsWith("-") || a.StartsWith("/"))
                    && (a.IndexOf('\\') < 0)          // not a path started with /
                    ? a
                    : "<arg>";
            }
            return result;
        }
    }
}
