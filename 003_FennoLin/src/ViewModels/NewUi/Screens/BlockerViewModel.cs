/*
 * Backs the program blocker screen: its on/off, ask-about-unsigned and lock switches, the Pro or
 * free layout, and the recent activity list. Load reads settings and the activity log from a
 * BlockerStore, counts this month's blocked and reviewed entries, and turns up to 50 log entries
 * into BlockEvent rows. Switch changes are reported through Changed with the property name.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Prism.Mvvm;
using Services.Blocker;
using Services.Localization;
using Services.Reputation;

namespace FennoLin.ViewModels.NewUi.Screens
{
    public class BlockerViewModel : BindableBase
    {
        public bool IsPro { get; set; }
        public bool IsFree { get { return !IsPro; } }
        public bool ShowLock { get; set; } = true;
        private bool _lock;
        /// <summary>
        /// Assigned after construction. Setters run in an object initializer while this is still
        /// null, so loading values never reports a change.
        /// </summary>
        public System.Action<string> Changed;

        private bool _isOn = true;
        public bool IsOn
        {
            get { return _isOn; }
            // Fires only when the value really changes. HeroTitle is raised with it because its
            // text depends on this switch.
            set { if (SetProperty(ref _isOn, value)) { RaisePropertyChanged("HeroTitle"); Changed?.Invoke("IsOn"); } }
        }
        private bool _ask = true;
        public bool AskUnsigned { get { return _ask; } set { if (SetProperty(ref _ask, value)) Changed?.Invoke("AskUnsigned"); } }
        public bool LockOn { get { return _lock; } set { if (SetProperty(ref _lock, value)) Changed?.Invoke("LockOn"); } }

        public bool ShowLockPro { get { return ShowLock && IsPro; } }
        public bool ShowLockFree { get { return ShowLock && IsFree; } }
        /// <summary>
        /// Free users see the activity list only when it has entries. Events.Count is read at the
        /// moment this is asked.
        /// </summary>
        public bool ShowActivity { get { return IsPro || Events.Count > 0; } }
        public string HeroTitle { get { return Loc.T(_isOn ? "Secure.Blocker.HeroOn" : "Secure.Blocker.HeroOff"); } }

        public List<BlockEvent> Events { get; set; } = new List<BlockEvent>();
        public string BlockedThisMonth { get; set; }
        public string Reviewed { get; set; }
        public string DefinitionsUpdated { get; set; }

        public ICommand BackCommand { get; set; }
        public ICommand UpgradeCommand { get; set; }
        public ICommand GetProCommand { get; set; }
        public ICommand AllowedProgramsCommand { get; set; }
        public ICommand NotSpywareCommand { get; set; }

        // Reads the blocker's settings and activity log and shows what the
        // blocker actually did.
        public static BlockerViewModel Load(bool pro, BlockerStore store = null)
        {
            store = store ?? new BlockerStore();
            var s = store.LoadSettings();
            var log = store.LoadActivity();
            // Midnight UTC on the first day of the current UTC month; entries at or after it count
            // as this month.
            var monthStart = new System.DateTime(System.DateTime.UtcNow.Year, System.DateTime.UtcNow.Month, 1, 0, 0, 0, System.DateTimeKind.Utc);
            // IsOn is off for free users whatever the stored setting says. BlockedThisMonth counts
            // results beginning with Blocked: Blocked, Blocked by you and Blocked (no answer).
            // Reviewed counts results ending in by you: Blocked, Allowed or Removed by you.
            var vm = new BlockerViewModel
            {
                IsPro = pro,
                IsOn = pro && s.Enabled,
                AskUnsigned = s.AskAboutUnsigned,
                BlockedThisMonth = Loc.N(log.Count(a => a.WhenUtc >= monthStart && a.Result.StartsWith("Blocked"))),
                Reviewed = Loc.N(log.Count(a => a.WhenUtc >= monthStart && a.Result.EndsWith("by you"))),
                DefinitionsUpdated = ""
            };
            // Only the first 50 entries, in the order LoadActivity returns them, become rows.
            // Times are converted from UTC to local before formatting.
            foreach (var a in log.Take(50))
                vm.Events.Add(new BlockEvent
                {
                    Program = a.Program, Path = a.Path, Reason = a.Reason, Result = a.Result,
                    Detection = DetectionRef.FromBlocker(a),
                    When = Loc.F("Secure.Blocker.WhenFormat", Loc.MonthDay(a.WhenUtc.ToLocalTime()), Loc.Time(a.WhenUtc.ToLocalTime()))
                });
            return vm;
        }

        public static BlockerViewModel CreateSample(bool pro)
        {
            return new BlockerViewModel
            {
                IsPro = pro,
                BlockedThisMonth = "3", Reviewed = "2", DefinitionsUpdated = "Today 9:14 AM",
                Events =
                {
                    new BlockEvent{ Program = "sysmon32.exe", Path = "C:\\Users\\Alex\\AppData\\Local\\Temp\\sysmon32.exe", Reason = "Known spyware", When = "Today 11:02 AM", Result = "Blocked" },
                    new BlockEvent{ Program = "helper_x64.exe", Path = "C:\\Users\\Alex\\AppData\\Roaming\\Helper\\helper_x64.exe", Reason = "Unsigned, unknown", When = "Yesterday 4:37 PM", Result = "Blocked by you" },
                    new BlockEvent{ Program = "MyBackupTool.exe", Path = "C:\\Tools\\MyBackupTool.exe", Reason = "Unsigned, unknown", When = "Nov 12", Result = "Allowed by you" },
                    new BlockEvent{ Program = "searchprotect.exe", Path = "C:\\ProgramData\\SearchProtect\\searchprotect.exe", Reason = "Known browser hijacker", When = "Nov 9", Result = "Blocked" }
                }
            };
        }
    }
}
