/*
 * Holds the state of the screen that lists unwanted preinstalled apps in groups and counts which
 * ones are ticked for removal. Setting Groups wires every row's tick to Recount, which updates the
 * remove button's wording and whether anything is selected. Both steps read Apps, a flat view over
 * all groups. CreateSample turns pipe-separated lines into keyed rows and hands them to
 * BloatGroup.Build to form the groups.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Prism.Mvvm;
using Services.Localization;

namespace FennoLin.ViewModels.NewUi.Screens
{
    public class BloatwareViewModel : BindableBase
    {
        private List<BloatGroup> _groups = new List<BloatGroup>();
        private string _space, _startWithWindows;
        private int _selected;

        public string NeverOpened { get; set; }
        public string Space { get { return _space; } set { SetProperty(ref _space, value); } }
        public string StartWithWindows { get { return _startWithWindows; } set { SetProperty(ref _startWithWindows, value); } }

        // The sections the Summary shows (Trials, Windows, then PC makers).
        public List<BloatGroup> Groups
        {
            get { return _groups; }
            set
            {
                // A null list becomes empty, so Apps and Recount never meet a null. The rows are
                // subscribed after the swap, so the handlers cover the new rows.
                _groups = value ?? new List<BloatGroup>();
                foreach (var r in Apps)
                    r.PropertyChanged += (s, e) => { if (e.PropertyName == "IsChecked") Recount(); };
                // Counts rows that are already ticked when the groups arrive, so the button text
                // is right before any click.
                Recount();
                RaisePropertyChanged("Groups");
            }
        }
        public IEnumerable<BloatRow> Apps { get { return _groups.SelectMany(g => g.Rows); } }
        public string RemoveText { get { return Loc.P("Tuneup.Bloatware.RemoveN", _selected); } }
        public bool HasSelection { get { return _selected > 0; } }
        public string SelectedSummary { get; set; }

        /// <summary>
        /// Counts across every group, so a tick in any section changes the total. With no rows the
        /// count is 0 and HasSelection turns false.
        /// </summary>
        public void Recount()
        {
            _selected = Apps.Count(r => r.IsChecked);
            RaisePropertyChanged("RemoveText");
            RaisePropertyChanged("HasSelection");
        }
        public ICommand BackCommand { get; set; }
        public ICommand RemoveCommand { get; set; }

        public static BloatwareViewModel CreateSample(bool pro)
        {
            var vm = new BloatwareViewModel { NeverOpened = "8", Space = "2.1 GB", StartWithWindows = "3" };
            var rows = new List<KeyValuePair<string, BloatRow>>();
            var data = new[]
            {
                "trials|McAfee LiveSafe|McAfee|Never|1.1 GB",
                "trials|Dell partner offers|DellOffers|Never|38 MB",
                "trials|Candy Crush Saga|GameAd|Never|312 MB",
                "windows|Microsoft Clipchamp|Clipchamp|Never|388 MB",
                "windows|Microsoft News|News|Never|61 MB",
                "windows|Xbox Game Bar|GameBar|Never|118 MB",
                "windows|Some preinstalled app|Unknown|Never|12 MB",
                "maker|Alienware Command Center|AlienwareCommandCenter|2 days ago|420 MB",
                "maker|Dell SupportAssist|DellSupportAssist|3 months ago|210 MB",
                "maker|Dell Digital Delivery|DellDigitalDelivery|Never|46 MB"
            };
            foreach (var line in data)
            {
                // The fields are group key, app name, detail key suffix, last used and size. For
                // example, the Some preinstalled app line gives group windows, detail key
                // Engine.Bloatware.Line.Unknown, last used Never and size 12 MB.
                var p = line.Split('|');
                rows.Add(new KeyValuePair<string, BloatRow>(p[0],
                    new BloatRow { Name = p[1], Detail = Loc.T("Engine.Bloatware.Line." + p[2]), LastUsed = p[3], Size = p[4] }));
            }
            vm.Groups = BloatGroup.Build(rows);
            return vm;
        }
    }
}
