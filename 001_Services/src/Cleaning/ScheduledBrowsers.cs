/*
 * What a scheduled (unattended) clean does with browsers that are open: leave them for the next
 * clean, close them when the user is away, or skip them. The choice is kept under the product's
 * registry key; "away" means no keyboard or mouse input for AwayAfter.
 */
using System;
using System.Runtime.InteropServices;
using Services.Definitions;
using Services.Settings;

namespace Services.Cleaning
{
    public enum ScheduledBrowserChoice
    {
        CloseOnNextClean = 0,
        CloseIfAway = 1,
        SkipRunningBrowsers = 2
    }

    public enum ScheduledBrowserAction
    {
        LeaveIt,
        CloseIt
    }

    public static class ScheduledBrowsers
    {
        public const string SettingName = "ScheduledCleanBrowsers";

        public static TimeSpan AwayAfter { get; set; } = TimeSpan.FromMinutes(10);

        [StructLayout(LayoutKind.Sequential)]
        struct LASTINPUTINFO
        {
            public uint cbSize;
            public uint dwTime;
        }

        [DllImport("user32.dll")]
        static extern bool GetLastInputInfo(ref LASTINPUTINFO info);

        public static ScheduledBrowserChoice Load()
        {
            return Parse(ProductKey.ToInt(ProductKey.Read(SettingName), 0));
        }

        public static void Save(ScheduledBrowserChoice choice)
        {
            ProductKey.Write(SettingName, ((int)choice).ToString());
        }

        /// <summary>The choice at a list index; an unknown index is the default, next clean.</summary>
        public static ScheduledBrowserChoice Parse(int index)
        {
            return Enum.IsDefined(typeof(ScheduledBrowserChoice), index) ? (ScheduledBrowserChoice)index : ScheduledBrowserChoice.CloseOnNextClean;
        }

        /// <summary>How long there has been no keyboard or mouse input in this session.</summary>
        public static TimeSpan Idle()
        {
            var info = new LASTINPUTINFO { cbSize = (uint)Marshal.SizeOf(typeof(LASTINPUTINFO)) };
            if (!GetLastInputInfo(ref info)) return TimeSpan.Zero;
            return TimeSpan.FromMilliseconds(unchecked((uint)Environment.TickCount - info.dwTime));
        }

        public static ScheduledBrowserAction Decide(ScheduledBrowserChoice choice, TimeSpan idle)
        {
            return choice == ScheduledBrowserChoice.CloseIfAway && idle >= AwayAfter ? ScheduledBrowserAction.CloseIt : ScheduledBrowserAction.LeaveIt;
        }

        /// <summary>The tracking-cookie type of a browser by its display name; null for a browser without one.</summary>
        public static ErrorTypes? CookieType(string browserName)
        {
            switch ((browserName ?? "").Trim().ToLowerInvariant())
            {
                case "chrome": case "google chrome": return ErrorTypes.CHROME_TRACKING_COOKIES;
                case "edge": case "microsoft edge": return ErrorTypes.EDGE_TRACKING_COOKIES;
                case "firefox": case "mozilla firefox": return ErrorTypes.FIREFOX_TRACKING_COOKIES;
                case "opera": return ErrorTypes.OPERA_TRACKING_COOKIES;
                case "internet explorer": return ErrorTypes.INTERNET_EXPLORER_TRACKING_COOKIES;
                default: return null;
            }
        }
    }
}
