/*
 * Holds the rows of a system report (startups, browser settings, system.ini entries) and works out
 * the visible list from them. Every assignment to Items, Search or SortIndex runs Apply. Apply
 * filters the full list through ListTools.Matches, then either keeps the incoming order or hands
 * the matches to ListTools.ByTrust with the chosen sort index. The result goes into a separate
 * list, so the full set is never reordered, and a change notification for Items makes the view
 * read it again.
 */
using Prism.Commands;
using Prism.Mvvm;
using Services;
using FennoLin.Views.NewUi;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;

namespace FennoLin.ViewModels.NewUi.Screens
{
    /// <summary>
    /// One entry in the list. The same row type serves startups, browser settings and
    /// system.ini entries.
    /// <see cref="Trust"/> is the plugin's word underneath (safe / unknown / suspicious),
    /// which is what the sort goes on and what drives the signal pill.
    /// </summary>
    public class ReportRow : BindableBase
    {
        private string _trust;

        /// <summary>The original item behind the row.</summary>
        public object Data { get; set; }

        public string Name { get; set; }

        /// <summary>Where it hides: "Startup · Run key", "IE Setting", "system.ini".</summary>
        public string Kind { get; set; }

        /// <summary>The collapsed detail line.</summary>
        public string Location { get; set; }

        /// <summary>The full detail line.</summary>
        public string FullLocation { get; set; }

        /// <summary>
        /// The raw trust word is used twice: as a sort key and as the input to TrustWords.Of for
        /// the pill text.
        /// </summary>
        public string Trust
        {
            get { return _trust; }
            set
            {
                // SetProperty returns true only on a real change, so TrustText is announced once
                // per change. TrustText has no setter of its own, so without this the pill would
                // keep its old wording.
                if (SetProperty(ref _trust, value)) RaisePropertyChanged("TrustText");
            }
        }

        /// <summary>The plain-words version of the trust, for the pill under the title.</summary>
        public string TrustText { get { return TrustWords.Of(_trust); } }
    }

    public class SysReportViewModel : BindableBase
    {
        private List<ReportRow> _all = new List<ReportRow>();
        /// <summary>
        /// Stays null until Apply first runs; until then Items falls back to the full list.
        /// </summary>
        private List<ReportRow> _shown;
        private string _search;
        private int _sort;
        private ReportRow _sel;
        /// <summary>
        /// Any SortIndex assignment sets this, even one that repeats the current index, and nothing
        /// here clears it.
        /// </summary>
        private bool _userSorted; // once they pick one, their word stands over the analysis order
        private bool _reading;

        /// <summary>
        /// Writing replaces the full set, with null becoming an empty list, and reapplies search
        /// and sort. Editing the returned list in place skips that filtering.
        /// </summary>
        public List<ReportRow> Items
        {
            get { return _shown ?? _all; }
            set { _all = value ?? new List<ReportRow>(); Apply(); }
        }

        /// <summary>
        /// Each assignment filters all rows again, not the previous result.
        /// </summary>
        public string Search
        {
            get { return _search; }
            set { _search = value; Apply(); }
        }

        public int SortIndex
        {
            get { return _sort; }
            set { _sort = value; _userSorted = true; Apply(); }
        }

        /// <summary>Keeps the given order until the user picks a sort.</summary>
        public bool KeepGivenOrder { get; set; }

        public ReportRow Selected { get { return _sel; } set { SetProperty(ref _sel, value); } }

        /// <summary>
        /// Example: with KeepGivenOrder true and no sort picked, searching "run" keeps every match
        /// in the incoming order. After any SortIndex assignment, the same matches are passed to
        /// ListTools.ByTrust with that index, the trust word and the name. Search looks at Name,
        /// Kind and Location, not FullLocation.
        /// </summary>
        private void Apply()
        {
            var source = _all.Where(r => ListTools.Matches(_search, r.Name, r.Kind, r.Location));
            // KeepGivenOrder is read only here, so changing it takes effect at the next Items,
            // Search or SortIndex assignment.
            _shown = (KeepGivenOrder && !_userSorted
                ? source : ListTools.ByTrust(source, _sort, r => r.Trust, r => r.Name)).ToList();
            RaisePropertyChanged("Items");
        }

        public bool IsReading { get { return _reading; } set { SetProperty(ref _reading, value); } }

        // The report's send bar; its owner supplies the items to send.
        public SendReportBarViewModel SendBar { get; set; }

        public ICommand BackCommand { get; set; }
        public ICommand RefreshCommand { get; set; }
        public ICommand ExportCommand { get; set; }
        public ICommand DisableCommand { get; set; }

        // Sample: the rows on the mockup.
        public static SysReportViewModel CreateSample(bool pro)
        {
            // The initializer adds rows through the Items getter. Apply has not run yet, so the
            // getter returns the full list and the rows land there unfiltered and in the written
            // order. The send bar's supplier returns an empty array.
            return new SysReportViewModel
            {
                SendBar = new SendReportBarViewModel(() => new SystemItem[0], pro),
                Items =
                {
                    new ReportRow { Name = "updater_helper.exe", Kind = "Startup · Run key",
                        Location = @"HKCU\Software\Microsoft\Windows\CurrentVersion\Run → C:\Users\Alex\AppData\Local\Temp\updater_helper.exe", Trust = "Suspicious" },
                    new ReportRow { Name = "EPLTarget\\P00000000000", Kind = "Startup · Run key",
                        Location = @"HKCU\Software\Microsoft\Windows\CurrentVersion\Run → Unknown path", Trust = "Unknown" },
                    new ReportRow { Name = "Start Page Override", Kind = "IE Setting",
                        Location = @"HKCU\Software\Microsoft\Internet Explorer\Main, Start Page = http://search.mysearchengine.com", Trust = "Unknown" },
                    new ReportRow { Name = "Mozilla Firefox", Kind = "Startup · Run key",
                        Location = @"HKCU\Software\Microsoft\Windows\CurrentVersion\Run → C:\Program Files\Mozilla Firefox\firefox.exe", Trust = "Safe" },
                    new ReportRow { Name = "Discord", Kind = "Startup · Run key",
                        Location = @"HKCU\Software\Microsoft\Windows\CurrentVersion\Run → C:\Users\Alex\AppData\Local\Discord\Update.exe", Trust = "Safe" },
                    new ReportRow { Name = "Adobe Acrobat Synchronizer", Kind = "Startup · Run key",
                        Location = @"HKLM\Software\Microsoft\Windows\CurrentVersion\Run → C:\Program Files\Adobe\Acrobat\AdobeCollabSync.exe", Trust = "Safe" },
                    new ReportRow { Name = "Proton VPN", Kind = "Startup · Run key",
                        Location = @"HKCU\Software\Microsoft\Windows\CurrentVersion\Run → C:\Program Files\Proton\VPN\ProtonVPN.exe", Trust = "Safe" },
                    new ReportRow { Name = "Start Page", Kind = "IE Setting",
                        Location = @"HKCU\Software\Microsoft\Internet Explorer\Main, Start Page = http://www.msn.com/?pc=DCTE", Trust = "Safe" },
                    new ReportRow { Name = "Search Page", Kind = "IE Setting",
                        Location = @"HKCU\Software\Microsoft\Internet Explorer\Main, Search Page = http://go.microsoft.com/fwlink/?LinkId=54896", Trust = "Safe" },
                    new ReportRow { Name = "Shell", Kind = "system.ini",
                        Location = @"system.ini: Shell=explorer.exe", Trust = "Safe" },
                }
            };
        }
    }
}
