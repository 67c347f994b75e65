/*
 * Turns ransomware shield data into rows for the shield page. Load asks a RansomwareShield for its
 * settings, the folders it actually watches and its event log, and reads which antivirus is
 * active. From these it works out the mode line, this month's stopped count, the folder count, and
 * up to fifty event rows. ShieldEventRow maps each stored verdict to localized text.
 * RansomwareViewModel holds the on state and raises Toggled only when IsOn changes after loading.
 * CreateSample builds the same page from fixed rows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Input;
using Prism.Commands;
using Prism.Mvvm;
using Services.Localization;
using Services.Ransomware;

namespace FennoLin.ViewModels.NewUi.Screens
{
    // One row in Events (Design .cia-ev): what happened, how the file was
    // reached, when, and what became of it.
    public class ShieldEventRow
    {
        public string Program { get; set; }
        public string Path { get; set; }
        public string Tried { get; set; }
        public string When { get; set; }
        public string Result { get; set; }
        /// <summary>
        /// Any result that begins with Allowed counts, not only the exact Allowed by you verdict; a
        /// null result never does.
        /// </summary>
        public bool IsAllowed { get { return Result != null && Result.StartsWith("Allowed"); } }
        // Stopped | Blocked | Would have been blocked | Allowed by you. The
        // standard verdict names have their own wording; anything else keeps
        // the raw reason in a language we don't have yet.
        public string ResultText
        {
            get
            {
                // Matches the exact English verdict strings stored on the event; any other text
                // falls through to TrustDisplay.Text.
                switch (Result)
                {
                    case "Stopped": return Loc.T("Secure.Ransomware.Result.Stopped");
                    case "Blocked": return Loc.T("Secure.Ransomware.Result.Blocked");
                    case "Would have been blocked": return Loc.T("Secure.Ransomware.Result.WouldBlock");
                    case "Allowed by you": return Loc.T("Secure.Ransomware.Result.AllowedByYou");
                    default: return Services.TrustRating.TrustDisplay.Text(Result);
                }
            }
        }
    }

    // One row in Folders: the shield watches these, and every folder under
    // them (Design .cia-folder).
    public class FolderRow
    {
        public string Name { get; set; }
        public string Path { get; set; }
    }

    // The ransomware shield page: one on/off toggle, what the shield has
    // caught, and the folders it watches.
    public class RansomwareViewModel : BindableBase
    {
        private bool _on;
        /// <summary>
        /// A public field, not an event. IsOn calls it only on a real change, after HeroTitle has
        /// been re-announced.
        /// </summary>
        public Action<bool> Toggled;

        public bool IsPro { get; set; }

        // Free has no toggle: explanation, comparison and the button. Pro
        // never sees that paywall block again.
        public bool IsFree { get { return !IsPro; } }
        public bool IsOn
        {
            get { return _on; }
            set
            {
                if (SetProperty(ref _on, value))
                {
                    // HeroTitle reads _on, so it has to be re-announced whenever the state flips.
                    RaisePropertyChanged("HeroTitle");
                    if (Toggled != null) Toggled(value);
                }
            }
        }

        // The hero head, on or off (.cia-hero-t)
        public string HeroTitle { get { return Loc.T(_on ? "Secure.Ransomware.HeroOn" : "Secure.Ransomware.HeroOff"); } }

        public string ModeLine { get; set; }           // defender | tripwire
        public string OtherAvNote { get; set; }	        // only when Defender isn't the active guard
        public string StoppedThisMonth { get; set; }
        public string FolderCount { get; set; }

        /// <summary>
        /// Starts with the watching text; Load replaces it based on pro and settings.Enabled.
        /// </summary>
        public string TripwireState { get; set; } = Loc.T("Secure.Ransomware.Tripwire.Watching");	// watching | off
        public List<ShieldEventRow> Events { get; set; } = new List<ShieldEventRow>();
        public List<FolderRow> Folders { get; set; } = new List<FolderRow>();

        public ICommand BackCommand { get; set; }
        public ICommand UpgradeCommand { get; set; }
        public ICommand GetProCommand { get; set; }
        public ICommand AddFolderCommand { get; set; }
        public ICommand RemoveFolderCommand { get; set; }

        public static RansomwareViewModel CreateSample(bool pro)
        {
            // _on is set as a field, not through IsOn, so building the sample fires neither
            // Toggled nor any change notice.
            var vm = new RansomwareViewModel
            {
                IsPro = pro,
                _on = pro,
                ModeLine = Loc.T("Secure.Ransomware.ModeDefender"),
                StoppedThisMonth = "1",
                FolderCount = "5"
            };
            vm.Events.Add(new ShieldEventRow { Program = "invoice_viewer.exe", Path = "C:\\Users\\Dana\\Downloads\\invoice_viewer.exe", Tried = "Locking files", When = "Nov 14", Result = "Stopped" });
            vm.Events.Add(new ShieldEventRow { Program = "PhotoEditorPro.exe", Path = "C:\\Program Files\\PhotoEditor\\PhotoEditorPro.exe", Tried = "Change Pictures", When = "Nov 10", Result = "Allowed by you" });
            foreach (string f in new[] { "Documents", "Pictures", "Desktop" })
                vm.Folders.Add(new FolderRow { Name = f, Path = "C:\\Users\\Dana\\" + f });
            return vm;
        }

        // Live numbers: the mode line names which guard is on (design rw-mode),
        // the folders the shield is watching, and its activity log.
        public static RansomwareViewModel Load(bool pro, RansomwareShield shield)
        {
            // Settings come first because EffectiveFolders takes them; the events and the
            // antivirus state are read on their own.
            ShieldSettings settings = shield.LoadSettings();
            var av = RansomwareShield.GetAntivirus();
            var folders = shield.EffectiveFolders(settings);
            var events = shield.LoadEvents();
            // Midnight on the 1st of the current local month, turned to UTC to compare with
            // WhenUtc; at UTC+2 it becomes 22:00 UTC on the last day of the previous month.
            var monthStart = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1).ToUniversalTime();
            // _on and TripwireState both depend on pro together with settings.Enabled. _on is set
            // as a field, so loading never calls Toggled. OtherAvNote stays null while
            // av.DefenderActive is true. StoppedThisMonth counts only exact Stopped results on or
            // after monthStart, across the whole log and not just the fifty rows below.
            var vm = new RansomwareViewModel
            {
                IsPro = pro,
                _on = pro && settings.Enabled,
                ModeLine = Loc.T(av.DefenderActive ? "Secure.Ransomware.ModeDefender" : "Secure.Ransomware.ModeTripwire"),
                OtherAvNote = av.DefenderActive ? null : av.OtherAvNote,
                StoppedThisMonth = Loc.N(events.Count(e => e.WhenUtc >= monthStart && e.Result == "Stopped")),
                FolderCount = Loc.N(folders.Count),
                TripwireState = Loc.T(pro && settings.Enabled ? "Secure.Ransomware.Tripwire.Watching" : "Secure.Ransomware.Tripwire.Off")
            };
            // Only the first fifty events, in the order LoadEvents returns them, become rows.
            // Tried compares Source with one fixed source string to choose the locking text. Any
            // other source names the folder that holds Target: C:\Users\Public\Pictures\a.jpg
            // gives Pictures. When converts the time to local before formatting.
            foreach (var e in events.Take(50))
                vm.Events.Add(new ShieldEventRow
                {
                    Program = e.Program,
                    Path = e.Path,
                    Tried = e.Source == "DraleRel tripwire" ? Loc.T("Secure.Ransomware.Tried.Locking")
                        : Loc.F("Secure.Ransomware.Tried.Change", Path.GetFileName(Path.GetDirectoryName(e.Target ?? "") ?? "")),
                    When = Loc.MonthDay(e.WhenUtc.ToLocalTime()),
                    Result = e.Result
                });
            // The trailing backslash is trimmed first, because Path.GetFileName on
            // C:\Users\Public\Documents\ returns an empty string; once trimmed, it returns
            // Documents.
            foreach (var f in folders)
                vm.Folders.Add(new FolderRow { Name = Path.GetFileName(f.TrimEnd('\\')), Path = f });
            return vm;
        }
    }
}
