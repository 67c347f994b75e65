/*
 * The one-line status of the Secure screen's camera, notifications and anti-tracking cards, each with
 * a tone. The notifications card also keeps the counts the Notification Cleaner last saw, because
 * Firefox's list can only be read while that screen is open.
 */
using System;
using System.IO;
using System.Linq;
using Services.Localization;
using Services.Settings;

namespace Services.Utils
{
    public static class SecureStatus
    {
        public enum Tone { Neutral, Good, Warn }

        private const string FirefoxTotalValue = "FirefoxNotifTotal";
        private const string FirefoxSpamValue = "FirefoxNotifSpam";

        /// <summary>
        /// "Zoom · In use now", "Zoom · Today at 9:12", "Zoom · Yesterday at 18:40" or the date;
        /// lastStartUtc is the app's last use in UTC.
        /// </summary>
        public static string Camera(string app, DateTime? lastStartUtc, bool inUse, DateTime nowUtc)
        {
            if (string.IsNullOrEmpty(app))
                return null;
            if (inUse)
                return Loc.F("Secure.Status.Camera", app, Loc.T("Secure.Camera.InUse"));
            if (lastStartUtc == null || lastStartUtc == DateTime.MinValue)
                return app;
            var local = lastStartUtc.Value.ToLocalTime();
            var today = nowUtc.ToLocalTime().Date;
            string when = local.Date == today ? Loc.F("Secure.Camera.TodayAt", Loc.Time(local))
                : local.Date == today.AddDays(-1) ? Loc.F("Secure.Camera.YesterdayAt", Loc.Time(local))
                : Loc.MonthDay(local);
            return Loc.F("Secure.Status.Camera", app, when);
        }

        /// <summary>Spam sites warn; sites without spam, or none at all, are good.</summary>
        public static string Notifications(int total, int spam, ref Tone tone)
        {
            if (spam > 0)
            {
                tone = Tone.Warn;
                return Loc.P("Secure.Status.NotifSpam", spam);
            }
            tone = Tone.Good;
            return total > 0 ? Loc.P("Secure.Status.NotifSites", total) : Loc.T("Secure.Status.NotifNone");
        }

        /// <summary>All applying protections on is good, some off warns; none applying says nothing.</summary>
        public static string AntiTrack(int on, int count, ref Tone tone)
        {
            if (count <= 0)
            {
                tone = Tone.Neutral;
                return null;
            }
            tone = on >= count ? Tone.Good : Tone.Warn;
            return Loc.F("Secure.Status.AntiTrack", on, count);
        }

        /// <summary>Keeps the counts the Notification Cleaner saw for Firefox.</summary>
        public static void MarkFirefoxNotif(int total, int spam)
        {
            ProductKey.Write(FirefoxTotalValue, total.ToString());
            ProductKey.Write(FirefoxSpamValue, spam.ToString());
        }

        /// <summary>The counts kept by MarkFirefoxNotif; false (and zeros) when none were kept.</summary>
        public static bool FirefoxNotifLast(out int total, out int spam)
        {
            total = ProductKey.ToInt(ProductKey.Read(FirefoxTotalValue), -1);
            spam = ProductKey.ToInt(ProductKey.Read(FirefoxSpamValue), 0);
            if (total < 0)
            {
                total = 0;
                spam = 0;
                return false;
            }
            return true;
        }

        /// <summary>True when this user has at least one Firefox profile folder.</summary>
        public static bool HasFirefoxProfiles()
        {
            try
            {
                var profiles = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Mozilla", "Firefox", "Profiles");
                return Directory.Exists(profiles) && Directory.EnumerateDirectories(profiles).Any();
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
