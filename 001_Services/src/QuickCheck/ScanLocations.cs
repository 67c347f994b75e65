/*
 * The places the spyware checks look. The Free quick check looks in the usual hiding places of this
 * user, in steps (a step whose places another check also covers is named after that check); Pro
 * also looks in every user's profile and on every fixed drive. The upsell line tells a Free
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
        // The quick check's steps: a name (the check's key where the places are also another check's),
        // that check's key (null for the quick check's own) and the places.
        static readonly Tuple<string, string, string[]>[] Steps =
        {
            Tuple.Create("files", (string)null, new[] { @"%APPDATA%", @"%LOCALAPPDATA%", @"%PROGRAMDATA%", @"%PUBLIC%" }),
            Tuple.Create("unusedstartup", "unusedstartup", new[] { @"%APPDATA%\Microsoft\Windows\Start Menu\Programs\Startup", @"%PROGRAMDATA%\Microsoft\Windows\Start Menu\Programs\Startup" }),
            Tuple.Create("junk", "junk", new[] { @"%LOCALAPPDATA%\Temp", @"%WINDIR%\Temp" }),
            Tuple.Create("downloads", (string)null, new[] { @"%USERPROFILE%\Downloads", @"%USERPROFILE%\Desktop" }),
            Tuple.Create("tasks", (string)null, new[] { @"%WINDIR%\Tasks", @"%WINDIR%\System32\Tasks" }),
        };

        /// <summary>The quick check's places, with environment variables.</summary>
        public static string[] Quick { get; } = Steps.SelectMany(s => s.Item3).ToArray();

        /// <summary>The category whose places the step also looks in; null for the quick check's own step or an unknown one.</summary>
        public static string StepCat(string step) => Steps.FirstOrDefault(s => s.Item1 == step)?.Item2;

        /// <summary>The places of the steps that runs lets through (all when runs is null).</summary>
        public static List<string> QuickPlaces(Func<string, bool> runs) =>
            Steps.Where(s => runs == null || runs(s.Item1)).SelectMany(s => s.Item3).ToList();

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
