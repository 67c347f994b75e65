/*
 * What happened to the popup this updater process shows: started (with its type), shown,
 * clicked, closed, held back (and why) or failed. Each event is one line in the popups log, so the
 * popup rules can be checked afterwards.
 */
using System;
using System.IO;

namespace Services.Utils
{
    public static class PopupTracker
    {
        private static readonly object Gate = new object();
        private static DateTime? _displayedUtc;

        /// <summary>The popup type this process was started for; null when none was given.</summary>
        public static string CurrentPopupType { get; private set; }

        public static string LogFile => Path.Combine(FileUtils.GetLogsFolder(), "DraleRel.Popups.log");

        public static void Start(string popupType)
        {
            CurrentPopupType = string.IsNullOrWhiteSpace(popupType) ? null : popupType.Trim();
            _displayedUtc = null;
            Write("start", null);
        }

        public static void Displayed()
        {
            _displayedUtc = DateTime.UtcNow;
            Write("shown", null);
        }

        public static void Clicked()
        {
            Write("clicked", null);
        }

        /// <summary>Recorded with how long the popup was on screen, when it was shown.</summary>
        public static void Closed()
        {
            var shown = _displayedUtc;
            Write("closed", shown.HasValue ? "after " + (int)(DateTime.UtcNow - shown.Value).TotalSeconds + " s" : "never shown");
        }

        public static void Suppressed(string reason)
        {
            Write("held back", reason);
        }

        public static void Error(Exception e, string where)
        {
            Write("error", (where ?? "") + ": " + e?.GetType().Name + " " + e?.Message);
        }

        /// <summary>Logging never throws into the popup.</summary>
        internal static void Write(string what, string detail)
        {
            try
            {
                var line = string.Format("[{0:yyyy-MM-dd HH:mm:ss}] {1} {2}{3}{4}", DateTime.Now, CurrentPopupType ?? "-", what,
                    string.IsNullOrEmpty(detail) ? "" : ": " + detail, Environment.NewLine);
                lock (Gate) File.AppendAllText(LogFile, line);
            }
            catch (Exception) { }
        }
    }
}
