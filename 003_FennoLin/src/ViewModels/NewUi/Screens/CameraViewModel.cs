/*
 * Turns per-app camera and microphone use records into one row per program and orders the rows by
 * how worrying they are. Load reads records from CameraMic, drops those for apps no longer
 * installed, groups the rest by app path ignoring case, and folds each group into a CamRow with
 * texts from When, DeviceWord and PackageName. Each row keeps its raw records in Uses so a block
 * action can reach all of them. AlertUnknown reports changes out through the AlertChanged
 * callback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Input;
using Prism.Mvvm;
using Services.Localization;
using Services.SecurityExtras;
using Services.TrustRating;

namespace FennoLin.ViewModels.NewUi.Screens
{
    public class CamRow
    {
        public string Name { get; set; }
        public string Detail { get; set; }
        public string Used { get; set; }            // "Camera · Microphone"
        public string LastUsed { get; set; }
        /// <summary>Safe / Suspicious / Unknown — one entry per app.</summary>
        public string Trust { get; set; }
        public string TrustText { get { return TrustWords.Of(Trust); } }
        public bool Blocked { get; set; }
        public string BlockText { get { return Loc.T(Blocked ? "Secure.Camera.Blocked" : "Secure.Camera.Block"); } }
        /// <summary>The underlying use records, so Block can apply.</summary>
        public List<DeviceUse> Uses { get; set; } = new List<DeviceUse>();
    }

    public class CameraViewModel : BindableBase
    {
        public List<CamRow> Apps { get; set; } = new List<CamRow>();
        /// <summary>False on Windows without the access records.</summary>
        public bool Supported { get; set; } = true;

        private bool _alert = true;
        /// <summary>
        /// SetProperty returns true only when the value actually changes, so AlertChanged fires
        /// once per real change and never for the initial true.
        /// </summary>
        public bool AlertUnknown { get { return _alert; } set { if (SetProperty(ref _alert, value)) { if (AlertChanged != null) AlertChanged(value); } } }
        public Action<bool> AlertChanged;
        public ICommand BackCommand { get; set; }
        public ICommand BlockCommand { get; set; }

        public static CameraViewModel CreateSample(bool pro)
        {
            var m = new CameraViewModel();
            m.Apps.Add(new CamRow { Name = "svcupdate.exe", Detail = @"C:\Users\Jordan\AppData\Roaming\svcupdate\svcupdate.exe",
                Used = "Microphone", LastUsed = "Today 3:12 AM", Trust = "Suspicious" });
            m.Apps.Add(new CamRow { Name = "Zoom Workplace", Detail = "Zoom Communications",
                Used = "Camera · Microphone", LastUsed = "Today 10:30 AM", Trust = "Safe" });
            return m;
        }

        /// <summary>Last used, in plain words.</summary>
        public static string When(DateTime? utc)
        {
            // A null time gives empty text. Example: a use that began yesterday at 22:00 UTC, read
            // in UTC+3, becomes 01:00 today local time and gets the today text.
            if (utc == null) return "";
            var t = utc.Value.ToLocalTime();
            if (t.Date == DateTime.Today) return Loc.F("Secure.Camera.TodayAt", new object[] { Loc.Time(t) });
            if (t.Date == DateTime.Today.AddDays(-1)) return Loc.F("Secure.Camera.YesterdayAt", new object[] { Loc.Time(t) });
            return Loc.MonthDay(t);
        }

        /// <summary>The device name as we show it.</summary>
        public static string DeviceWord(string device)
        {
            if (device == "Camera") return Loc.T("Secure.Camera.Device.Camera");
            if (device == "Microphone") return Loc.T("Secure.Camera.Device.Microphone");
            // Any other device name passes through unchanged.
            return device;
        }

        // Real: read the access records, gather by app.
        public static CameraViewModel Load(CameraMic svc)
        {
            // When the static CameraMic.Supported is false the model returns with an empty Apps
            // list and the service is never read.
            var m = new CameraViewModel { Supported = CameraMic.Supported };
            if (!m.Supported)
                return m;
            // The cast selects the Read overload that takes a function argument, and null is
            // passed for it.
            foreach (var g in svc.Read((Func<string, string, IEnumerable<string>>)null)
                                 .Where(u => !u.NoLongerInstalled)
                                 .GroupBy(u => u.App, StringComparer.OrdinalIgnoreCase))
            {
                var uses = g.ToList();
                var key = g.Key;
                // The worst trust wins across the app's records: Suspicious ranks 2, Unknown 1 and
                // anything else 0, so one suspicious record marks the whole app.
                var trust = uses.Select(u => u.Trust)
                                .OrderByDescending(t => t == TrustLevel.Suspicious ? 2 : t == TrustLevel.Unknown ? 1 : 0)
                                .First();
                // Packaged and the path are taken from the first record only. LastUsed shows the
                // in-use text if any record is live, otherwise the latest LastStart; Max skips
                // null times, and all-null gives empty text. Blocked needs every record on every
                // device to be Deny, so one allowed record leaves the row unblocked.
                m.Apps.Add(new CamRow
                {
                    Uses = uses,
                    Name = uses[0].Packaged ? PackageName(key) : Path.GetFileName(key),
                    Detail = uses[0].Packaged ? Loc.T("Secure.Camera.StoreApp") : key,
                    Used = string.Join(" · ", uses.Select(u => u.Device).Distinct().Select(d => DeviceWord(d)).ToArray()),
                    LastUsed = uses.Any(u => u.InUse) ? Loc.T("Secure.Camera.InUse") : When(uses.Max(u => u.LastStart)),
                    Trust = trust == TrustLevel.Suspicious ? "Suspicious" : trust == TrustLevel.Unknown ? "Unknown" : "Safe",
                    Blocked = uses.All(u => u.Consent == "Deny")
                });
            }
            // OrderBy is stable, so within each trust tier apps keep the order in which their
            // groups first appeared in the records.
            m.Apps = m.Apps.OrderBy(a => a.Trust == "Suspicious" ? 0 : a.Trust == "Unknown" ? 1 : 2).ToList();
            return m;
        }

        /// <summary>"Microsoft.Teams_1.2.3_x64__8wekyb3d8bbwe" → "Teams".</summary>
        public static string PackageName(string pkg)
        {
            // A name without underscores is kept whole, and a name without dots is returned as is,
            // e.g. "Vendor.App_1.0" gives "App". A null pkg throws.
            var name = pkg.Split('_')[0];
            var dot = name.LastIndexOf('.');
            return dot >= 0 ? name.Substring(dot + 1) : name;
        }
    }
}
