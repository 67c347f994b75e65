/*
 * The places the spyware checks look. The Free quick check looks in the usual hiding places of this
 * user; Pro also looks in every user's profile and on every fixed drive. The upsell line tells a Free
 * user how many more places Pro checks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Services.Localization;

namespace Services.QuickCheck
{
    public static class ScanLocations
    {
        /// <summary>The quick check's places, with environment variables.</summary>
        public static string[] Quick { get; } =
        {
            @"%APPDATA%",
            @"%APPDATA%\Microsoft\Windows\Start Menu\Programs\Startup",
            @"%LOCALAPPDATA%",
            @"%LOCALAPPDATA%\Temp",
            @"%USERPROFILE%\Downloads",
            @"%USERPROFILE%\Desktop",
            @"%PROGRAMDATA%",
            @"%PROGRAMDATA%\Microsoft\Windows\Start Menu\Programs\Startup",
            @"%PUBLIC%",
            @"%WINDIR%\Temp",
            @"%WINDIR%\Tasks",
            @"%WINDIR%\System32\Tasks",
        };

        // Places in each user profile, and on each fixed drive, that Pro adds.
        static readonly string[] ProfilePlaces = { "", @"Documents", @"AppData\Roaming", @"AppData\Local", @"AppData\LocalLow", @"Downloads", @"Desktop" };
        static readonly string[] DrivePlaces = { "", @"Program Files", @"Program Files (x86)", @"ProgramData", @"Users\Public" };
        static readonly string[] SystemPlaces = { @"%WINDIR%\System32", @"%WINDIR%\SysWOW64", @"%WINDIR%\System32\drivers", @"%WINDIR%\System32\config\systemprofile\AppData" };

        /// <summary>The Pro scan's places: the quick ones, the system folders, then each profile's and each drive's places.</summary>
        public static List<string> Pro(string[] drives, string[] profiles)
        {
            var places = new List<string>(Quick);
            places.AddRange(SystemPlaces);
            foreach (var p in profiles)
                places.AddRange(ProfilePlaces.Select(x => x.Length == 0 ? p : Path.Combine(p, x)));
            foreach (var d in drives)
                places.AddRange(DrivePlaces.Select(x => x.Length == 0 ? d : Path.Combine(d, x)));
            return places.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>How many more places Pro looks in than the quick check, on this PC (or with the given drives).</summary>
        public static int MorePlaces(string[] drives)
        {
            drives = drives ?? DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed && d.IsReady).Select(d => d.RootDirectory.FullName).ToArray();
            string users = Path.GetDirectoryName(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
            var profiles = string.IsNullOrEmpty(users) || !Directory.Exists(users) ? new string[0] : Directory.GetDirectories(users);
            return Pro(drives, profiles).Count - Quick.Length;
        }

        public static string UpsellLine(int morePlaces)
        {
            return morePlaces > 0 ? Loc.P("Scan.QuickCheck.Upsell", morePlaces) : Loc.T("Scan.QuickCheck.UpsellDeep");
        }
    }
}
