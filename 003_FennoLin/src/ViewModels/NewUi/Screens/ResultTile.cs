/*
 * One tile of the scan results screen: a bucket (space, privacy, security, updates) holding the
 * result rows that belong to it, with its heading, value and count line. A tile is included in
 * the clean while one of its rows that can be cleaned is ticked; Watch follows the rows' ticks
 * and reports a change of inclusion.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Prism.Mvvm;

namespace FennoLin.ViewModels.NewUi.Screens
{
    public class ResultTile : BindableBase
    {
        private static readonly Dictionary<string, string> Groups = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "cookies", "privacy" }, { "moreclean", "privacy" },
            { "quickcheck", "security" }, { "spyware", "security" }, { "holes", "security" }, { "antivirus", "security" }, { "firewall", "security" },
            { "software", "updates" }, { "drivers", "updates" }, { "driversopt", "updates" },
        };

        /// <summary>The bucket a category key belongs to; every other category frees space.</summary>
        public static string GroupOf(string key)
        {
            string group;
            return key != null && Groups.TryGetValue(key, out group) ? group : "space";
        }

        public string Key { get; set; }
        public List<ResultRow> Rows { get; set; } = new List<ResultRow>();
        public ResultsViewModel Owner { get; set; }
        /// <summary>Called when ticking or unticking rows takes the tile into the clean or out of it.</summary>
        public Action OnInclusionChanged { get; set; }

        private string _name;
        public string Name { get { return _name; } set { SetProperty(ref _name, value); } }
        /// <summary>How the scope line names the tile.</summary>
        public string ScopeName { get { return _name; } }

        private string _value;
        public string Value { get { return _value; } set { SetProperty(ref _value, value); } }

        private string _detail;
        public string Detail { get { return _detail; } set { SetProperty(ref _detail, value); } }

        private string _countLine;
        public string CountLine { get { return _countLine; } set { SetProperty(ref _countLine, value); } }

        private int _foundCount;
        public int FoundCount { get { return _foundCount; } set { SetProperty(ref _foundCount, value); } }

        private bool _isOpen;
        public bool IsOpen { get { return _isOpen; } set { SetProperty(ref _isOpen, value); } }

        /// <summary>Whether the tile holds anything the clean can take (its box in the scope line).</summary>
        public bool HasBox { get { return Rows.Any(r => r.IsSelectable && !r.IsPro); } }
        public bool Included { get { return Rows.Any(r => r.IsChecked && r.IsSelectable && !r.IsPro); } }
        public bool NotIncluded { get { return !Included; } }

        private bool _wasIncluded;

        /// <summary>Follows the rows' ticks; each row is hooked once per call.</summary>
        public void Watch()
        {
            _wasIncluded = Included;
            foreach (var r in Rows)
                r.PropertyChanged += (s, e) =>
                {
                    if (e.PropertyName != "IsChecked" && e.PropertyName != "State" && e.PropertyName != "SelectableSeparate") return;
                    var now = Included;
                    if (now == _wasIncluded) return;
                    _wasIncluded = now;
                    RaisePropertyChanged("Included");
                    RaisePropertyChanged("NotIncluded");
                    if (OnInclusionChanged != null) OnInclusionChanged();
                };
        }
    }
}
